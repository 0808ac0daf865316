/*
 * Lists the reader operations, with None for no operation.
 */
namespace Dratato.Rfid.Devices
{
    public enum ReaderAction
    {
        None,
        Inventory,
        ReadMemory,
        WriteMemory
    }
}
