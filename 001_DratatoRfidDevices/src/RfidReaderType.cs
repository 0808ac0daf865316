/*
 * Lists reader types; AT188 is the only member.
 */
namespace Dratato.Rfid.Devices
{
    public enum RfidReaderType
    {
        AT188
    }
}
