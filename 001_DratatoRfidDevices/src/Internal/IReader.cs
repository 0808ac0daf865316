/*
 * Declares what a reader driver offers: connecting on a named port, reading firmware version,
 * serial number, battery and the scan-button and continuous-mode settings, and starting inventory,
 * memory read or memory write. Each start has its own started event, tag and memory data arrive as
 * events, and Stopped is declared for the end of an operation.
 */
using System;
using System.Threading.Tasks;

namespace Dratato.Rfid.Devices.Internal
{
    internal interface IReader : IDisposable
    {
        TimeSpan KeepAliveInterval { get; }

        Task ConnectAsync(string portName);
        Task<string> GetFirmwareVersionAsync();
        Task<string> GetSerialNumberAsync();
        Task<int> GetRemainingBatteryAsync();
        Task<bool> GetIsScanButtonEnabledAsync();
        Task SetIsScanButtonEnabledAsync(bool value);
        Task<bool> GetIsContinuousModeAsync();
        Task SetIsContinuousModeAsync(bool value);
        Task StartInventoryAsync();
        Task StartReadMemoryAsync(BankType bankType, int offset, int length);
        Task StartWriteMemoryAsync(BankType bankType, int offset, byte[] bytes);
        Task StopAsync();
        event EventHandler StartedInventory;
        event EventHandler StartedReadMemory;
        event EventHandler StartedWriteMemory;
        event EventHandler<TagReadEventArgs> TagRead;
        event EventHandler<MemoryReadEventArgs> MemoryRead;
        event EventHandler Stopped;
    }
}
