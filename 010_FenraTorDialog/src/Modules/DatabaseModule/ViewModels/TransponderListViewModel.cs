/*
 * Dialog view model for editing the transponder list stored in the database. Rows wrap the tracked
 * entities and write straight through to them. Save adds untracked rows, removes entities that
 * lost their row and commits once. Import and export go through a transfer service and are refused
 * while the list differs from the last loaded snapshot. Reading listens to a transponder clock and
 * appends newly seen codes. The flags _isTransferring, _isReading and _refreshFailed gate every
 * command through CanEdit and CanTransfer. The file also holds the uniqueness validation rule and
 * the row wrapper.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Data.Entity;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using PrismCommands = Prism.Commands;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using FenraTor.Dialog.Modules.DatabaseModule.Support;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using System.Resources;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Transponder;
using System.Threading.Tasks;


namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class TransponderListViewModel : ViewModel, IDialogAware
    {
        #region Fields

        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));
        /// <summary>
        /// Used only to fill the observable collection in the constructor.
        /// </summary>
        private readonly BindingList<EditableTransponder> _editableTransponders = new BindingList<EditableTransponder>();

        private readonly IFenraTorContext _appContext;
        private readonly IDbContext _dbContext;
        private readonly ITransponderTransferService _transfers;
        private readonly IDialogService _dialogs;
        /// <summary>
        /// The sorted (id, code) pairs as of the last load or import, the baseline for detecting
        /// unsaved edits.
        /// </summary>
        private List<(string TransponderId, string Code)> _savedInventory;
        private bool _isTransferring;
        /// <summary>
        /// Set after a failed transfer and not cleared in this class, so CanEdit stays false for
        /// the rest of the dialog.
        /// </summary>
        private bool _refreshFailed;

        #endregion Fields

        #region Constructors

        public TransponderListViewModel(
            IDbContext dbContext,
            IFenraTorContext appContext,
            ITransponderTransferService transfers,
            IDialogService dialogs)
        {
            _transfers = transfers;
            _dialogs = dialogs;
            _dbContext = dbContext;
            _appContext = appContext;
            // The entities loaded here stay tracked by the context, and Save uses this list to
            // find which rows were deleted.
            _transponders = _dbContext.Set<Transponder>()
                .OrderBy(x => x.TransponderId)
                .ToList();

            foreach (var transponder in _transponders)
            {
                _editableTransponders.Add(new EditableTransponder(transponder));
            }
            EditableTransponders = new ObservableCollection<EditableTransponder>(_editableTransponders);

            SaveCommand = new PrismCommands.DelegateCommand(Save, CanSave);
            // Rows added later are subscribed in OnTransponderListChanged.
            foreach (var editable in EditableTransponders)
                editable.PropertyChanged += OnTransponderChanged;
            EditableTransponders.CollectionChanged += OnTransponderListChanged;
            CancelCommand = new PrismCommands.DelegateCommand(Cancel, () => !_isTransferring);
            ReadTransponderCommand = new PrismCommands.DelegateCommand(ReadTransponder, CanReadTransponder);
            // DelegateCommand takes an Action, so this lambda is async void. TransferAsync catches
            // failures itself.
            ImportCommand = new PrismCommands.DelegateCommand(async () => await TransferAsync(importing: true), CanTransfer);
            ExportCommand = new PrismCommands.DelegateCommand(async () => await TransferAsync(importing: false), CanTransfer);
            // Taken after the list is built, so an untouched list compares equal to it.
            _savedInventory = SnapshotInventory();
        }

        #endregion Constructors

        #region Properties

        public ObservableCollection<EditableTransponder> EditableTransponders { get; }
        public PrismCommands.DelegateCommand SaveCommand { get; }
        public PrismCommands.DelegateCommand CancelCommand { get; }
        public PrismCommands.DelegateCommand ReadTransponderCommand { get; }
        public PrismCommands.DelegateCommand ImportCommand { get; }
        public PrismCommands.DelegateCommand ExportCommand { get; }

        /// <summary>
        /// Set by the view to commit a grid edit in progress. A false result aborts the transfer,
        /// and a null delegate counts as success.
        /// </summary>
        public Func<bool> TryCommitPendingEdits { get; set; }
        public bool CanEdit => !_isTransferring && !_refreshFailed;

        /// <summary>
        /// Sorting makes the comparison independent of row order. For example, rows
        /// [(002L,B),(001L,A)] and [(001L,A),(002L,B)] give the same list.
        /// </summary>
        List<(string TransponderId, string Code)> SnapshotInventory() => EditableTransponders
            .Select(x => (x.TransponderId, x.Code))
            .OrderBy(x => x.TransponderId, StringComparer.Ordinal)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ToList();

        bool CanTransfer() => CanEdit && !_isReading;

        async Task TransferAsync(bool importing)
        {
            if (!CanTransfer() || TryCommitPendingEdits?.Invoke() == false)
                return;

            // Tuples compare element by element. Any added, removed or changed row since the
            // baseline stops the transfer until the user saves.
            if (!_savedInventory.SequenceEqual(SnapshotInventory()))
            {
                _dialogs.ShowNotification(resourceManager.GetString("TransponderTransferPendingEdits"),
                    resourceManager.GetString("Transponder"), MessageBoxImage.Error, null);
                return;
            }

            // Set before the first await, so while the transfer runs every command and
            // CanCloseDialog refuse.
            _isTransferring = true;
            NotifyTransferState();

            try
            {
                if (importing)
                {
                    if (await _transfers.ImportAsync())
                    {
                        // Detaching matters because in Entity Framework 6 a query returns the
                        // already tracked instances with their old values. Without it, the reload
                        // would not show the imported data.
                        foreach (var oldTransponder in _transponders)
                        {
                            _dbContext.Entry(oldTransponder).State = EntityState.Detached;
                        }
                        _transponders.Clear();
                        _transponders.AddRange(await _dbContext.Set<Transponder>()
                            .OrderBy(x => x.TransponderId)
                            .ToListAsync());
                        // Clear raises a Reset with no NewItems. Each Add then subscribes the new
                        // row through OnTransponderListChanged.
                        EditableTransponders.Clear();
                        foreach (var transponder in _transponders)
                        {
                            EditableTransponders.Add(new EditableTransponder(transponder));
                        }
                        // The imported list becomes the new baseline, so a follow-up transfer is
                        // allowed.
                        _savedInventory = SnapshotInventory();
                    }
                }
                else
                {
                    await _transfers.ExportAsync();
                }
            }
            catch (Exception e)
            {
                // Any failure is shown, editing is disabled for good, and the dialog asks to close
                // with Cancel. _isTransferring is cleared first because CanCloseDialog refuses
                // while it is set.
                _dialogs.ShowNotification(e.GetBaseException().Message,
                    resourceManager.GetString("Transponder"), MessageBoxImage.Error, null);
                _refreshFailed = true;
                _isTransferring = false;
                NotifyTransferState();
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            finally
            {
                // Also runs on success, which re-enables the commands after a normal transfer.
                _isTransferring = false;
                NotifyTransferState();
            }
        }

        void NotifyTransferState()
        {
            // CanEdit is a computed property, so bindings learn of a change only through this
            // explicit notification.
            RaisePropertyChanged(nameof(CanEdit));
            SaveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            ReadTransponderCommand.RaiseCanExecuteChanged();
            ImportCommand.RaiseCanExecuteChanged();
            ExportCommand.RaiseCanExecuteChanged();
        }

        void OnTransponderChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveCommand.RaiseCanExecuteChanged();
        }

        void OnTransponderListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (EditableTransponder item in e.NewItems)
                    item.PropertyChanged += OnTransponderChanged;
            // Raised for removals and resets too, since any change can affect duplicate checks.
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Both are kept so OnDialogClosed can unsubscribe the exact delegate that was attached.
        /// </summary>
        ITransponderClock _readingClock;
        EventHandler<TransponderPassageEventArgs> _passingHandler;

        void ReadTransponder()
        {
            if (_appContext.TimingDevice is not ITransponderClock clock)
                return;

            _readingClock = clock;
            // Captured on the thread that runs the command. Passing events from other threads are
            // marshalled back to it, so the bound collection is only changed there.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _passingHandler = (_, args) =>
            {
                if (dispatcher.CheckAccess())
                    AddReadTransponder(clock, args.TransponderCode);
                else
                    dispatcher.BeginInvoke(() => AddReadTransponder(clock, args.TransponderCode));
            };

            clock.Passing += _passingHandler;
            // Reading stays on for the rest of the dialog. While it is on, reading again and both
            // transfers are disabled.
            _isReading = true;
            NotifyTransferState();
        }

        void AddReadTransponder(ITransponderClock clock, string code)
        {
            // ignore events after the dialog closed
            if (!ReferenceEquals(_readingClock, clock))
                return;

            // A transponder passing repeatedly adds only one row.
            if (EditableTransponders.Any(x => x.Code == code))
                return;

            // The default constructor creates an untracked entity, so Save treats this row as
            // added.
            var newTransponder = new EditableTransponder { Code = code };
            InitializeTransponder(newTransponder);
            EditableTransponders.Add(newTransponder);
        }

        bool CanReadTransponder() => _appContext.TimingDevice is ITransponderClock
                                     && !_isReading && CanEdit;

        bool _isReading;
        string _title;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Pairwise checks over all rows: any row failing the id pattern, or any two rows sharing a
        /// Code or a TransponderId, blocks saving. Two rows whose Code are both null count as
        /// duplicates.
        /// </summary>
        bool CanSave()
        {
            if (!CanEdit)
                return false;

            if (EditableTransponders.Any(x => !x.IsValid))
                return false;

            foreach (var transponder in EditableTransponders)
            {
                var otherTransponders = EditableTransponders.Where(x => x != transponder);

                if (otherTransponders.Any(x => x.Code == transponder.Code))
                    return false;

                if (otherTransponders.Any(x => x.TransponderId == transponder.TransponderId))
                    return false;
            }

            return true;
        }


        readonly List<Transponder> _transponders;

        void Save()
        {
            // The query is deferred and evaluated by the foreach. Rows whose entity is not
            // tracked, meaning new rows, are added to the set.
            var addedTransponders = EditableTransponders
                .Where(x => _dbContext.Entry(x.Transponder).State == EntityState.Detached);

            foreach (var t in addedTransponders)
            {
                _dbContext.Set<Transponder>().Add(t.Transponder);
            }

            // Loaded entities that no row wraps any more are deleted. ToArray materializes the
            // list before RemoveRange runs.
            var deletedTransponders = _transponders.Except(EditableTransponders
                .Select(t => t.Transponder))
                .ToArray();

            _dbContext.Set<Transponder>().RemoveRange(deletedTransponders);

            // A single SaveChanges writes the additions, removals and property edits made through
            // the tracked entities.
            _dbContext.SaveChanges();
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        void Cancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Takes the highest id among the other rows and moves to the next side or number. For
        /// example, "007L" gives "007R", "007R" gives "008L", and no rows give "001L". After
        /// "999R", the value "1000L" fails the setter's pattern and throws.
        /// </summary>
        internal void InitializeTransponder(EditableTransponder newTransponder)
        {
            var addedTransponder = EditableTransponders.Where(x => x != newTransponder)
                .OrderByDescending(x => x.TransponderId)
                .FirstOrDefault();
            if (addedTransponder == null)
                newTransponder.TransponderId = "001L";
            else
            {
                // TransponderId looks like "nnnx"
                var number = Convert.ToInt32(addedTransponder.TransponderId.Substring(0, 3));
                var suffix = addedTransponder.TransponderId.Substring(3);
                if (suffix == "L")
                    newTransponder.TransponderId = $"{number:000}R";
                else
                    newTransponder.TransponderId = $"{number + 1:000}L";
            }
        }

        /// <summary>
        /// Prevents closing while an import or export is running.
        /// </summary>
        public bool CanCloseDialog() => !_isTransferring;

        public void OnDialogClosed()
        {
            // Unsubscribing here together with the null reference makes late clock events
            // harmless. The context is disposed, so this view model must not be reused afterwards.
            if (_readingClock != null)
                _readingClock.Passing -= _passingHandler;
            _readingClock = null;
            _passingHandler = null;
            _dbContext.Dispose();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The opener supplies the window title under the key "title".
            Title = parameters.GetValue<string>("title");
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public event Action<IDialogResult> RequestClose;

        #endregion Methods
    }

    #region BusinessRules

    /// <summary>
    /// Validation rule that compares the row behind a binding with every other row in
    /// CurrentCollection's source. The value is cast to BindingExpression, so the rule works only
    /// where WPF passes the binding expression as the value. CurrentCollection must be set before
    /// validation runs.
    /// </summary>
    public class UniqueTransponderIdValidation : ValidationRule
    {
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));

        #region Properties

        public CollectionViewSource CurrentCollection { get; set; }

        #endregion Properties

        #region Methods

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value is null)
                return new ValidationResult(false, resourceManager.GetString("UniqueTransponderRule_EmptyError"));

            var transponders = (IEnumerable<EditableTransponder>)CurrentCollection!.Source!;
            var reviewedTransponder = (EditableTransponder)((BindingExpression)value).DataItem;

            var otherTransponders = transponders.Where(x => x != reviewedTransponder);

            // Code is tested before id for each other row, and the first conflict found decides
            // the message.
            foreach (var editableTransponder in otherTransponders)
            {
                if (editableTransponder.Code == reviewedTransponder.Code)
                {
                    return new ValidationResult(false, resourceManager.GetString("UniqueTransponderRule_CodeNotUnique"));
                }
                if (editableTransponder.TransponderId == reviewedTransponder.TransponderId)
                {
                    return new ValidationResult(false, resourceManager.GetString("UniqueTransponderRule_TransponderIdUnique"));
                }
            }

            return new ValidationResult(true, null);
        }

        #endregion Methods
    }

    #endregion BusinessRules

    /// <summary>
    /// Editable row over a Transponder entity. Setters write directly to the entity, so edits reach
    /// the tracked object at once. IEditableObject lets the grid undo an edit by restoring the
    /// snapshot taken in BeginEdit.
    /// </summary>
    public class EditableTransponder : BindableBase, IEditableObject
    {
        #region Fields

        /// <summary>
        /// Public so Save and the deletion check can reach the wrapped entity.
        /// </summary>
        public readonly Transponder Transponder;
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));
        private readonly Dictionary<string, object> _oldValues = new Dictionary<string, object>();

        #endregion Fields

        #region Constructors

        public EditableTransponder()
        {
            Transponder = new Transponder();
        }

        public EditableTransponder(Transponder transponder)
        {
            Transponder = transponder;
        }

        #endregion Constructors

        #region Properties

        public string Code
        {
            get => Transponder.Code;
            set
            {
                // An unchanged value skips the write and the notification.
                if (Transponder.Code == value)
                    return;
                Transponder.Code = value;
                RaisePropertyChanged(nameof(Code));
            }
        }

        public string TransponderId
        {
            get => Transponder.TransponderId;
            set
            {
                if (Transponder.TransponderId == value)
                    return;

                // Three digits followed by L or R. "012R" passes, while "12R" or "012X" throw. A
                // null value makes Regex.IsMatch throw ArgumentNullException.
                if (!Regex.IsMatch(value, "^(\\d{3})([LR])$"))
                    throw new ArgumentException(resourceManager.GetString("TransponderId_FormatError"));

                Transponder.TransponderId = value;
                RaisePropertyChanged(nameof(TransponderId));
            }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// False for new rows whose id has not been set yet.
        /// </summary>
        public bool IsValid => TransponderId != null && Regex.IsMatch(TransponderId, "^(\\d{3})([LR])$");
        #endregion Methods

        #region IEditableObject Implementation

        /// <summary>
        /// Snapshot for CancelEdit, taken once per edit. CancelEdit without a prior BeginEdit, or
        /// after EndEdit or CancelEdit, throws because the dictionary is empty.
        /// </summary>
        public void BeginEdit()
        {
            // A repeated BeginEdit keeps the first snapshot, so CancelEdit returns to the values
            // from before the whole edit.
            if (_oldValues.Count > 0) return;
            _oldValues[nameof(Code)] = Code;
            _oldValues[nameof(TransponderId)] = TransponderId;
        }

        public void EndEdit()
        {
            _oldValues.Clear();
        }

        public void CancelEdit()
        {
            // Restoring goes through the setters, so notifications fire and the id is checked
            // against the pattern again.
            Code = (string)_oldValues[nameof(Code)];
            TransponderId = (string)_oldValues[nameof(TransponderId)];
            _oldValues.Clear();
        }

        #endregion IEditableObject Implementation
    }
}
