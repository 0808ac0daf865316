/*
 * Picks the default trace level from the environment variable Dratato.Rfid.Devices, read once when
 * TraceSources.Default is created.
 */
using System;
using System.Diagnostics;

namespace Dratato.Rfid.Devices
{
    partial class TraceSources
    {
        #region Default value(s)

        static SourceLevels DefaultSourceLevels
        {
            get
            {
                var rfidDevicesEnvVar = Environment.GetEnvironmentVariable(nameof(Dratato) + "."
                    + nameof(Rfid) + "." + nameof(Devices));
                // Only the first character counts. "1", "+x", "yes" or "Y" turn all tracing on;
                // any other value, or no variable, leaves it off.
                if (!String.IsNullOrEmpty(rfidDevicesEnvVar)
                    && (rfidDevicesEnvVar.StartsWith("+", StringComparison.OrdinalIgnoreCase)
                    || rfidDevicesEnvVar.StartsWith("1", StringComparison.OrdinalIgnoreCase)
                    || rfidDevicesEnvVar.StartsWith("Y", StringComparison.OrdinalIgnoreCase)))
                    return SourceLevels.All;

                return SourceLevels.Off;
            }
        }

        #endregion
    }
}
