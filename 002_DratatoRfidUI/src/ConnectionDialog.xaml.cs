using Dratato.Rfid.Devices;
using System;
using Windows.UI.Xaml.Controls;

namespace Dratato.Rfid.UI
{
    public sealed partial class ConnectionDialog : ContentDialog
    {
        private readonly RfidReader _rfidReader;

        /// <summary>
        /// Connects the reader to the chosen type and port when "Se connecter" closes the dialog; a
        /// failed attempt keeps the dialog open with its message.
        /// </summary>
        public ConnectionDialog(RfidReader rfidReader)
        {
            if (rfidReader == null)
            {
                throw new ArgumentNullException(nameof(rfidReader));
            }

            this.InitializeComponent();

            _rfidReader = rfidReader;

            foreach (RfidReaderType readerType in Enum.GetValues(typeof(RfidReaderType)))
            {
                _readerTypeComboBox.Items.Add(readerType);
            }

            _readerTypeComboBox.SelectedIndex = 0;

            this.Closing += ConnectionDialog_Closing;
        }

        private async void ConnectionDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (args.Result == ContentDialogResult.Primary)
            {
                // The deferral holds the dialog open until the connection succeeds or fails.
                var deferral = args.GetDeferral();

                _errorTextBlock.Text = string.Empty;
                try
                {
                    await _rfidReader.ConnectAsync((RfidReaderType)_readerTypeComboBox.SelectedItem, _portNameTextBox.Text);
                }
                catch (Exception exception)
                {
                    // The reader has already rolled back, so the user can correct the port and try
                    // again.
                    _errorTextBlock.Text = exception.Message;
                    args.Cancel = true;
                }

                deferral.Complete();
            }
        }
    }
}
