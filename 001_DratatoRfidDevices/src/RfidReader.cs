using Dratato.Rfid.Devices.Internal;
using Dratato.Rfid.Devices.Internal.AT188;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Dratato.Rfid.Devices
{
    /// <summary>
    /// Lecteur RFID connectable et utilisable pour les tag 5-18YD.
    /// </summary>
    public sealed class RfidReader : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// These args are created once and reused for every notification, which avoids an
        /// allocation on each property change.
        /// </summary>
        private static readonly PropertyChangedEventArgs _FirmwareVersionChangedEventArgs = new PropertyChangedEventArgs(nameof(FirmwareVersion));
        private static readonly PropertyChangedEventArgs _SerialNumberChangedEventArgs = new PropertyChangedEventArgs(nameof(SerialNumber));
        private static readonly PropertyChangedEventArgs _RemainingBatteryChangedEventArgs = new PropertyChangedEventArgs(nameof(RemainingBattery));
        private static readonly PropertyChangedEventArgs _IsConnectedChangedEventArgs = new PropertyChangedEventArgs(nameof(IsConnected));
        private static readonly PropertyChangedEventArgs _CurrentActionChangedEventArgs = new PropertyChangedEventArgs(nameof(CurrentAction));
        private static readonly PropertyChangedEventArgs _ReaderTypeChangedEventArgs = new PropertyChangedEventArgs(nameof(ReaderType));

        /// <summary>
        /// This holds the tag codes already reported during the current inventory. It is reached
        /// from reader event threads, so it is only used under _readTagCodesLock.
        /// </summary>
        private readonly List<string> _readTagCodes = new List<string>();
        /// <summary>
        /// Public events and property notifications are raised on this scheduler, not on the
        /// reader's own threads.
        /// </summary>
        private readonly TaskScheduler _taskScheduler;
        private readonly object _readTagCodesLock = new object();
        private Timer _keepAliveTimer;
        private MemoryData _readMemoryData;
        private IReader _internalReader;
        private string _FirmwareVersion;
        private string _SerialNumber;
        private int _RemainingBattery;
        private ReaderAction _CurrentAction;
        private RfidReaderType _ReaderType;

        #region Constructors

        /// <summary>
        /// Initialise une nouvelle instance de la classe à l'aide des arguments spécifiés.
        /// </summary>
        /// <param name="taskScheduler">Planificateur sur lequel seront effectués les traitements des événements internes.</param>
        public RfidReader(TaskScheduler taskScheduler)
        {
            // Without a scheduler no event could be dispatched, so it is required up front.
            if (taskScheduler == null)
                throw new ArgumentNullException(nameof(taskScheduler));

            this._taskScheduler = taskScheduler;
            this._CurrentAction = ReaderAction.None;
        }

        #endregion

        #region Properties

        internal IReader InternalReader
        {
            get => _internalReader;
            // Handlers are detached from the old reader before the new one is attached, so a
            // replaced or disposed reader can no longer call back into this instance.
            private set
            {
                if (_internalReader != null)
                {
                    _internalReader.StartedInventory -= _reader_StartedInventory;
                    _internalReader.StartedReadMemory -= _reader_StartedReadMemory;
                    _internalReader.StartedWriteMemory -= _reader_StartedWriteMemory;
                    _internalReader.TagRead -= _reader_TagRead;
                    _internalReader.MemoryRead -= _reader_MemoryRead;
                    _internalReader.Stopped -= _reader_Stopped;
                }

                _internalReader = value;

                if (_internalReader != null)
                {
                    _internalReader.StartedInventory += _reader_StartedInventory;
                    _internalReader.StartedReadMemory += _reader_StartedReadMemory;
                    _internalReader.StartedWriteMemory += _reader_StartedWriteMemory;
                    _internalReader.TagRead += _reader_TagRead;
                    _internalReader.MemoryRead += _reader_MemoryRead;
                    _internalReader.Stopped += _reader_Stopped;
                }
            }
        }

        /// <summary>
        /// Obtient la version du firmware interne du lecteur RFID.
        /// </summary>
        public string FirmwareVersion
        {
            get => _FirmwareVersion;
            private set
            {
                // Notifies only on a real change, so setting the same value twice raises
                // PropertyChanged once.
                if (_FirmwareVersion != value)
                {
                    _FirmwareVersion = value;
                    this.OnPropertyChanged(_FirmwareVersionChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Obtient le numéro de série du lecteur RFID.
        /// </summary>
        public string SerialNumber
        {
            get => _SerialNumber;
            private set
            {
                if (_SerialNumber != value)
                {
                    _SerialNumber = value;
                    this.OnPropertyChanged(_SerialNumberChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Obtient le pourcentage de batterie restante de lecteur RFID.
        /// </summary>
        public int RemainingBattery
        {
            get => _RemainingBattery;
            private set
            {
                if (_RemainingBattery != value)
                {
                    _RemainingBattery = value;
                    this.OnPropertyChanged(_RemainingBatteryChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Obtient une valeur indiquant si le lecteur RFID est actuellement connecté.
        /// </summary>
        public bool IsConnected => (this.InternalReader != null);

        /// <summary>
        /// Obtient l'action actuelle du lecteur RFID.
        /// </summary>
        public ReaderAction CurrentAction
        {
            get => _CurrentAction;
            private set
            {
                if (_CurrentAction != value)
                {
                    _CurrentAction = value;
                    this.OnPropertyChanged(_CurrentActionChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Obtient le type de lecteur RFID utilisé.
        /// </summary>
        public RfidReaderType ReaderType
        {
            get => _ReaderType;
            private set
            {
                if (_ReaderType != value)
                {
                    _ReaderType = value;
                    this.OnPropertyChanged(_ReaderTypeChangedEventArgs);
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Événement déclenché lors de la mise à jour d'une propriété.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Déclenche l'événement <see cref="PropertyChanged"/> avec les arguments spécifiés.
        /// </summary>
        /// <param name="args">Argument sde l'événement.</param>
        protected void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);

        /// <summary>
        /// Événement déclenché lors du démarrage de l'inventaire des transpondeurs.
        /// </summary>
        public event EventHandler StartedInventory;

        /// <summary>
        /// Déclenche l'événement <see cref="StartedInventory"/> avec les arguments spécifiés.
        /// </summary>
        /// <param name="args">Argument sde l'événement.</param>
        protected void OnStartedInventory(EventArgs args) => StartedInventory?.Invoke(this, args);

        /// <summary>
        /// Événement déclenché lors de la lecture d'un transpondeur nouveau sur le lecteur RFID.
        /// </summary>
        public event EventHandler<TagReadEventArgs> DistinctTagRead;

        /// <summary>
        /// Déclenche l'événement <see cref="DistinctTagRead"/> avec les arguments spécifiés.
        /// </summary>
        /// <param name="args">Argument sde l'événement.</param>
        protected void OnDistinctTagRead(TagReadEventArgs args) => DistinctTagRead?.Invoke(this, args);

        /// <summary>
        /// Événement déclenché lors de la lecture d'un transpondeur quelconque par le lecteur RFID.
        /// </summary>
        public event EventHandler<TagReadEventArgs> TagRead;

        /// <summary>
        /// Déclenche l'événement <see cref="TagRead"/> avec les arguments spécifiés.
        /// </summary>
        /// <param name="args">Argument sde l'événement.</param>
        protected void OnTagRead(TagReadEventArgs args) => TagRead?.Invoke(this, args);

        /// <summary>
        /// Événement déclenché lorsque le lecteur RFID s'arrête de lui-même.
        /// </summary>
        public event EventHandler<EventArgs> Stopped;

        /// <summary>
        /// Déclenche l'événement <see cref="Stopped"/> avec les arguments spécifiés.
        /// </summary>
        /// <param name="args">Argument sde l'événement.</param>
        protected void OnStopped(EventArgs args) => Stopped?.Invoke(this, args);

        #endregion

        #region Methods

        /// <summary>
        /// Libère les ressources utilisées par l'instance actuelle de la classe.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Libère les ressources non managées utilisées par l'instance actuelle de la classe.
        /// </summary>
        /// <param name="disposing">Valeur indiquant si le garbage collector est actuellement lancé.</param>
        protected void Dispose(bool disposing)
        {
            // Only managed objects are released, so the finalizer path does nothing.
            if (disposing)
            {
                // The timer is disposed before the reader, so no callback can start on a reader
                // that is being torn down.
                if (_keepAliveTimer != null)
                {
                    _keepAliveTimer.Dispose();
                    _keepAliveTimer = null;
                }

                if (this.InternalReader != null)
                {
                    // Setting the property to null also detaches the event handlers.
                    this.InternalReader.Dispose();
                    this.InternalReader = null;
                }
            }
        }

        /// <summary>
        /// Libère les ressources non managées utilisées par l'instance actuelle de la classe.
        /// </summary>
        ~RfidReader()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Établit la connexion avec le lecteur RFID sur le port spécifié.
        /// </summary>
        /// <param name="type">Type de lecteur RFID.</param>
        /// <param name="portName">Nom du port COM sur lequel est connecté le lecteur.</param>
        public async Task ConnectAsync(RfidReaderType type, string portName)
        {
            // The port name is checked before any state is touched.
            if (string.IsNullOrEmpty(portName))
                throw new ArgumentNullException(nameof(portName));

            // Only one connection per instance; call Disconnect before connecting again.
            if (this.InternalReader != null)
                throw new InvalidOperationException("Le lecteur RFID est déjà connecté.");

            // NotSupportedException is thrown here for an unknown type, before the try block, so
            // InternalReader stays null.
            this.InternalReader = ReaderFactory.CreateReader(type);
            try
            {
                await this.InternalReader.ConnectAsync(portName);

                this.ReaderType = RfidReaderType.AT188;
                // The queries run one after another on the same link, and any failure goes to the
                // catch block below.
                this.FirmwareVersion = await this.InternalReader.GetFirmwareVersionAsync();
                this.SerialNumber = await this.InternalReader.GetSerialNumberAsync();
                this.RemainingBattery = await this.InternalReader.GetRemainingBatteryAsync();
                this.CurrentAction = ReaderAction.None;

                // The timer starts only after the initial queries succeed, so the first callback
                // cannot run on a half-built connection. The first tick and the period both use
                // the reader's interval.
                _keepAliveTimer = new Timer(KeepAliveTimer_Callback, null, this.InternalReader.KeepAliveInterval, this.InternalReader.KeepAliveInterval);
            }
            catch
            {
                // State is rolled back so a failed attempt leaves the instance disconnected and
                // ready to try again. The original exception is then rethrown.
                this.InternalReader.Dispose();
                this.InternalReader = null;

                this.FirmwareVersion = string.Empty;
                this.SerialNumber = string.Empty;
                this.RemainingBattery = 0;
                this.CurrentAction = ReaderAction.None;

                if (_keepAliveTimer != null)
                {
                    _keepAliveTimer.Dispose();
                    _keepAliveTimer = null;
                }

                throw;
            }

            // Raised only after a successful connection. A failed attempt raises nothing for
            // IsConnected.
            this.OnPropertyChanged(_IsConnectedChangedEventArgs);
        }

        /// <summary>
        /// Rompt la connexion actuelle avec le lecteur RFID.
        /// </summary>
        public void Disconnect()
        {
            // After a successful ConnectAsync the timer always exists, so it is not null-checked
            // here.
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            _keepAliveTimer.Dispose();
            _keepAliveTimer = null;

            this.InternalReader.Dispose();
            this.InternalReader = null;

            this.FirmwareVersion = string.Empty;
            this.SerialNumber =string.Empty;
            this.RemainingBattery = 0;
            this.CurrentAction = ReaderAction.None;

            this.OnPropertyChanged(_IsConnectedChangedEventArgs);
        }

        /// <summary>
        /// This runs on a thread-pool timer thread. The battery level is read there, and the
        /// property is set on the scheduler so listeners are notified on its thread. A read that
        /// fails, because the reader no longer answers or Disconnect ran meanwhile, is traced as a
        /// warning and the next tick tries again.
        /// </summary>
        private async void KeepAliveTimer_Callback(object state)
        {
            try
            {
                var remainingBattery = await this.InternalReader.GetRemainingBatteryAsync();
                await Task.Factory.StartNew(() => { this.RemainingBattery = remainingBattery; }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
            }
            catch (Exception exception)
            {
                TraceSources.Default.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0,
                    "La lecture du niveau de batterie a échoué : " + exception.Message);
            }
        }

        // Gestion des évènements provenant du ou des lecteurs RFID connectés
        private async void _reader_StartedInventory(object sender, EventArgs e)
        {
            // Clears the seen tags, so each inventory reports every tag as new again.
            lock (_readTagCodesLock)
            {
                _readTagCodes.Clear();
            }

            await Task.Factory.StartNew(() =>
            {
                this.CurrentAction = ReaderAction.Inventory;
                this.OnStartedInventory(e);

            }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }
        private async void _reader_TagRead(object sender, TagReadEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            var tagCode = e.TagData.TagCode;
            var isFirstTagRead = false;

            // Only error-free reads are counted toward distinct tags. Failed reads still raise
            // TagRead.
            if (e.TagData.ErrorCode == 0)
            {
                lock (_readTagCodesLock)
                {
                    // Check and add happen under one lock, so only one concurrent read of the same
                    // code can be first.
                    isFirstTagRead = !_readTagCodes.Contains(tagCode);
                    if (isFirstTagRead)
                        _readTagCodes.Add(tagCode);
                }
            }

            await Task.Factory.StartNew(() =>
            {
                // DistinctTagRead is raised before TagRead for the same read, on the scheduler.
                if (isFirstTagRead)
                    this.OnDistinctTagRead(e);

                this.OnTagRead(e);

            }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }
        private async void _reader_StartedReadMemory(object sender, EventArgs e)
        {
            await Task.Factory.StartNew(() =>
            {
                this.CurrentAction = ReaderAction.ReadMemory;
            }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }
        private async void _reader_StartedWriteMemory(object sender, EventArgs e)
        {
            await Task.Factory.StartNew(() =>
            {
                this.CurrentAction = ReaderAction.WriteMemory;
            }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }
        /// <summary>
        /// This is set directly from the reader thread with no scheduler hop, because the memory
        /// operations below poll this field.
        /// </summary>
        private void _reader_MemoryRead(object sender, MemoryReadEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            // Both ReadMemoryAsync and WriteMemoryAsync wait for this field to become non-null.
            _readMemoryData = e.MemoryData;
        }
        private async void _reader_Stopped(object sender, EventArgs e)
        {
            // Clears the seen tags so the next inventory starts fresh.
            lock (_readTagCodesLock)
            {
                _readTagCodes.Clear();
            }

            await Task.Factory.StartNew(() =>
            {
                this.CurrentAction = ReaderAction.None;
                this.OnStopped(EventArgs.Empty);

            }, CancellationToken.None, TaskCreationOptions.None, _taskScheduler);
        }

        /// <summary>
        /// Obtient la valeur indiquant si le bouton d'action sur le lecteur RFID est activé.
        /// </summary>
        /// <returns><c>True</c> si le bouton d'action est activé, <c>false</c> sinon.</returns>
        public async Task<bool> GetIsScanButtonEnabledAsync()
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            var value = await this.InternalReader.GetIsScanButtonEnabledAsync();
            return value;
        }

        /// <summary>
        /// Active ou non le bouton d'action de lecture du lecteur RFID.
        /// </summary>
        /// <param name="value"><c>True</c> si le bouton d'action doit être activé, <c>false</c> sinon.</param>
        public async Task SetIsScanButtonEnabledAsync(bool value)
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            await this.InternalReader.SetIsScanButtonEnabledAsync(value);
        }

        /// <summary>
        /// Obtient la valeur indiquant si le lecteur RFID est en mode continu.
        /// </summary>
        /// <returns><c>True</c> si le lecteur RFID est en mode continu, <c>false</c> sinon.</returns>
        public async Task<bool> GetIsContinuousModeAsync()
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            var value = await this.InternalReader.GetIsContinuousModeAsync();
            return value;
        }

        /// <summary>
        /// Active ou non le mode continu du lecteur RFID.
        /// </summary>
        /// <param name="value"><c>True</c> si le mode continu doit être activé, <c>false</c> sinon.</param>
        public async Task SetIsContinuousModeAsync(bool value)
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            await this.InternalReader.SetIsContinuousModeAsync(value);
        }

        /// <summary>
        /// Démarre la lecture des transpondeurs à portée du lecteur RFID.
        /// </summary>
        public async Task StartInventoryAsync()
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            // Inventory and memory operations are mutually exclusive. CurrentAction is updated on
            // the scheduler when the reader reports a start or stop.
            if (this.CurrentAction != ReaderAction.None)
                throw new InvalidOperationException("Une autre action est déjà en cours.");

            await this.InternalReader.StartInventoryAsync();
        }

        /// <summary>
        /// Arrête la lecture des transpondeurs à portée du lecteur RFID.
        /// </summary>
        public async Task StopAsync()
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            await this.InternalReader.StopAsync();
        }

        /// <summary>
        /// Lit des données sur une banque mémoire d'un transpondeur.
        /// </summary>
        /// <param name="bankType">Type de banque.</param>
        /// <param name="offset">Position de départ de la lecture (en octets).</param>
        /// <param name="length">Longueur à lire (en octets).</param>
        /// <param name="cancellationToken">Jeton d'annulation de tâche.</param>
        public async Task<MemoryData> ReadMemoryAsync(BankType bankType, int offset, int length, CancellationToken cancellationToken)
        {
            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            if (this.CurrentAction != ReaderAction.None)
                throw new InvalidOperationException("Une autre action est déjà en cours.");

            // Continuous mode is turned off for the operation, and the finally block restores it
            // even if the read fails or is cancelled.
            var continuous = await this.GetIsContinuousModeAsync();
            if (continuous)
                await this.SetIsContinuousModeAsync(false);

            var registration = default(CancellationTokenRegistration);
            try
            {
                // Cleared before the start, so a result from an earlier operation cannot be taken
                // as this one's.
                _readMemoryData = null;
                // On cancellation the reader is told to stop, which also ends the wait below. The
                // registration is released in finally, so a later cancellation of the same token
                // no longer stops the reader.
                registration = cancellationToken.Register(async () => await this.InternalReader.StopAsync());
                await this.InternalReader.StartReadMemoryAsync(bankType, offset, length);

                // Polls every 100 ms until a result arrives or the token is cancelled. There is no
                // timeout, so without a result or a cancellation the wait never ends.
                await Task.Run(async () =>
                {
                    while ((_readMemoryData == null) && (!cancellationToken.IsCancellationRequested))
                        await Task.Delay(100);
                });

                // When cancelled, this throws before the result is inspected.
                cancellationToken.ThrowIfCancellationRequested();

                // A nonzero device error code becomes an exception, shown as four hex digits. For
                // example, 16 appears as "0010".
                if (_readMemoryData.ErrorCode != 0)
                    throw new InvalidOperationException($"La lecture mémoire a échoué avec le code d'erreur \"{_readMemoryData.ErrorCode:X4}\".");

                return _readMemoryData;
            }
            finally
            {
                registration.Dispose();
                if (continuous)
                    await this.SetIsContinuousModeAsync(true);
            }
        }

        /// <summary>
        /// Écrit des données sur une banque mémoire d'un transpondeur.
        /// </summary>
        /// <param name="bankType">Type de banque.</param>
        /// <param name="offset">Position de départ de l'écriture (en octets).</param>
        /// <param name="data">Données à écrire dans la banque mémoire.</param>
        /// <param name="cancellationToken">Jeton d'annulation de tâche.</param>
        public async Task<MemoryData> WriteMemoryAsync(BankType bankType, int offset, byte[] data, CancellationToken cancellationToken)
        {
            // Data is checked before the connection, so a null argument is reported even when the
            // reader is disconnected.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (this.InternalReader == null)
                throw new InvalidOperationException("Le lecteur RFID n'est pas connecté.");

            if (this.CurrentAction != ReaderAction.None)
                throw new InvalidOperationException("Une autre action est déjà en cours.");

            // Same continuous-mode handling as ReadMemoryAsync, restored in finally.
            var continuous = await this.GetIsContinuousModeAsync();
            if (continuous)
                await this.SetIsContinuousModeAsync(false);

            var registration = default(CancellationTokenRegistration);
            try
            {
                // The write result also arrives through the MemoryRead handler and this field.
                _readMemoryData = null;
                registration = cancellationToken.Register(async () => await this.InternalReader.StopAsync());
                await this.InternalReader.StartWriteMemoryAsync(bankType, offset, data);

                await Task.Run(async () =>
                {
                    // Polls every 100 ms with no timeout, like the read path.
                    while ((_readMemoryData == null) && (!cancellationToken.IsCancellationRequested))
                        await Task.Delay(100);
                });

                cancellationToken.ThrowIfCancellationRequested();

                // A nonzero error code fails the write. The data is not checked further here.
                if (_readMemoryData.ErrorCode != 0)
                    throw new InvalidOperationException($"L'écriture mémoire a échoué avec le code d'erreur \"{_readMemoryData.ErrorCode:X4}\".");

                return _readMemoryData;
            }
            finally
            {
                registration.Dispose();
                if (continuous)
                    await this.SetIsContinuousModeAsync(true);
            }
        }
        #endregion
    }
}
