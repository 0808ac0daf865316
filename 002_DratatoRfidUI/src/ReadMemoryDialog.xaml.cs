/*
 * Reads a region of a tag's memory through an RFID reader and shows it as tag code, text, hex and
 * byte count. The bank list holds every BankType value. The read handler parses offset and length,
 * locks the inputs and awaits the reader with a token that the cancel button can trigger. Its
 * finally block restores the controls and shows either the result or "<erreur>". Each read creates
 * its own token source and disposes it afterwards.
 */
using Dratato.Rfid.Devices;
using System;
using System.Diagnostics;
using System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Dratato.Rfid.UI
{
    public sealed partial class ReadMemoryDialog : ContentDialog
    {
        /// <summary>
        /// This is non-null only while a read is in progress. The cancel button is enabled only
        /// during that time.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public ReadMemoryDialog(RfidReader rfidReader)
        {
            if (rfidReader == null)
            {
                throw new ArgumentNullException(nameof(rfidReader));
            }

            RfidReader = rfidReader;

            InitializeComponent();

            foreach (BankType bankType in Enum.GetValues(typeof(BankType)))
            {
                _bankTypeComboBox.Items.Add(bankType);
            }

            // The selection is by position, so it depends on the enum's declared order and needs
            // at least four values.
            _bankTypeComboBox.SelectedIndex = 3;
        }

        public RfidReader RfidReader
        {
            get;
        }

        private async void _readButton_Click(object sender, RoutedEventArgs e)
        {
            BankType bankType = (BankType)_bankTypeComboBox.SelectedItem;
            // Empty or non-numeric input shows "<erreur>" and sends nothing to the reader.
            if (!Int32.TryParse(_offsetTextBox.Text, out Int32 offset) || !Int32.TryParse(_lengthTextBox.Text, out Int32 length))
            {
                _tagCodeTextBox.Text = _memoryTextBox.Text = _hexTextBox.Text = "<erreur>";
                return;
            }

            MemoryData memoryData = null;

            // The hex box is not cleared here, but the finally block overwrites it along with the
            // others.
            _tagCodeTextBox.Text = String.Empty;
            _memoryTextBox.Text = String.Empty;

            _bankTypeComboBox.IsEnabled = false;
            _offsetTextBox.IsEnabled = false;
            _lengthTextBox.IsEnabled = false;
            _readButton.IsEnabled = false;
            // Only the cancel button stays usable, so a second read cannot start while one is
            // pending.
            _annulerButton.IsEnabled = true;

            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                memoryData = await RfidReader.ReadMemoryAsync(bankType, offset, length, _cancellationTokenSource.Token);
            }
            catch (Exception exception)
            {
                // A cancelled or failed read shows "<erreur>" below; the log tells why.
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, "Lecture mémoire : " + exception.Message);
            }
            finally
            {
                _cancellationTokenSource.Dispose();
                // Clearing the field keeps a disposed source from being reused by the next read.
                _cancellationTokenSource = null;

                _bankTypeComboBox.IsEnabled = true;
                _offsetTextBox.IsEnabled = true;
                _lengthTextBox.IsEnabled = true;
                _readButton.IsEnabled = true;
                _annulerButton.IsEnabled = false;

                _tagCodeTextBox.Text = memoryData?.TagCode ?? "<erreur>";
                _memoryTextBox.Text = memoryData?.MemoryString ?? "<erreur>";
                _hexTextBox.Text = memoryData?.MemoryHex ?? "<erreur>";
                // When the read fails or is cancelled, memoryData stays null and this shows "0
                // octet(s)".
                _lengthTextBlock.Text = $"{memoryData?.MemoryBytes?.Length ?? 0} octet(s)";
            }
        }

        private void _annulerButton_Click(object sender, RoutedEventArgs e)
        {
            // This relies on the button being enabled only during a read, when the field holds a
            // live source. Disabling the button stops a second click.
            _cancellationTokenSource.Cancel();
            _annulerButton.IsEnabled = false;
        }
    }
}
