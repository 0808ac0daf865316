/*
 * Lists the tag memory banks that the reader's memory read and write calls take as their target.
 */
namespace Dratato.Rfid.Devices
{
    public enum BankType
    {
        Reserved,
        EPC,
        TID,
        User
    }
}
