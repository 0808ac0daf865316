using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dratato.Rfid.Devices;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Navigation;

namespace Dratato.Rfid.UI
{
    /// <summary>
    /// Page principale de l'application.
    /// </summary>
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Classe de lecture RFID.
        /// </summary>
        private readonly RfidReader _rfidReader;



        /// <summary>
        /// Initialise une nouvelle instance de la classe 
        /// <see cref="MainPage" />.
        /// </summary>
        public MainPage()
        {
            // InitializeComponent must run first: the trace listener below receives
            // _logRichTextBlock, _logScrollViewer and _scrollAutoCheckBox, which are null until
            // the XAML is loaded.
            this.InitializeComponent();

            // Initialise le niveau de trace à "Information".
            TraceSources.Default.Switch.Level = SourceLevels.Information;

            // Ajoute un écouteur de trace pour écrire les événements dans un RichTextBlock.
            TraceSources.Default.Listeners.Add(new TextBoxTraceListener(_logRichTextBlock, _logScrollViewer, _scrollAutoCheckBox));

            // Crée le lecteur RFID.
            _rfidReader = new RfidReader(TaskScheduler.FromCurrentSynchronizationContext());

            // The reader is given the scheduler of the thread running this constructor, the UI
            // thread. These handlers write traces that end up in the RichTextBlock.
            _rfidReader.StartedInventory += _rfidReader_StartedInventory;
            _rfidReader.DistinctTagRead += _rfidReader_DistinctTagRead;
            _rfidReader.Stopped += _rfidReader_Stopped;
        }



