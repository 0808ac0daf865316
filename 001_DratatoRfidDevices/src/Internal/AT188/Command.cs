/*
 * Identifies a device command by its code and sub-code bytes, and compares commands by both bytes.
 * GetHashCode packs the pair into Code * 10000 + SubCode, which differs for every pair because
 * SubCode never exceeds 255. Commands.KnownCommands is keyed by that number, so ToString can map a
 * command back to its property name, or fall back to the two bytes in decimal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Dratato.Rfid.Devices.Internal.AT188
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal struct Command : IEquatable<Command>
    {
        public byte Code { get; }
        public byte SubCode { get; }

        public Command(byte code, byte subCode)
        {
            Code = code;
            SubCode = subCode;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public override string ToString()
        {
            if (Commands.KnownCommands.TryGetValue(GetHashCode(), out string name))
                return name;

            const string format = "{0}, {1}";
            return string.Format(CultureInfo.InvariantCulture, format, Code, SubCode);
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public override int GetHashCode()
        {
            // For example, (0x55, 0x80) gives 85 * 10000 + 128 = 850128.
            return Code * 10000 + SubCode;
        }

        public static bool Equals(Command command1, Command command2)
        {
            return command1.Code == command2.Code &&
                   command1.SubCode == command2.SubCode;
        }

        public override bool Equals(object obj)
        {
            // A Command with other bytes, or any object that is not a Command, including null,
            // compares unequal.
            return obj is Command && Equals(this, (Command)obj);
        }

        public bool Equals(Command other)
        {
            return Equals(this, other);
        }

        public static bool operator ==(Command command1, Command command2)
        {
            return Equals(command1, command2);
        }

        public static bool operator !=(Command command1, Command command2)
        {
            return !Equals(command1, command2);
        }
    }
}
