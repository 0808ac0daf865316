/*
 * Lists every AT188 command as a static property that holds its code and sub-code pair, and builds
 * a name table from these properties for Command.ToString and the trace log. In each request and
 * response pair listed, the response sub-code is the request's with the high bit set, as 0x26 and
 * 0xA6; events have sub-codes of their own. The table is built by reflection on first use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal static class Commands
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds the table only once, even if several threads log
        /// commands at the same moment.
        /// </summary>
        static readonly Lazy<ReadOnlyDictionary<int, string>> _knownCommands = new Lazy<ReadOnlyDictionary<int, string>>(() =>
        {
            var dictionary = new Dictionary<int, string>();
            // Every public static property is read, so a newly added Command property gets its
            // name automatically; KnownCommands is excluded by name because casting it to Command
            // would fail.
            foreach (var prop in typeof(Commands).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.Name != nameof(KnownCommands)))
            {
                var command = (Command)prop.GetValue(null);

#pragma warning disable CA1062 // Validate arguments of public methods
                var hashcode = command.GetHashCode();
#pragma warning restore CA1062 // Validate arguments of public methods
                // Two properties with the same pair share one entry, their names joined with " /
                // ", instead of Add throwing on the duplicate key.
                if (!dictionary.TryGetValue(hashcode, out string text))
                    dictionary.Add(hashcode, prop.Name);
                else
                    dictionary[hashcode] = text + " / " + prop.Name;
            }

            return new ReadOnlyDictionary<int, string>(dictionary);
        });

        internal static ReadOnlyDictionary<int, string> KnownCommands { get { return _knownCommands.Value; } }

        /// <summary>
        /// These property names are what ToString and the trace log show for each command.
        /// </summary>
        public static Command FirmwareVersionRequest { get; } = new Command(0x55, 0x00);
        public static Command FirmwareVersionResponse { get; } = new Command(0x55, 0x80);
        public static Command SerialNumberRequest { get; } = new Command(0x55, 0x20);
        public static Command SerialNumberResponse { get; } = new Command(0x55, 0xA0);
        public static Command RemainingBatteryRequest { get; } = new Command(0x55, 0x26);
        public static Command RemainingBatteryResponse { get; } = new Command(0x55, 0xA6);
        public static Command GetIsScanButtonEnabledRequest { get; } = new Command(0x55, 0x51);
        public static Command GetIsScanButtonEnabledResponse { get; } = new Command(0x55, 0xD1);
        public static Command SetIsScanButtonEnabledRequest { get; } = new Command(0x55, 0x52);
        public static Command SetIsScanButtonEnabledResponse { get; } = new Command(0x55, 0xD2);
        public static Command GetIsContinuousModeRequest { get; } = new Command(0x55, 0x53);
        public static Command GetIsContinuousModeResponse { get; } = new Command(0x55, 0xD3);
        public static Command SetIsContinuousModeRequest { get; } = new Command(0x55, 0x54);
        public static Command SetIsContinuousModeResponse { get; } = new Command(0x55, 0xD4);
        public static Command StartInventoryRequest { get; } = new Command(0x55, 0xC0);
        public static Command StartReadMemoryRequest { get; } = new Command(0x55, 0xC2);
        public static Command StopRequest { get; } = new Command(0x55, 0xF0);
        public static Command StartWriteMemoryRequest { get; } = new Command(0x55, 0xC1);
        public static Command StartedInventoryEvent { get; } = new Command(0x55, 0xE0);
        public static Command StartedReadMemoryEvent { get; } = new Command(0x55, 0xE2);
        public static Command StoppedEvent { get; } = new Command(0x55, 0xEF);
        public static Command StartedWriteMemoryEvent { get; } = new Command(0x55, 0xE1);
        public static Command TagReadEvent { get; } = new Command(0x55, 0x01);
        public static Command MemoryReadEvent { get; } = new Command(0x55, 0x02);
    }
}
