/*
 * Runs sync operations from a two-tab Windows Forms window and edits the settings they use. On
 * load the form fills both operation lists, loads the settings and detects the store mode on a
 * worker thread. The detected store context decides which operations are shown and whether Run is
 * enabled; with no context, both lists stay empty. A run goes through the runner on a worker
 * thread, and log entries the hub raises from any thread are marshalled onto the UI thread. Those
 * entries feed the output box and the final Success or Failed state.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace SyncClient
{
    /// <summary>
    /// There are two ways to build the form. The parameterless constructor builds its own runner,
    /// settings service and log hub, and the other constructor takes them from the caller; both end
    /// in InitializeRuntime.
    /// </summary>
    public class SyncClientForm : Form
    {
        /// <summary>
        /// These three services are null only in designer mode, which is why every handler checks
        /// them before use.
        /// </summary>
        private ISyncOperationRunner? _operationRunner;
        private ISyncSettingsService? _settingsService;
        private UiLogEventHub? _logEventHub;
        /// <summary>
        /// This holds the operation whose description is shown and which Run executes.
        /// SelectOperation writes it, and ApplyOperationFilter tries to keep it across refilters.
        /// </summary>
        private SyncOperationDescriptor? _selectedOperation;
        /// <summary>
        /// This is null until detection succeeds, and again after detection fails. While it is
        /// null, no operation is listed, and Run and search stay disabled.
        /// </summary>
        private SyncStoreContext? _storeContext;
        /// <summary>
        /// This stays false when the form is created by the designer, so the Load handler does
        /// nothing there.
        /// </summary>
        private bool _runtimeInitialized;
        /// <summary>
        /// Only SetControlsForRunning sets this. It blocks a second run and blocks closing the
        /// window.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// This is reset at the start of each run. It is set by any Error-or-higher log entry or by
        /// an exception, and it turns the final state into Failed even when RunAsync returns
        /// normally.
        /// </summary>
        private bool _hasErrorDuringRun;
        /// <summary>
        /// This is a re-entrancy guard. While it is true, the list SelectedIndexChanged handlers
        /// ignore the selection changes caused by the code's own rebinding and clearing.
        /// </summary>
        private bool _isChangingOperationSelection;
        /// <summary>
        /// These hold the full, unfiltered operation lists from the runner. The visible lists are
        /// rebuilt from them on every filter pass.
        /// </summary>
        private List<SyncOperationDescriptor> _complexOperations = new();
        private List<SyncOperationDescriptor> _explicitOperations = new();

        private IContainer? components;
        private TabControl tabControlMain;
        private TabPage tabPageOperations;
        private TableLayoutPanel tableLayoutSync;
        private TableLayoutPanel tableLayoutOperationArea;
        private GroupBox groupBoxComplexOperations;
        private TableLayoutPanel tableLayoutComplexOperations;
        private ListBox listBoxComplexOperations;
        private Label labelComplexOperationDescription;
        private GroupBox groupBoxExplicitOperations;
        private TableLayoutPanel tableLayoutExplicitOperations;
        private TableLayoutPanel tableLayoutOperationSearch;
        private Label labelOperationSearch;
        private TextBox textBoxOperationSearch;
        private ListBox listBoxExplicitOperations;
        private Label labelExplicitOperationDescription;
        private FlowLayoutPanel flowLayoutOperationButtons;
        private Button buttonRun;
        private Button buttonCancel;
        private Button buttonClearLog;
        private Panel panelStatus;
        private Label labelStatusValue;
        private Label labelStatus;
        private Label labelStoreModeValue;
        private Label labelStoreMode;
        private GroupBox groupBoxLog;
        private TextBox textBoxLog;
        private TabPage tabPageSettings;
        private TableLayoutPanel tableLayoutSettings;
        private Label labelConfigPath;
        private TextBox textBoxConfigPath;
        private Label labelLocalDatabase;
        private TextBox textBoxLocalDatabase;
        private Label labelEndpoint;
        private TextBox textBoxEndpoint;
        private Label labelUsername;
        private TextBox textBoxUsername;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private CheckBox checkBoxShowPassword;
        private FlowLayoutPanel flowLayoutSettingsButtons;
        private Button buttonSaveSettings;
        private Button buttonReloadSettings;
        private Label labelSettingsStatus;
        private ErrorProvider errorProvider;

        public SyncClientForm()
        {
            InitializeComponent();

            // In the designer the form is only laid out, so no configuration is resolved and no
            // runner is created.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            // The path is resolved from an empty argument list because this constructor has no
            // command-line arguments to pass.
            var configurationPath = SyncClientBootstrapper.ResolveConfigurationPath(Array.Empty<string>());
            var logEventHub = new UiLogEventHub();
            InitializeRuntime(
                new SyncOperationRunner(configurationPath, logEventHub),
                new SyncSettingsService(configurationPath),
                logEventHub);
        }

        public SyncClientForm(
            ISyncOperationRunner operationRunner,
            ISyncSettingsService settingsService,
            UiLogEventHub logEventHub)
        {
            InitializeComponent();
            InitializeRuntime(operationRunner, settingsService, logEventHub);
        }

        /// <summary>
        /// The three services are stored and the form subscribes to log entries. Marking the
        /// runtime as initialized lets the Load handler run.
        /// </summary>
        private void InitializeRuntime(
            ISyncOperationRunner operationRunner,
            ISyncSettingsService settingsService,
            UiLogEventHub logEventHub)
        {
            _operationRunner = operationRunner;
            _settingsService = settingsService;
            _logEventHub = logEventHub;
            // OnFormClosed removes this subscription, so the hub stops calling into a closed form.
            _logEventHub.LogReceived += LogEventHub_LogReceived;
            _runtimeInitialized = true;
        }

        /// <summary>
        /// Closing is refused while a run is in progress. Allowing it would dispose controls that
        /// the run's completion code and log marshalling still update.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_isRunning)
            {
                MessageBox.Show(
                    this,
                    "A sync operation is running. Wait for it to finish before closing this window.",
                    "Sync Client",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_logEventHub != null)
            {
                _logEventHub.LogReceived -= LogEventHub_LogReceived;
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Run and search are disabled until detection finishes. LoadOperations runs before a store
        /// context exists, so its filter pass shows empty lists. LoadStoreContextAsync then
        /// refilters once the mode is known and re-enables the controls through
        /// SetControlsForRunning.
        /// </summary>
        private async void SyncClientForm_Load(object? sender, EventArgs e)
        {
            if (!_runtimeInitialized)
            {
                return;
            }

            buttonRun.Enabled = false;
            textBoxOperationSearch.Enabled = false;
            SetStoreModeState("Detecting...", Color.DimGray);

            LoadOperations();
            LoadSettings();
            SetRunState("Idle", Color.DimGray);
            buttonCancel.Enabled = false;
            await LoadStoreContextAsync();
        }

        /// <summary>
        /// The guard is held while the lists are copied, and it is released before
        /// ApplyOperationFilter, which sets the guard itself. Passing true selects the first
        /// visible operation rather than keeping a previous one.
        /// </summary>
        private void LoadOperations()
        {
            if (_operationRunner == null)
            {
                return;
            }

            _isChangingOperationSelection = true;
            try
            {
                _complexOperations = _operationRunner.ComplexOperations.ToList();
                _explicitOperations = _operationRunner.ExplicitOperations.ToList();
            }
            finally
            {
                _isChangingOperationSelection = false;
            }

            ApplyOperationFilter(selectFirstOperation: true);
        }

        /// <summary>
        /// GetStoreContextAsync is started through Task.Run so its work stays off the UI thread.
        /// After the await, the code continues on the UI thread and updates labels directly. On any
        /// exception the context is cleared, which hides every operation. Both paths refilter with
        /// first-item selection and then recompute which controls are enabled.
        /// </summary>
        private async Task LoadStoreContextAsync()
        {
            if (_operationRunner == null)
            {
                return;
            }

            SetStoreModeState("Detecting...", Color.DimGray);

            try
            {
                _storeContext = await Task.Run(() => _operationRunner.GetStoreContextAsync());
                SetStoreModeState(
                    FormatStoreMode(_storeContext),
                    _storeContext.IsStoreMultimarca ? Color.DarkOrange : Color.DimGray);
                AppendLogLine(FormatUiLine(
                    LogLevel.Information,
                    $"Store mode detected: {FormatStoreMode(_storeContext)}. Operations are filtered for {_storeContext.StoreModeName} stores."));
            }
            catch (Exception ex)
            {
                _storeContext = null;
                SetStoreModeState("Unavailable", Color.Firebrick);
                AppendLogLine(FormatUiLine(
                    LogLevel.Error,
                    "Failed to detect store mode. Sync operations are hidden until StoreId and IsStoreMultimarca can be read: "
                    + ex));
            }

            ApplyOperationFilter(selectFirstOperation: true);
            // The current _isRunning is passed so that only the store-dependent controls change.
            // This matters when detection finishes during a run started from another path.
            SetControlsForRunning(_isRunning);
        }

        /// <summary>
        /// The text boxes are filled from the loaded settings, and any field-error icons left by an
        /// earlier save attempt are cleared. A load failure shows the short message in the status
        /// label and writes the full exception to the log.
        /// </summary>
        private void LoadSettings()
        {
            if (_settingsService == null)
            {
                return;
            }

            try
            {
                var settings = _settingsService.Load();
                textBoxConfigPath.Text = _settingsService.SettingsPath;
                textBoxLocalDatabase.Text = settings.LocalDatabaseConnectionString;
                textBoxEndpoint.Text = settings.SyncWebApiEndpoint;
                textBoxUsername.Text = settings.WebApiUsername;
                textBoxPassword.Text = settings.WebApiPassword;
                errorProvider.Clear();
                SetSettingsStatus("Settings loaded.", Color.DimGray);
            }
            catch (Exception ex)
            {
                SetSettingsStatus("Failed to load settings: " + ex.Message, Color.Firebrick);
                AppendLogLine(FormatUiLine(LogLevel.Error, "Failed to load settings: " + ex));
            }
        }

        /// <summary>
        /// The checks run in order: no runner or a run already active, no store context, no
        /// selection, and an operation not available for the current mode. Each refusal only writes
        /// a log line. The descriptor is copied into a local so the worker lambda runs the
        /// operation chosen at click time.
        /// </summary>
        private async void buttonRun_Click(object? sender, EventArgs e)
        {
            if (_operationRunner == null || _isRunning)
            {
                return;
            }

            if (_storeContext == null)
            {
                AppendLogLine(FormatUiLine(LogLevel.Warning, "Store mode has not been detected. Operation blocked."));
                return;
            }

            var descriptor = _selectedOperation;
            if (descriptor == null)
            {
                AppendLogLine(FormatUiLine(LogLevel.Warning, "Select a sync operation first."));
                return;
            }

            if (!descriptor.IsAvailableForStoreMode(_storeContext.IsStoreMultimarca))
            {
                AppendLogLine(FormatUiLine(
                    LogLevel.Error,
                    $"Operation {descriptor.Name} is available for {descriptor.StoreModeDescription}, but current store is {_storeContext.StoreModeName}."));
                return;
            }

            // The error flag is reset before the run, so Error entries from earlier activity do
            // not mark this run as failed.
            _hasErrorDuringRun = false;
            SetControlsForRunning(true);
            SetRunState("Running", Color.DarkOrange);

            try
            {
                AppendLogLine(FormatUiLine(
                    LogLevel.Information,
                    $"Run requested for {descriptor.Category} operation {descriptor.Name}."));
                // While this awaits, Error-level entries from the hub can set _hasErrorDuringRun
                // through LogEventHub_LogReceived. The next line reads that flag.
                await Task.Run(() => _operationRunner.RunAsync(descriptor));
                SetRunState(_hasErrorDuringRun ? "Failed" : "Success", _hasErrorDuringRun ? Color.Firebrick : Color.ForestGreen);
            }
            catch (Exception ex)
            {
                _hasErrorDuringRun = true;
                AppendLogLine(FormatUiLine(LogLevel.Error, "Operation failed: " + ex));
                SetRunState("Failed", Color.Firebrick);
            }
            finally
            {
                // The finally block re-enables the controls whether the run succeeded, logged
                // errors or threw.
                SetControlsForRunning(false);
            }
        }

        private void buttonClearLog_Click(object? sender, EventArgs e)
        {
            textBoxLog.Clear();
        }

        /// <summary>
        /// This button only writes a warning to the log. SetControlsForRunning keeps it disabled at
        /// all times.
        /// </summary>
        private void buttonCancel_Click(object? sender, EventArgs e)
        {
            AppendLogLine(FormatUiLine(LogLevel.Warning, "Cancellation is not supported by the current sync implementation."));
        }

        /// <summary>
        /// Settings are reloaded from the service, and store mode is detected again.
        /// </summary>
        private async void buttonReloadSettings_Click(object? sender, EventArgs e)
        {
            LoadSettings();
            await LoadStoreContextAsync();
        }

        /// <summary>
        /// The service's Validate produces the messages shown in the status label. MarkFieldErrors
        /// runs separately, before the count check, so each bad field gets its icon even when
        /// saving is refused. After a successful save, store mode is detected again, which
        /// refreshes the lists and whether Run is enabled.
        /// </summary>
        private async void buttonSaveSettings_Click(object? sender, EventArgs e)
        {
            if (_settingsService == null)
            {
                return;
            }

            var settings = ReadSettingsFromUi();
            var errors = _settingsService.Validate(settings);
            MarkFieldErrors(settings);

            if (errors.Count > 0)
            {
                SetSettingsStatus(string.Join(" ", errors), Color.Firebrick);
                return;
            }

            try
            {
                _settingsService.Save(settings);
                SetSettingsStatus("Settings saved.", Color.ForestGreen);
                AppendLogLine(FormatUiLine(LogLevel.Information, "Settings saved to " + _settingsService.SettingsPath));
                await LoadStoreContextAsync();
            }
            catch (Exception ex)
            {
                SetSettingsStatus("Failed to save settings: " + ex.Message, Color.Firebrick);
                AppendLogLine(FormatUiLine(LogLevel.Error, "Failed to save settings: " + ex));
            }
        }

        private void checkBoxShowPassword_CheckedChanged(object? sender, EventArgs e)
        {
            // The password is masked when the box is unchecked, matching the designer default of
            // UseSystemPasswordChar = true.
            textBoxPassword.UseSystemPasswordChar = !checkBoxShowPassword.Checked;
        }

        /// <summary>
        /// Passing false keeps the current operation selected when it still matches the new search
        /// text.
        /// </summary>
        private void textBoxOperationSearch_TextChanged(object? sender, EventArgs e)
        {
            ApplyOperationFilter(selectFirstOperation: false);
        }

        /// <summary>
        /// Selecting in one list clears the other, under the guard, so the ClearSelected call does
        /// not re-enter this pair of handlers. As a result, exactly one list shows the current
        /// operation.
        /// </summary>
        private void listBoxComplexOperations_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isChangingOperationSelection)
            {
                return;
            }

            if (listBoxComplexOperations.SelectedItem is SyncOperationDescriptor descriptor)
            {
                _isChangingOperationSelection = true;
                try
                {
                    listBoxExplicitOperations.ClearSelected();
                }
                finally
                {
                    _isChangingOperationSelection = false;
                }

                SelectOperation(descriptor);
            }
        }

        private void listBoxExplicitOperations_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isChangingOperationSelection)
            {
                return;
            }

            if (listBoxExplicitOperations.SelectedItem is SyncOperationDescriptor descriptor)
            {
                _isChangingOperationSelection = true;
                try
                {
                    listBoxComplexOperations.ClearSelected();
                }
                finally
                {
                    _isChangingOperationSelection = false;
                }

                SelectOperation(descriptor);
            }
        }

        /// <summary>
        /// A null descriptor blanks both descriptions. Otherwise, only the label under the
        /// descriptor's own category list shows its description.
        /// </summary>
        private void SelectOperation(SyncOperationDescriptor? descriptor)
        {
            _selectedOperation = descriptor;
            if (descriptor == null)
            {
                labelComplexOperationDescription.Text = string.Empty;
                labelExplicitOperationDescription.Text = string.Empty;
                return;
            }

            if (descriptor.Category == SyncOperationCategory.Complex)
            {
                labelComplexOperationDescription.Text = descriptor.Description;
                labelExplicitOperationDescription.Text = string.Empty;
                return;
            }

            labelComplexOperationDescription.Text = string.Empty;
            labelExplicitOperationDescription.Text = descriptor.Description;
        }

        /// <summary>
        /// Both lists are filtered first by store mode and then by the trimmed search text. They
        /// are rebound and cleared under the guard. The operation to select is the previous
        /// selection if it is still visible (when selectFirstOperation is false). Otherwise it is
        /// the first complex operation, then the first explicit one. For example, if search text
        /// hides the previous operation, the first remaining complex operation is picked, and if no
        /// complex operation remains, the first explicit one is picked.
        /// </summary>
        private void ApplyOperationFilter(bool selectFirstOperation)
        {
            var searchText = textBoxOperationSearch.Text.Trim();
            var availableComplexOperations = FilterOperationsForCurrentStore(_complexOperations);
            var availableExplicitOperations = FilterOperationsForCurrentStore(_explicitOperations);
            var filteredComplexOperations = FilterOperations(availableComplexOperations, searchText).ToList();
            var filteredExplicitOperations = FilterOperations(availableExplicitOperations, searchText).ToList();
            var previousOperation = _selectedOperation;

            _isChangingOperationSelection = true;
            try
            {
                BindOperationList(listBoxComplexOperations, filteredComplexOperations);
                BindOperationList(listBoxExplicitOperations, filteredExplicitOperations);

                // Both lists are cleared after binding, so no automatic selection survives until
                // the chosen operation is set.
                listBoxComplexOperations.ClearSelected();
                listBoxExplicitOperations.ClearSelected();

                var operationToSelect = selectFirstOperation
                    ? null
                    : FindVisibleOperation(previousOperation, filteredComplexOperations, filteredExplicitOperations);

                operationToSelect ??= filteredComplexOperations.FirstOrDefault()
                    ?? filteredExplicitOperations.FirstOrDefault();

                if (operationToSelect != null)
                {
                    SelectVisibleOperation(operationToSelect);
                }
            }
            finally
            {
                _isChangingOperationSelection = false;
            }

            // The selection is read back from the lists themselves, so _selectedOperation always
            // matches what is visibly selected. It is null when both lists are empty.
            SelectOperation(listBoxComplexOperations.SelectedItem as SyncOperationDescriptor
                ?? listBoxExplicitOperations.SelectedItem as SyncOperationDescriptor);
        }

        /// <summary>
        /// Without a store context nothing is returned. Otherwise the filter asks each descriptor
        /// whether it is available for the current mode.
        /// </summary>
        private IEnumerable<SyncOperationDescriptor> FilterOperationsForCurrentStore(
            IEnumerable<SyncOperationDescriptor> operations)
        {
            if (_storeContext == null)
            {
                return Enumerable.Empty<SyncOperationDescriptor>();
            }

            return operations.Where(operation =>
                operation.IsAvailableForStoreMode(_storeContext.IsStoreMultimarca));
        }

        /// <summary>
        /// Whitespace-only text returns the list unchanged. The caller has already trimmed the
        /// text, so " " shows everything.
        /// </summary>
        private static IEnumerable<SyncOperationDescriptor> FilterOperations(
            IEnumerable<SyncOperationDescriptor> operations,
            string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return operations;
            }

            return operations.Where(operation => OperationMatches(operation, searchText));
        }

        /// <summary>
        /// The search is a case-insensitive substring match on the name, display name or
        /// description. For example, "cust" matches a display name of "Customers".
        /// </summary>
        private static bool OperationMatches(SyncOperationDescriptor operation, string searchText)
        {
            return operation.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || operation.DisplayName.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || operation.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching uses SameOperation rather than reference equality, so an equal descriptor from
        /// a reloaded list is still found.
        /// </summary>
        private static SyncOperationDescriptor? FindVisibleOperation(
            SyncOperationDescriptor? operation,
            IEnumerable<SyncOperationDescriptor> filteredComplexOperations,
            IEnumerable<SyncOperationDescriptor> filteredExplicitOperations)
        {
            if (operation == null)
            {
                return null;
            }

            return filteredComplexOperations.Concat(filteredExplicitOperations)
                .FirstOrDefault(visibleOperation => SameOperation(visibleOperation, operation));
        }

        /// <summary>
        /// DataSource is set to null before DisplayMember and ValueMember change, so the new list
        /// binds with those members already set.
        /// </summary>
        private static void BindOperationList(
            ListBox listBox,
            IReadOnlyList<SyncOperationDescriptor> operations)
        {
            listBox.DataSource = null;
            listBox.DisplayMember = nameof(SyncOperationDescriptor.DisplayName);
            listBox.ValueMember = nameof(SyncOperationDescriptor.Name);
            listBox.DataSource = operations;
        }

        /// <summary>
        /// This searches only the list for the operation's category and selects the first match by
        /// index. If there is no match, nothing is selected.
        /// </summary>
        private void SelectVisibleOperation(SyncOperationDescriptor operation)
        {
            ListBox listBox = operation.Category == SyncOperationCategory.Complex
                ? listBoxComplexOperations
                : listBoxExplicitOperations;

            for (var index = 0; index < listBox.Items.Count; index++)
            {
                if (listBox.Items[index] is SyncOperationDescriptor candidate && SameOperation(candidate, operation))
                {
                    listBox.SelectedIndex = index;
                    return;
                }
            }
        }

        /// <summary>
        /// Identity is category plus a case-sensitive name. A complex and an explicit operation
        /// with the same name are therefore different operations.
        /// </summary>
        private static bool SameOperation(SyncOperationDescriptor left, SyncOperationDescriptor right)
        {
            return left.Category == right.Category
                && string.Equals(left.Name, right.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// The text is copied exactly as typed, so trimming is left to validation.
        /// </summary>
        private SyncSettings ReadSettingsFromUi()
        {
            return new SyncSettings
            {
                LocalDatabaseConnectionString = textBoxLocalDatabase.Text,
                SyncWebApiEndpoint = textBoxEndpoint.Text,
                WebApiUsername = textBoxUsername.Text,
                WebApiPassword = textBoxPassword.Text
            };
        }

        /// <summary>
        /// Old marks are cleared first so fixed fields lose their icons. The endpoint is checked
        /// for being empty before being checked as an absolute URI. For example, "api/sync" is not
        /// empty but fails the URI check after trimming.
        /// </summary>
        private void MarkFieldErrors(SyncSettings settings)
        {
            errorProvider.Clear();

            if (string.IsNullOrWhiteSpace(settings.LocalDatabaseConnectionString))
            {
                errorProvider.SetError(textBoxLocalDatabase, "Required");
            }

            if (string.IsNullOrWhiteSpace(settings.SyncWebApiEndpoint))
            {
                errorProvider.SetError(textBoxEndpoint, "Required");
            }
            else if (!Uri.TryCreate(settings.SyncWebApiEndpoint.Trim(), UriKind.Absolute, out _))
            {
                errorProvider.SetError(textBoxEndpoint, "Use a valid absolute URL.");
            }

            if (string.IsNullOrWhiteSpace(settings.WebApiUsername))
            {
                errorProvider.SetError(textBoxUsername, "Required");
            }

            if (string.IsNullOrWhiteSpace(settings.WebApiPassword))
            {
                errorProvider.SetError(textBoxPassword, "Required");
            }
        }

        /// <summary>
        /// This is the single place that sets _isRunning. Run and search also require a detected
        /// store context, while the lists and settings buttons depend only on the running state.
        /// </summary>
        private void SetControlsForRunning(bool running)
        {
            _isRunning = running;
            buttonRun.Enabled = !running && _storeContext != null;
            textBoxOperationSearch.Enabled = !running && _storeContext != null;
            listBoxComplexOperations.Enabled = !running;
            listBoxExplicitOperations.Enabled = !running;
            buttonSaveSettings.Enabled = !running;
            buttonReloadSettings.Enabled = !running;
            buttonCancel.Enabled = false;
        }

        private void SetRunState(string status, Color color)
        {
            labelStatusValue.Text = status;
            labelStatusValue.ForeColor = color;
        }

        private void SetSettingsStatus(string message, Color color)
        {
            labelSettingsStatus.Text = message;
            labelSettingsStatus.ForeColor = color;
        }

        private void SetStoreModeState(string message, Color color)
        {
            labelStoreModeValue.Text = message;
            labelStoreModeValue.ForeColor = color;
        }

        /// <summary>
        /// For example, StoreId 12 gives "Store 12 - " followed by StoreModeName, and a null
        /// StoreId gives "Store not configured - " followed by StoreModeName.
        /// </summary>
        private static string FormatStoreMode(SyncStoreContext storeContext)
        {
            var storeText = storeContext.StoreId.HasValue
                ? "Store " + storeContext.StoreId.Value
                : "Store not configured";
            return storeText + " - " + storeContext.StoreModeName;
        }

        /// <summary>
        /// The hub may raise this from the worker thread running the operation. In that case the
        /// call is re-posted to the UI thread through BeginInvoke and handled there, so the error
        /// flag and the text box are only touched on the UI thread.
        /// </summary>
        private void LogEventHub_LogReceived(object? sender, UiLogEntry e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => LogEventHub_LogReceived(sender, e)));
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            // Any entry at Error level or above marks the current run as failed, even if RunAsync
            // later returns without throwing.
            if (e.LogLevel >= LogLevel.Error)
            {
                _hasErrorDuringRun = true;
            }

            AppendLogLine(FormatUiLine(e.LogLevel, e.Message));
        }

        /// <summary>
        /// This marshals to the UI thread in the same way as the log handler. A newline is added
        /// only between entries, so the box never ends with a blank line. The caret is then moved
        /// to the end and scrolled into view.
        /// </summary>
        private void AppendLogLine(string line)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => AppendLogLine(line)));
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            if (textBoxLog.TextLength > 0)
            {
                textBoxLog.AppendText(Environment.NewLine);
            }

            textBoxLog.AppendText(line);
            textBoxLog.SelectionStart = textBoxLog.TextLength;
            textBoxLog.ScrollToCaret();
        }

        /// <summary>
        /// This uses local time and the enum name of the level, giving lines such as "yyyy-MM-dd
        /// HH:mm:ss [Warning] message".
        /// </summary>
        private static string FormatUiLine(LogLevel logLevel, string message)
        {
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {message}";
        }

        /// <summary>
        /// The components container owns the ErrorProvider, so disposing it here releases that
        /// provider.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// This builds both tabs. On the operations tab, the complex list sits above the searchable
        /// explicit list, with the Run, Cancel and Clear Log buttons stacked to the right, followed
        /// by the status strip and the read-only output box. On the settings tab, each setting is a
        /// labelled field, followed by the Save and Reload buttons. The Load handler is wired at
        /// the end, so SyncClientForm_Load starts the runtime setup.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            tabControlMain = new TabControl();
            tabPageOperations = new TabPage();
            tableLayoutSync = new TableLayoutPanel();
            tableLayoutOperationArea = new TableLayoutPanel();
            groupBoxComplexOperations = new GroupBox();
            tableLayoutComplexOperations = new TableLayoutPanel();
            listBoxComplexOperations = new ListBox();
            labelComplexOperationDescription = new Label();
            groupBoxExplicitOperations = new GroupBox();
            tableLayoutExplicitOperations = new TableLayoutPanel();
            tableLayoutOperationSearch = new TableLayoutPanel();
            labelOperationSearch = new Label();
            textBoxOperationSearch = new TextBox();
            listBoxExplicitOperations = new ListBox();
            labelExplicitOperationDescription = new Label();
            flowLayoutOperationButtons = new FlowLayoutPanel();
            buttonRun = new Button();
            buttonCancel = new Button();
            buttonClearLog = new Button();
            panelStatus = new Panel();
            labelStatusValue = new Label();
            labelStatus = new Label();
            labelStoreModeValue = new Label();
            labelStoreMode = new Label();
            groupBoxLog = new GroupBox();
            textBoxLog = new TextBox();
            tabPageSettings = new TabPage();
            tableLayoutSettings = new TableLayoutPanel();
            labelConfigPath = new Label();
            textBoxConfigPath = new TextBox();
            labelLocalDatabase = new Label();
            textBoxLocalDatabase = new TextBox();
            labelEndpoint = new Label();
            textBoxEndpoint = new TextBox();
            labelUsername = new Label();
            textBoxUsername = new TextBox();
            labelPassword = new Label();
            textBoxPassword = new TextBox();
            checkBoxShowPassword = new CheckBox();
            flowLayoutSettingsButtons = new FlowLayoutPanel();
            buttonSaveSettings = new Button();
            buttonReloadSettings = new Button();
            labelSettingsStatus = new Label();
            errorProvider = new ErrorProvider(components);
            tabControlMain.SuspendLayout();
            tabPageOperations.SuspendLayout();
            tableLayoutSync.SuspendLayout();
            tableLayoutOperationArea.SuspendLayout();
            groupBoxComplexOperations.SuspendLayout();
            tableLayoutComplexOperations.SuspendLayout();
            groupBoxExplicitOperations.SuspendLayout();
            tableLayoutExplicitOperations.SuspendLayout();
            tableLayoutOperationSearch.SuspendLayout();
            flowLayoutOperationButtons.SuspendLayout();
            panelStatus.SuspendLayout();
            groupBoxLog.SuspendLayout();
            tabPageSettings.SuspendLayout();
            tableLayoutSettings.SuspendLayout();
            flowLayoutSettingsButtons.SuspendLayout();
            ((ISupportInitialize)errorProvider).BeginInit();
            SuspendLayout();
            // 
            // tabControlMain
            // 
            tabControlMain.Controls.Add(tabPageOperations);
            tabControlMain.Controls.Add(tabPageSettings);
            tabControlMain.Dock = DockStyle.Fill;
            tabControlMain.Location = new Point(0, 0);
            tabControlMain.Name = "tabControlMain";
            tabControlMain.SelectedIndex = 0;
            tabControlMain.Size = new Size(1008, 681);
            tabControlMain.TabIndex = 0;
            // 
            // tabPageOperations
            // 
            tabPageOperations.Controls.Add(tableLayoutSync);
            tabPageOperations.Location = new Point(4, 24);
            tabPageOperations.Name = "tabPageOperations";
            tabPageOperations.Padding = new Padding(8);
            tabPageOperations.Size = new Size(1000, 653);
            tabPageOperations.TabIndex = 0;
            tabPageOperations.Text = "Sync Operations";
            tabPageOperations.UseVisualStyleBackColor = true;
            // 
            // tableLayoutSync
            // 
            tableLayoutSync.ColumnCount = 1;
            tableLayoutSync.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutSync.Controls.Add(tableLayoutOperationArea, 0, 0);
            tableLayoutSync.Controls.Add(panelStatus, 0, 1);
            tableLayoutSync.Controls.Add(groupBoxLog, 0, 2);
            tableLayoutSync.Dock = DockStyle.Fill;
            tableLayoutSync.Location = new Point(8, 8);
            tableLayoutSync.Name = "tableLayoutSync";
            tableLayoutSync.RowCount = 3;
            tableLayoutSync.RowStyles.Add(new RowStyle(SizeType.Absolute, 310F));
            tableLayoutSync.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tableLayoutSync.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutSync.Size = new Size(984, 637);
            tableLayoutSync.TabIndex = 0;
            // 
            // tableLayoutOperationArea
            // 
            tableLayoutOperationArea.ColumnCount = 2;
            tableLayoutOperationArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutOperationArea.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            tableLayoutOperationArea.Controls.Add(groupBoxComplexOperations, 0, 0);
            tableLayoutOperationArea.Controls.Add(groupBoxExplicitOperations, 0, 1);
            tableLayoutOperationArea.Controls.Add(flowLayoutOperationButtons, 1, 0);
            tableLayoutOperationArea.Dock = DockStyle.Fill;
            tableLayoutOperationArea.Location = new Point(3, 3);
            tableLayoutOperationArea.Name = "tableLayoutOperationArea";
            tableLayoutOperationArea.RowCount = 2;
            tableLayoutOperationArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 130F));
            tableLayoutOperationArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutOperationArea.Size = new Size(978, 304);
            tableLayoutOperationArea.TabIndex = 0;
            tableLayoutOperationArea.SetRowSpan(flowLayoutOperationButtons, 2);
            // 
            // groupBoxComplexOperations
            // 
            groupBoxComplexOperations.Controls.Add(tableLayoutComplexOperations);
            groupBoxComplexOperations.Dock = DockStyle.Fill;
            groupBoxComplexOperations.Location = new Point(3, 3);
            groupBoxComplexOperations.Name = "groupBoxComplexOperations";
            groupBoxComplexOperations.Padding = new Padding(8);
            groupBoxComplexOperations.Size = new Size(827, 124);
            groupBoxComplexOperations.TabIndex = 0;
            groupBoxComplexOperations.TabStop = false;
            groupBoxComplexOperations.Text = "Complex Sync Operations";
            // 
            // tableLayoutComplexOperations
            // 
            tableLayoutComplexOperations.ColumnCount = 1;
            tableLayoutComplexOperations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutComplexOperations.Controls.Add(listBoxComplexOperations, 0, 0);
            tableLayoutComplexOperations.Controls.Add(labelComplexOperationDescription, 0, 1);
            tableLayoutComplexOperations.Dock = DockStyle.Fill;
            tableLayoutComplexOperations.Location = new Point(8, 24);
            tableLayoutComplexOperations.Name = "tableLayoutComplexOperations";
            tableLayoutComplexOperations.RowCount = 2;
            tableLayoutComplexOperations.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutComplexOperations.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tableLayoutComplexOperations.Size = new Size(811, 92);
            tableLayoutComplexOperations.TabIndex = 0;
            // 
            // listBoxComplexOperations
            // 
            listBoxComplexOperations.Dock = DockStyle.Fill;
            listBoxComplexOperations.FormattingEnabled = true;
            listBoxComplexOperations.ItemHeight = 15;
            listBoxComplexOperations.Location = new Point(3, 3);
            listBoxComplexOperations.Name = "listBoxComplexOperations";
            listBoxComplexOperations.Size = new Size(805, 58);
            listBoxComplexOperations.TabIndex = 0;
            listBoxComplexOperations.SelectedIndexChanged += listBoxComplexOperations_SelectedIndexChanged;
            // 
            // labelComplexOperationDescription
            // 
            labelComplexOperationDescription.AutoEllipsis = true;
            labelComplexOperationDescription.Dock = DockStyle.Fill;
            labelComplexOperationDescription.ForeColor = SystemColors.ControlDarkDark;
            labelComplexOperationDescription.Location = new Point(3, 64);
            labelComplexOperationDescription.Name = "labelComplexOperationDescription";
            labelComplexOperationDescription.Size = new Size(805, 28);
            labelComplexOperationDescription.TabIndex = 1;
            labelComplexOperationDescription.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // groupBoxExplicitOperations
            // 
            groupBoxExplicitOperations.Controls.Add(tableLayoutExplicitOperations);
            groupBoxExplicitOperations.Dock = DockStyle.Fill;
            groupBoxExplicitOperations.Location = new Point(3, 133);
            groupBoxExplicitOperations.Name = "groupBoxExplicitOperations";
            groupBoxExplicitOperations.Padding = new Padding(8);
            groupBoxExplicitOperations.Size = new Size(827, 168);
            groupBoxExplicitOperations.TabIndex = 1;
            groupBoxExplicitOperations.TabStop = false;
            groupBoxExplicitOperations.Text = "Explicit Sync Operations";
            // 
            // tableLayoutExplicitOperations
            // 
            tableLayoutExplicitOperations.ColumnCount = 1;
            tableLayoutExplicitOperations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutExplicitOperations.Controls.Add(tableLayoutOperationSearch, 0, 0);
            tableLayoutExplicitOperations.Controls.Add(listBoxExplicitOperations, 0, 1);
            tableLayoutExplicitOperations.Controls.Add(labelExplicitOperationDescription, 0, 2);
            tableLayoutExplicitOperations.Dock = DockStyle.Fill;
            tableLayoutExplicitOperations.Location = new Point(8, 24);
            tableLayoutExplicitOperations.Name = "tableLayoutExplicitOperations";
            tableLayoutExplicitOperations.RowCount = 3;
            tableLayoutExplicitOperations.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            tableLayoutExplicitOperations.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutExplicitOperations.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tableLayoutExplicitOperations.Size = new Size(811, 136);
            tableLayoutExplicitOperations.TabIndex = 0;
            // 
            // tableLayoutOperationSearch
            // 
            tableLayoutOperationSearch.ColumnCount = 2;
            tableLayoutOperationSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55F));
            tableLayoutOperationSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutOperationSearch.Controls.Add(labelOperationSearch, 0, 0);
            tableLayoutOperationSearch.Controls.Add(textBoxOperationSearch, 1, 0);
            tableLayoutOperationSearch.Dock = DockStyle.Fill;
            tableLayoutOperationSearch.Location = new Point(3, 3);
            tableLayoutOperationSearch.Name = "tableLayoutOperationSearch";
            tableLayoutOperationSearch.RowCount = 1;
            tableLayoutOperationSearch.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutOperationSearch.Size = new Size(805, 25);
            tableLayoutOperationSearch.TabIndex = 0;
            // 
            // labelOperationSearch
            // 
            labelOperationSearch.Dock = DockStyle.Fill;
            labelOperationSearch.Location = new Point(3, 0);
            labelOperationSearch.Name = "labelOperationSearch";
            labelOperationSearch.Size = new Size(49, 25);
            labelOperationSearch.TabIndex = 0;
            labelOperationSearch.Text = "Search";
            labelOperationSearch.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxOperationSearch
            // 
            textBoxOperationSearch.Dock = DockStyle.Fill;
            textBoxOperationSearch.Location = new Point(58, 1);
            textBoxOperationSearch.Margin = new Padding(3, 1, 3, 3);
            textBoxOperationSearch.Name = "textBoxOperationSearch";
            textBoxOperationSearch.Size = new Size(744, 23);
            textBoxOperationSearch.TabIndex = 1;
            textBoxOperationSearch.TextChanged += textBoxOperationSearch_TextChanged;
            // 
            // listBoxExplicitOperations
            // 
            listBoxExplicitOperations.Dock = DockStyle.Fill;
            listBoxExplicitOperations.FormattingEnabled = true;
            listBoxExplicitOperations.ItemHeight = 15;
            listBoxExplicitOperations.Location = new Point(3, 34);
            listBoxExplicitOperations.Name = "listBoxExplicitOperations";
            listBoxExplicitOperations.Size = new Size(805, 71);
            listBoxExplicitOperations.TabIndex = 1;
            listBoxExplicitOperations.SelectedIndexChanged += listBoxExplicitOperations_SelectedIndexChanged;
            // 
            // labelExplicitOperationDescription
            // 
            labelExplicitOperationDescription.AutoEllipsis = true;
            labelExplicitOperationDescription.Dock = DockStyle.Fill;
            labelExplicitOperationDescription.ForeColor = SystemColors.ControlDarkDark;
            labelExplicitOperationDescription.Location = new Point(3, 108);
            labelExplicitOperationDescription.Name = "labelExplicitOperationDescription";
            labelExplicitOperationDescription.Size = new Size(805, 28);
            labelExplicitOperationDescription.TabIndex = 2;
            labelExplicitOperationDescription.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // flowLayoutOperationButtons
            // 
            flowLayoutOperationButtons.Controls.Add(buttonRun);
            flowLayoutOperationButtons.Controls.Add(buttonCancel);
            flowLayoutOperationButtons.Controls.Add(buttonClearLog);
            flowLayoutOperationButtons.Dock = DockStyle.Fill;
            flowLayoutOperationButtons.FlowDirection = FlowDirection.TopDown;
            flowLayoutOperationButtons.Location = new Point(836, 3);
            flowLayoutOperationButtons.Name = "flowLayoutOperationButtons";
            flowLayoutOperationButtons.Size = new Size(139, 298);
            flowLayoutOperationButtons.TabIndex = 2;
            flowLayoutOperationButtons.WrapContents = false;
            // 
            // buttonRun
            // 
            buttonRun.Location = new Point(3, 3);
            buttonRun.Name = "buttonRun";
            buttonRun.Size = new Size(128, 28);
            buttonRun.TabIndex = 0;
            buttonRun.Text = "Run";
            buttonRun.UseVisualStyleBackColor = true;
            buttonRun.Click += buttonRun_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Enabled = false;
            buttonCancel.Location = new Point(3, 37);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(128, 28);
            buttonCancel.TabIndex = 1;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // buttonClearLog
            // 
            buttonClearLog.Location = new Point(3, 71);
            buttonClearLog.Name = "buttonClearLog";
            buttonClearLog.Size = new Size(128, 28);
            buttonClearLog.TabIndex = 2;
            buttonClearLog.Text = "Clear Log";
            buttonClearLog.UseVisualStyleBackColor = true;
            buttonClearLog.Click += buttonClearLog_Click;
            // 
            // panelStatus
            // 
            panelStatus.Controls.Add(labelStoreModeValue);
            panelStatus.Controls.Add(labelStoreMode);
            panelStatus.Controls.Add(labelStatusValue);
            panelStatus.Controls.Add(labelStatus);
            panelStatus.Dock = DockStyle.Fill;
            panelStatus.Location = new Point(3, 313);
            panelStatus.Name = "panelStatus";
            panelStatus.Size = new Size(978, 34);
            panelStatus.TabIndex = 1;
            // 
            // labelStatusValue
            // 
            labelStatusValue.AutoSize = true;
            labelStatusValue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            labelStatusValue.Location = new Point(62, 10);
            labelStatusValue.Name = "labelStatusValue";
            labelStatusValue.Size = new Size(28, 15);
            labelStatusValue.TabIndex = 1;
            labelStatusValue.Text = "Idle";
            // 
            // labelStatus
            // 
            labelStatus.AutoSize = true;
            labelStatus.Location = new Point(8, 10);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(42, 15);
            labelStatus.TabIndex = 0;
            labelStatus.Text = "Status:";
            // 
            // labelStoreModeValue
            // 
            labelStoreModeValue.AutoSize = true;
            labelStoreModeValue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            labelStoreModeValue.Location = new Point(256, 10);
            labelStoreModeValue.Name = "labelStoreModeValue";
            labelStoreModeValue.Size = new Size(76, 15);
            labelStoreModeValue.TabIndex = 3;
            labelStoreModeValue.Text = "Detecting...";
            // 
            // labelStoreMode
            // 
            labelStoreMode.AutoSize = true;
            labelStoreMode.Location = new Point(176, 10);
            labelStoreMode.Name = "labelStoreMode";
            labelStoreMode.Size = new Size(74, 15);
            labelStoreMode.TabIndex = 2;
            labelStoreMode.Text = "Store mode:";
            // 
            // groupBoxLog
            // 
            groupBoxLog.Controls.Add(textBoxLog);
            groupBoxLog.Dock = DockStyle.Fill;
            groupBoxLog.Location = new Point(3, 353);
            groupBoxLog.Name = "groupBoxLog";
            groupBoxLog.Padding = new Padding(8);
            groupBoxLog.Size = new Size(978, 281);
            groupBoxLog.TabIndex = 2;
            groupBoxLog.TabStop = false;
            groupBoxLog.Text = "Output";
            // 
            // textBoxLog
            // 
            textBoxLog.BackColor = Color.White;
            textBoxLog.Dock = DockStyle.Fill;
            textBoxLog.Font = new Font("Consolas", 9F);
            textBoxLog.Location = new Point(8, 24);
            textBoxLog.Multiline = true;
            textBoxLog.Name = "textBoxLog";
            textBoxLog.ReadOnly = true;
            textBoxLog.ScrollBars = ScrollBars.Both;
            textBoxLog.Size = new Size(962, 249);
            textBoxLog.TabIndex = 0;
            textBoxLog.WordWrap = false;
            // 
            // tabPageSettings
            // 
            tabPageSettings.Controls.Add(tableLayoutSettings);
            tabPageSettings.Location = new Point(4, 24);
            tabPageSettings.Name = "tabPageSettings";
            tabPageSettings.Padding = new Padding(12);
            tabPageSettings.Size = new Size(1000, 653);
            tabPageSettings.TabIndex = 1;
            tabPageSettings.Text = "Settings";
            tabPageSettings.UseVisualStyleBackColor = true;
            // 
            // tableLayoutSettings
            // 
            tableLayoutSettings.ColumnCount = 2;
            tableLayoutSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            tableLayoutSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutSettings.Controls.Add(labelConfigPath, 0, 0);
            tableLayoutSettings.Controls.Add(textBoxConfigPath, 1, 0);
            tableLayoutSettings.Controls.Add(labelLocalDatabase, 0, 1);
            tableLayoutSettings.Controls.Add(textBoxLocalDatabase, 1, 1);
            tableLayoutSettings.Controls.Add(labelEndpoint, 0, 2);
            tableLayoutSettings.Controls.Add(textBoxEndpoint, 1, 2);
            tableLayoutSettings.Controls.Add(labelUsername, 0, 3);
            tableLayoutSettings.Controls.Add(textBoxUsername, 1, 3);
            tableLayoutSettings.Controls.Add(labelPassword, 0, 4);
            tableLayoutSettings.Controls.Add(textBoxPassword, 1, 4);
            tableLayoutSettings.Controls.Add(checkBoxShowPassword, 1, 5);
            tableLayoutSettings.Controls.Add(flowLayoutSettingsButtons, 1, 6);
            tableLayoutSettings.Controls.Add(labelSettingsStatus, 1, 7);
            tableLayoutSettings.Dock = DockStyle.Top;
            tableLayoutSettings.Location = new Point(12, 12);
            tableLayoutSettings.Name = "tableLayoutSettings";
            tableLayoutSettings.RowCount = 8;
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tableLayoutSettings.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tableLayoutSettings.Size = new Size(976, 330);
            tableLayoutSettings.TabIndex = 0;
            // 
            // labelConfigPath
            // 
            labelConfigPath.Dock = DockStyle.Fill;
            labelConfigPath.Location = new Point(3, 0);
            labelConfigPath.Name = "labelConfigPath";
            labelConfigPath.Size = new Size(159, 34);
            labelConfigPath.TabIndex = 0;
            labelConfigPath.Text = "Config file";
            labelConfigPath.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxConfigPath
            // 
            textBoxConfigPath.Dock = DockStyle.Fill;
            textBoxConfigPath.Location = new Point(168, 6);
            textBoxConfigPath.Margin = new Padding(3, 6, 20, 3);
            textBoxConfigPath.Name = "textBoxConfigPath";
            textBoxConfigPath.ReadOnly = true;
            textBoxConfigPath.Size = new Size(788, 23);
            textBoxConfigPath.TabIndex = 1;
            // 
            // labelLocalDatabase
            // 
            labelLocalDatabase.Dock = DockStyle.Fill;
            labelLocalDatabase.Location = new Point(3, 34);
            labelLocalDatabase.Name = "labelLocalDatabase";
            labelLocalDatabase.Size = new Size(159, 88);
            labelLocalDatabase.TabIndex = 2;
            labelLocalDatabase.Text = "LocalDatabase";
            labelLocalDatabase.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxLocalDatabase
            // 
            textBoxLocalDatabase.Dock = DockStyle.Fill;
            textBoxLocalDatabase.Location = new Point(168, 40);
            textBoxLocalDatabase.Margin = new Padding(3, 6, 20, 6);
            textBoxLocalDatabase.Multiline = true;
            textBoxLocalDatabase.Name = "textBoxLocalDatabase";
            textBoxLocalDatabase.ScrollBars = ScrollBars.Vertical;
            textBoxLocalDatabase.Size = new Size(788, 76);
            textBoxLocalDatabase.TabIndex = 3;
            // 
            // labelEndpoint
            // 
            labelEndpoint.Dock = DockStyle.Fill;
            labelEndpoint.Location = new Point(3, 122);
            labelEndpoint.Name = "labelEndpoint";
            labelEndpoint.Size = new Size(159, 34);
            labelEndpoint.TabIndex = 4;
            labelEndpoint.Text = "SyncWebApiEndpoint";
            labelEndpoint.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxEndpoint
            // 
            textBoxEndpoint.Dock = DockStyle.Fill;
            textBoxEndpoint.Location = new Point(168, 128);
            textBoxEndpoint.Margin = new Padding(3, 6, 20, 3);
            textBoxEndpoint.Name = "textBoxEndpoint";
            textBoxEndpoint.Size = new Size(788, 23);
            textBoxEndpoint.TabIndex = 5;
            // 
            // labelUsername
            // 
            labelUsername.Dock = DockStyle.Fill;
            labelUsername.Location = new Point(3, 156);
            labelUsername.Name = "labelUsername";
            labelUsername.Size = new Size(159, 34);
            labelUsername.TabIndex = 6;
            labelUsername.Text = "WebApiUsername";
            labelUsername.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxUsername
            // 
            textBoxUsername.Dock = DockStyle.Fill;
            textBoxUsername.Location = new Point(168, 162);
            textBoxUsername.Margin = new Padding(3, 6, 20, 3);
            textBoxUsername.Name = "textBoxUsername";
            textBoxUsername.Size = new Size(788, 23);
            textBoxUsername.TabIndex = 7;
            // 
            // labelPassword
            // 
            labelPassword.Dock = DockStyle.Fill;
            labelPassword.Location = new Point(3, 190);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new Size(159, 34);
            labelPassword.TabIndex = 8;
            labelPassword.Text = "WebApiPassword";
            labelPassword.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // textBoxPassword
            // 
            textBoxPassword.Dock = DockStyle.Fill;
            textBoxPassword.Location = new Point(168, 196);
            textBoxPassword.Margin = new Padding(3, 6, 20, 3);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.Size = new Size(788, 23);
            textBoxPassword.TabIndex = 9;
            textBoxPassword.UseSystemPasswordChar = true;
            // 
            // checkBoxShowPassword
            // 
            checkBoxShowPassword.AutoSize = true;
            checkBoxShowPassword.Location = new Point(168, 230);
            checkBoxShowPassword.Margin = new Padding(3, 6, 3, 3);
            checkBoxShowPassword.Name = "checkBoxShowPassword";
            checkBoxShowPassword.Size = new Size(108, 19);
            checkBoxShowPassword.TabIndex = 10;
            checkBoxShowPassword.Text = "Show password";
            checkBoxShowPassword.UseVisualStyleBackColor = true;
            checkBoxShowPassword.CheckedChanged += checkBoxShowPassword_CheckedChanged;
            // 
            // flowLayoutSettingsButtons
            // 
            flowLayoutSettingsButtons.Controls.Add(buttonSaveSettings);
            flowLayoutSettingsButtons.Controls.Add(buttonReloadSettings);
            flowLayoutSettingsButtons.Dock = DockStyle.Fill;
            flowLayoutSettingsButtons.Location = new Point(165, 256);
            flowLayoutSettingsButtons.Margin = new Padding(0);
            flowLayoutSettingsButtons.Name = "flowLayoutSettingsButtons";
            flowLayoutSettingsButtons.Size = new Size(811, 40);
            flowLayoutSettingsButtons.TabIndex = 11;
            // 
            // buttonSaveSettings
            // 
            buttonSaveSettings.Location = new Point(3, 5);
            buttonSaveSettings.Margin = new Padding(3, 5, 3, 3);
            buttonSaveSettings.Name = "buttonSaveSettings";
            buttonSaveSettings.Size = new Size(118, 28);
            buttonSaveSettings.TabIndex = 0;
            buttonSaveSettings.Text = "Save Settings";
            buttonSaveSettings.UseVisualStyleBackColor = true;
            buttonSaveSettings.Click += buttonSaveSettings_Click;
            // 
            // buttonReloadSettings
            // 
            buttonReloadSettings.Location = new Point(127, 5);
            buttonReloadSettings.Margin = new Padding(3, 5, 3, 3);
            buttonReloadSettings.Name = "buttonReloadSettings";
            buttonReloadSettings.Size = new Size(118, 28);
            buttonReloadSettings.TabIndex = 1;
            buttonReloadSettings.Text = "Reload";
            buttonReloadSettings.UseVisualStyleBackColor = true;
            buttonReloadSettings.Click += buttonReloadSettings_Click;
            // 
            // labelSettingsStatus
            // 
            labelSettingsStatus.AutoEllipsis = true;
            labelSettingsStatus.Dock = DockStyle.Fill;
            labelSettingsStatus.Location = new Point(168, 296);
            labelSettingsStatus.Name = "labelSettingsStatus";
            labelSettingsStatus.Size = new Size(805, 34);
            labelSettingsStatus.TabIndex = 12;
            labelSettingsStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // errorProvider
            // 
            errorProvider.ContainerControl = this;
            // 
            // SyncClientForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1008, 681);
            Controls.Add(tabControlMain);
            MinimumSize = new Size(900, 600);
            Name = "SyncClientForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Sync Client";
            Load += SyncClientForm_Load;
            tabControlMain.ResumeLayout(false);
            tabPageOperations.ResumeLayout(false);
            tableLayoutSync.ResumeLayout(false);
            tableLayoutOperationArea.ResumeLayout(false);
            groupBoxComplexOperations.ResumeLayout(false);
            tableLayoutComplexOperations.ResumeLayout(false);
            groupBoxExplicitOperations.ResumeLayout(false);
            tableLayoutExplicitOperations.ResumeLayout(false);
            tableLayoutOperationSearch.ResumeLayout(false);
            tableLayoutOperationSearch.PerformLayout();
            flowLayoutOperationButtons.ResumeLayout(false);
            panelStatus.ResumeLayout(false);
            panelStatus.PerformLayout();
            groupBoxLog.ResumeLayout(false);
            groupBoxLog.PerformLayout();
            tabPageSettings.ResumeLayout(false);
            tableLayoutSettings.ResumeLayout(false);
            tableLayoutSettings.PerformLayout();
            flowLayoutSettingsButtons.ResumeLayout(false);
            ((ISupportInitialize)errorProvider).EndInit();
            ResumeLayout(false);
        }
    }
}