        /// <summary>
        /// Définit le niveau de trace sur "Information".
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _verboseCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Information lets through Critical, Error, Warning and Information events but hides
            // Verbose ones.
            TraceSources.Default.Switch.Level = SourceLevels.Information;
        }

        /// <summary>
        /// Définit le niveau de trace sur "All".
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _verboseCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // All also lets through Verbose events. Switching the level affects only events traced
            // afterwards.
            TraceSources.Default.Switch.Level = SourceLevels.All;
        }



        /// <summary>
        /// Initialise tous les contrôles pour refléter l'état de connexion.
        /// </summary>
        private void InitializeControls()
        {
            if (_rfidReader.IsConnected)
            {
                // The connect button stays enabled in both states because it toggles between
                // connecting and disconnecting.
                _connectButton.IsEnabled = true;
                _connectButton.Content = "Se déconnecter";
                // String concatenation turns any null property into empty text, so the status line
                // is still built if the reader leaves a value unset.
                _statusTextBlock.Text = "Connecté à " + _rfidReader.ReaderType + " n°" + _rfidReader.SerialNumber + " version " + _rfidReader.FirmwareVersion + ".";
                _remainingBatteryProgressBar.IsIndeterminate = false;
                // A one-way binding keeps the bar in step with RemainingBattery for as long as the
                // connection lasts. The XAML fixes the bar's range at 0 to 100.
                _remainingBatteryProgressBar.SetBinding(ProgressBar.ValueProperty, new Windows.UI.Xaml.Data.Binding { Source = _rfidReader, Path = new PropertyPath("RemainingBattery"), Mode = Windows.UI.Xaml.Data.BindingMode.OneWay });
                _optionsButton.IsEnabled = true;
                _readMemoryButton.IsEnabled = true;
                _writeMemoryButton.IsEnabled = true;
                _startInventoryButton.IsEnabled = true;
                _stopButton.IsEnabled = true;
                _currentActionTextBlock.SetBinding(TextBlock.TextProperty, new Windows.UI.Xaml.Data.Binding { Source = _rfidReader, Path = new PropertyPath("CurrentAction"), Mode = Windows.UI.Xaml.Data.BindingMode.OneWay });
            }
            else
            {
                // Every action button is disabled so no command can be sent to a reader that is
                // not connected.
                _connectButton.IsEnabled = true;
                _connectButton.Content = "Se connecter...";
                _statusTextBlock.Text = "<Déconnecté>";
                _remainingBatteryProgressBar.IsIndeterminate = false;
                // Setting a local value replaces the binding created while connected, so the bar
                // stops following the reader and shows 0.
                _remainingBatteryProgressBar.Value = 0;
                _optionsButton.IsEnabled = false;
                _readMemoryButton.IsEnabled = false;
                _startInventoryButton.IsEnabled = false;
                _writeMemoryButton.IsEnabled = false;
                _stopButton.IsEnabled = false;
                // Assigning Text directly also removes the CurrentAction binding that was set
                // while connected.
                _currentActionTextBlock.Text = "None";
            }
        }

        /// <summary>
        /// Gère le clic sur le bouton de connexion au lecteur RFID.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rfidReader.IsConnected == false)
            {
                await new ConnectionDialog(_rfidReader).ShowAsync();
                // Controls are rebuilt from IsConnected whatever way the dialog closed, since only
                // the reader knows whether a connection was made.
                InitializeControls();
            }
            else
            {
                _rfidReader.Disconnect();
                InitializeControls();
            }
        }

        /// <summary>
        /// Gère l"événement de début d'inventaire sur le lecteur RFID.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _rfidReader_StartedInventory(object sender, EventArgs e)
        {
            // Event id 0 is used for every trace written by this page.
            TraceSources.Default.TraceEvent(TraceEventType.Information, 0, "Inventaire démarré.");
        }

        /// <summary>
        /// Gère l'événement d'identification de tag pendant un inventaire.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _rfidReader_DistinctTagRead(object sender, TagReadEventArgs e)
        {
            if (e.TagData.ErrorCode == 0)
            {
                // An ErrorCode of zero is treated as a successful read.
                TraceSources.Default.TraceEvent(TraceEventType.Information, 0, "    Tag lu : " + e.TagData.TagCode + ".");
            }
            else
            {
                // Warning events pass at either switch level, so tag errors are always logged. X4
                // pads the code to four uppercase hex digits; for example, 26 becomes "001A".
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, "    Tag lu : ERREUR " + e.TagData.ErrorCode.ToString("X4") + ", " + e.TagData.TagCode + ".");
            }
        }

        /// <summary>
        /// Gère l'événement d'arrêt de commande sur le lecteur RFID.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _rfidReader_Stopped(object sender, EventArgs e)
        {
            TraceSources.Default.TraceEvent(TraceEventType.Information, 0, "Arrêté.");
        }



        /// <summary>
        /// Gère le clic sur le bouton d'effacement du journal.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private void _clearLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the displayed text is removed. The listener stays attached and keeps adding new
            // events to the same RichTextBlock.
            _logRichTextBlock.Blocks.Clear();
        }

        /// <summary>
        /// Gère le clic sur le bouton de démarrage d'inventaire.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _startInventoryButton_Click(object sender, RoutedEventArgs e)
        {
            // A refused or failed command goes to the log instead of ending the application.
            try
            {
                await _rfidReader.StartInventoryAsync();
            }
            catch (Exception exception)
            {
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, exception.Message);
            }
        }

        /// <summary>
        /// Gère le clic sur le bouton d'arrêt.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _stopButton_Click(object sender, RoutedEventArgs e)
        {
            // A refused or failed command goes to the log instead of ending the application.
            try
            {
                await _rfidReader.StopAsync();
            }
            catch (Exception exception)
            {
                TraceSources.Default.TraceEvent(TraceEventType.Warning, 0, exception.Message);
            }
        }

        /// <summary>
        /// Gère le clic sur le bouton de lecture de mémoire tag.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _readMemoryButton_Click(object sender, RoutedEventArgs e)
        {
            await new ReadMemoryDialog(_rfidReader).ShowAsync();
        }

        /// <summary>
        /// Gère le clic sur le bouton d'écriture de mémoire tag.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _writeMemoryButton_Click(object sender, RoutedEventArgs e)
        {
            await new WriteMemoryDialog(_rfidReader).ShowAsync();
        }

        /// <summary>
        /// Gère le clic sur le bouton des options.
        /// </summary>
        /// <param name="sender">Expéditeur de l'événement.</param>
        /// <param name="e">Argument d'événement.</param>
        private async void _optionsButton_Click(object sender, RoutedEventArgs e)
        {
            await new OptionsDialog(_rfidReader).ShowAsync();
        }
    }
}
