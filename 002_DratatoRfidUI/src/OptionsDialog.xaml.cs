/*
 * Lets the user view and change two reader settings, the scan button and continuous mode. On open,
 * it reads both settings from the reader into checkboxes. When the dialog closes through the
 * primary button, it writes the checkbox states back and holds the close until both writes finish.
 * Failures in either direction are logged as warnings, not thrown.
 */
using Dratato.Rfid.Devices;
using System;
using System.Diagnostics;
using Windows.UI.Xaml.Controls;

namespace Dratato.Rfid.UI
{
    public sealed partial class OptionsDialog : ContentDialog
    {
        private readonly RfidReader _rfidReader;

        public OptionsDialog(RfidReader rfidReader)
        {
            if (rfidReader == null)
            {
                throw new ArgumentNullException(nameof(rfidReader));
            }

            this.InitializeComponent();

            _rfidReader = rfidReader;

            // The handlers are attached after InitializeComponent, so the checkbox fields exist
            // before any handler can touch them.
            this.Opened += OptionsDialog_Opened;
            this.Closing += OptionsDialog_Closing;
        }

        private async void OptionsDialog_Opened(ContentDialog sender,ContentDialogOpenedEventArgs args)
        {
            try
            {
                // The reads run in sequence. If the first one fails, the second is skipped and
                // both checkboxes keep their XAML state.
                _isScanButtonEnabledCheckBox.IsChecked = await _rfidReader.GetIsScanButtonEnabledAsync();
                _isContinuousModeCheckBox.IsChecked = await _rfidReader.GetIsContinuousModeAsync();
            }
            catch (Exception exception)
            {
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, "Options : " + exception.Message);
            }
        }
        private async void OptionsDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (args.Result == ContentDialogResult.Primary)
            {
                // The deferral keeps the dialog open until the awaited writes end. Closing by any
                // other button skips the writes, so nothing is saved.
                var deferral = args.GetDeferral();

                // An indeterminate checkbox (null) counts as unchecked. A reader that fails to take
                // a setting still lets the dialog close; the log tells why.
                try
                {
                    await _rfidReader.SetIsScanButtonEnabledAsync(_isScanButtonEnabledCheckBox.IsChecked == true);
                    // If the first write throws, this write is not attempted.
                    await _rfidReader.SetIsContinuousModeAsync(_isContinuousModeCheckBox.IsChecked == true);
                }
                catch (Exception exception)
                {
                    TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, "Options : " + exception.Message);
                }

                // Because the catch swallows every exception, this line is always reached and the
                // close always goes on.
                deferral.Complete();
            }
        }
    }
}
