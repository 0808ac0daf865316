/*
 * Writes ASCII text into a chosen tag memory bank through an RFID reader. The text is encoded and
 * zero-padded up to the length field. The same padding drives a hex preview that refreshes
 * whenever the text or the length changes. The write handler locks the controls and awaits the
 * reader with a cancellable token. Its finally block restores the controls and shows the returned
 * tag code, or "<erreur>".
 */
using Dratato.Rfid.Devices;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Dratato.Rfid.UI
{
    public sealed partial class WriteMemoryDialog : ContentDialog
    {
        private CancellationTokenSource _cancellationTokenSource;

        public WriteMemoryDialog(RfidReader rfidReader)
        {
            if (rfidReader == null)
            {
                throw new ArgumentNullException(nameof(rfidReader));
            }

            RfidReader = rfidReader;

            InitializeComponent();

            foreach(BankType bankType in Enum.GetValues(typeof(BankType)))
            {
                _bankTypeComboBox.Items.Add(bankType);
            }

            // The default bank is chosen by position, so it follows the enum's declared order.
            _bankTypeComboBox.SelectedIndex = 3;
        }

        public RfidReader RfidReader
        {
            get;
        }

        private async void _writeButton_Click(object sender, RoutedEventArgs e)
        {
            BankType bankType = (BankType)_bankTypeComboBox.SelectedItem;
            // Empty or non-numeric text shows "<erreur>" and sends nothing to the reader.
            if (!Int32.TryParse(_offsetTextBox.Text, out Int32 offset) || !Int32.TryParse(_lengthTextBox.Text, out Int32 length))
            {
                _tagCodeTextBox.Text = "<erreur>";
                return;
            }

            // Encoding.ASCII turns each character outside ASCII into '?', one byte per character.
            Byte[] memoryBytes = Encoding.ASCII.GetBytes(_memoryTextBox.Text);

            // Padding only lengthens the data and never truncates it. For example, "AB" with
            // length 4 becomes 41 42 00 00, while "ABCDEF" with length 4 is sent as all six bytes.
            if (memoryBytes.Length < length)
            {
                var temp = new Byte[length];
                Array.Copy(memoryBytes, temp, memoryBytes.Length);
                memoryBytes = temp;
            }

            MemoryData memoryData = null;

            _tagCodeTextBox.Text = String.Empty;

            _bankTypeComboBox.IsEnabled = false;
            _offsetTextBox.IsEnabled = false;
            _writeButton.IsEnabled = false;
            _annulerButton.IsEnabled = true;

            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Only the offset and the padded bytes go to the reader. The length matters here
                // only through the padding above.
                memoryData = await RfidReader.WriteMemoryAsync(bankType, offset, memoryBytes, _cancellationTokenSource.Token);
            }
            catch (Exception exception)
            {
                // A cancelled or failed write shows "<erreur>" below; the log tells why.
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, "Écriture mémoire : " + exception.Message);
            }
            finally
            {
                // Runs on success, cancellation or failure, so the controls always come back and a
                // failure leaves "<erreur>" as the tag code.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;

                _tagCodeTextBox.Text = memoryData?.TagCode ?? "<erreur>";

                _bankTypeComboBox.IsEnabled = true;
                _offsetTextBox.IsEnabled = true;
                _writeButton.IsEnabled = true;
                _annulerButton.IsEnabled = false;
            }
        }

        private void _annulerButton_Click(object sender, RoutedEventArgs e)
        {
            // This is reached only while a write is in progress, because the button is disabled
            // otherwise.
            _cancellationTokenSource.Cancel();
            _annulerButton.IsEnabled = false;
        }
        private void _memoryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            InitializeHex();
        }
        private void _lengthTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            InitializeHex();
        }
        /// <summary>
        /// This mirrors the padding in the write handler, so the preview shows the bytes a write
        /// would send.
        /// </summary>
        private void InitializeHex()
        {
            // The result is ignored. Invalid or empty text leaves length at 0, so no padding is
            // added and the preview shows only the text's bytes.
            Int32.TryParse(_lengthTextBox.Text, out Int32 length);
            Byte[] memoryBytes = Encoding.ASCII.GetBytes(_memoryTextBox.Text);

            if (memoryBytes.Length < length)
            {
                var temp = new Byte[length];
                Array.Copy(memoryBytes, temp, memoryBytes.Length);
                memoryBytes = temp;
            }

            _hexTextBox.Text = HexConverter.BytesToHex(memoryBytes);
            // The count is that of the padded array. For example, "AB" with length 4 shows "4
            // octets(s)".
            _lengthTextBlock.Text = $"{memoryBytes.Length} octets(s)";
        }
    }
}
