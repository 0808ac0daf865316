/*
 * Names the AT188 error codes: 0 to 4 at the bottom, the rest at the top of the unsigned 16-bit
 * range, which four hex digits can reach at most.
 */
namespace Dratato.Rfid.Devices.Internal.AT188
{
    internal enum AT188Error
    {
        NoError = 0,
        OtherError = 1,
        Undefined = 2,
        MemoryOverrun = 3,
        MemoryLocked = 4,
        ParameterError = 65_531,
        BusyDevice = 65_532,
        InvalidCommand = 65_533,
        LowBattery = 65_534,
        OperationFailed = 65_535
    }
}
