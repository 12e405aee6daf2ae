/*
 * Code-behind of the main window that drives an MLLP sender, one MLLP listener per local port, a
 * single MLLP proxy, a message history, an HL7 analyzer editor with validation profiles, and an
 * update check. Listener and proxy events are queued onto the UI thread with
 * Dispatcher.BeginInvoke and land in ObservableCollections bound to the grids; each received
 * message also becomes a history entry, indexed by message Id so later ACK changes reach it.
 * Settings and profiles are loaded in the constructor, profiles first, and saved when the window
 * closes; closing is cancelled until all listeners and the proxy have stopped, then re-issued. In
 * the analyzer, editor text is parsed into an Hl7Document, validated against the chosen profile,
 * highlighted and mirrored in a tree, while the flags _analyzerUpdating and
 * _syncingAnalyzerSelection keep the editor, tree and grids from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using HL7MllpTool.Dialogs;
using HL7MllpTool.Models;
using HL7MllpTool.Services;
using Microsoft.Win32;

namespace HL7MllpTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound shared by the received-message list, the proxy payload list and the history;
    /// each list keeps its newest item at index 0 and drops items from the end once this count is
    /// exceeded.
    /// </summary>
    private const int MaxHistoryEntries = 2000;
    /// <summary>
    /// Maximum number of entries in the recent-target combo box, applied when loading, when
    /// remembering a new target and when saving settings.
    /// </summary>
    private const int MaxRecentSenderTargets = 10;
    private readonly ObservableCollection<ReceivedHl7Message> _receivedMessages = new ObservableCollection<ReceivedHl7Message>();
    private readonly ObservableCollection<ActiveListenerInfo> _activeListeners = new ObservableCollection<ActiveListenerInfo>();
    private readonly ObservableCollection<AckRule> _ackRules = new ObservableCollection<AckRule>();
    private readonly ObservableCollection<MessageHistoryEntry> _history = new ObservableCollection<MessageHistoryEntry>();
    private readonly ObservableCollection<ProxyPayloadEntry> _proxyPayloads = new ObservableCollection<ProxyPayloadEntry>();
    private readonly ObservableCollection<MllpTargetHistoryItem> _recentSenderTargets = new ObservableCollection<MllpTargetHistoryItem>();
    /// <summary>
    /// Running listeners keyed by local port, so at most one listener exists per port; the key is
    /// also used to refuse a proxy on the same port, and an entry is removed only by
    /// StopListenerAsync.
    /// </summary>
    private readonly Dictionary<int, MllpListener> _listeners = new Dictionary<int, MllpListener>();
    /// <summary>
    /// Maps a received message Id to the history entry created for it, so Listener_MessageUpdated
    /// can copy ACK code, ACK text and status onto that entry; the mapping is removed whenever the
    /// entry is deleted, trimmed by the cap, or the history is cleared.
    /// </summary>
    private readonly Dictionary<Guid, MessageHistoryEntry> _receivedHistoryIndex = new Dictionary<Guid, MessageHistoryEntry>();
    private readonly MllpSender _sender = new MllpSender();
    private readonly MllpProxy _proxy = new MllpProxy();
    private readonly SettingsService _settingsService = new SettingsService();
    private readonly HistoryService _historyService = new HistoryService();
    /// <summary>
    /// Non-null only while a send is in progress; UpdateHistorySelection uses this to keep the
    /// repeat button disabled during a send, and Window_Closing cancels it.
    /// </summary>
    private CancellationTokenSource? _sendCancellationTokenSource;
    /// <summary>
    /// Assigned by LoadSettings during construction; the null-forgiving initializer only satisfies
    /// the compiler until then.
    /// </summary>
    private AppSettings _settings = null!;
    /// <summary>
    /// Set after the asynchronous shutdown of listeners and proxy, so the second Close call passes
    /// through Window_Closing without saving or stopping again.
    /// </summary>
    private bool _isClosingAfterServersStopped;
    private readonly ObservableCollection<Hl7ValidationIssue> _analyzerIssues = new ObservableCollection<Hl7ValidationIssue>();
    private readonly ObservableCollection<Hl7ValidationIssue> _validationIssues = new ObservableCollection<Hl7ValidationIssue>();
    private readonly ObservableCollection<Hl7SearchResult> _analyzerSearchResults = new ObservableCollection<Hl7SearchResult>();
    private readonly ObservableCollection<Hl7ComponentEditorRow> _analyzerComponentRows = new ObservableCollection<Hl7ComponentEditorRow>();
    private readonly ObservableCollection<Hl7ValidationProfile> _validationProfiles = new ObservableCollection<Hl7ValidationProfile>();
    private readonly ObservableCollection<Hl7ValidationProfileChoice> _validationProfileChoices = new ObservableCollection<Hl7ValidationProfileChoice>();
    private readonly Hl7DocumentParser _hl7DocumentParser = new Hl7DocumentParser();
    private readonly Hl7SearchService _hl7SearchService = new Hl7SearchService();
    private readonly Hl7SyntaxHighlighter _hl7SyntaxHighlighter = new Hl7SyntaxHighlighter();
    private readonly Hl7ValidationService _hl7ValidationService = new Hl7ValidationService();
    private readonly Hl7ValidationProfileService _hl7ValidationProfileService = new Hl7ValidationProfileService();
    /// <summary>
    /// Debounce timer for automatic analysis: each editor change restarts it, so parsing runs once
    /// the text has been unchanged for its interval.
    /// </summary>
    private readonly DispatcherTimer _analyzerAutoAnalyzeTimer = new DispatcherTimer();
    private readonly UpdateService _updateService = new UpdateService();
    /// <summary>
    /// Current parse of the analyzer editor text; replaced on every analysis, so any stored
    /// segment, field or component object from an older parse no longer matches tree tags.
    /// </summary>
    private Hl7Document? _analyzerDocument;
    private Hl7ValidationResult? _analyzerValidationResult;
    /// <summary>
    /// Field currently shown in the field editor; it refers to an object of _analyzerDocument and
    /// is rebuilt from a FieldSelectionKey after each reparse.
    /// </summary>
    private Hl7Field? _analyzerSelectedField;
    /// <summary>
    /// Profile whose values the profile editor controls currently show; SaveValidationProfileEditor
    /// writes the text boxes and check boxes back into exactly this object.
    /// </summary>
    private Hl7ValidationProfile? _profileEditorCurrent;
    /// <summary>
    /// True while code replaces or re-highlights the analyzer editor content, so the editor's
    /// TextChanged and SelectionChanged handlers and AnalyzeEditor ignore changes made by the code
    /// itself.
    /// </summary>
    private bool _analyzerUpdating;
    /// <summary>
    /// True while code moves the selection between editor and tree, so the tree's Selected handler
    /// does not navigate the editor back and the editor's SelectionChanged handler does not
    /// reselect the tree.
    /// </summary>
    private bool _syncingAnalyzerSelection;
    /// <summary>
    /// Suppresses the profile combo box handler while its choices are rebuilt, because clearing the
    /// list resets the selection and would otherwise overwrite the saved profile Id and start an
    /// analysis.
    /// </summary>
    private bool _updatingValidationProfileSelection;
    /// <summary>
    /// Guarantees the automatic update check runs at most once per window, even if Loaded is raised
    /// again.
    /// </summary>
    private bool _startupUpdateCheckCompleted;

    /// <summary>
    /// The order matters: InitializeComponent creates the named controls used below, the
    /// collections are bound before any data arrives, and LoadValidationProfiles runs before
    /// LoadSettings because LoadSettings ends by reselecting the saved profile Id among the loaded
    /// profiles.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        string applicationVersion = GetApplicationVersion();
        Title = "HL7 MLLP Tool " + applicationVersion;
        VersionStatusTextBlock.Text = "Version " + applicationVersion;
        HeaderVersionTextBlock.Text = "Version " + applicationVersion;

        // TreeViewItem.Selected bubbles up through every ancestor item; registering with
        // handledEventsToo makes the handler see it even when an inner element has marked it
        // handled, and the handler then works from e.OriginalSource.
        AnalyzerTreeView.AddHandler(System.Windows.Controls.TreeViewItem.SelectedEvent, new RoutedEventHandler(AnalyzerTreeItem_Selected), handledEventsToo: true);

        ReceivedMessagesGrid.ItemsSource = _receivedMessages;
        ActiveListenersGrid.ItemsSource = _activeListeners;
        AckRulesGrid.ItemsSource = _ackRules;
        HistoryGrid.ItemsSource = _history;
        ProxyPayloadsGrid.ItemsSource = _proxyPayloads;
        SenderRecentTargetComboBox.ItemsSource = _recentSenderTargets;
        AnalyzerIssuesGrid.ItemsSource = _analyzerIssues;
        ValidationIssuesGrid.ItemsSource = _validationIssues;
        AnalyzerSearchResultsGrid.ItemsSource = _analyzerSearchResults;
        AnalyzerComponentsGrid.ItemsSource = _analyzerComponentRows;
        ValidationProfilesGrid.ItemsSource = _validationProfiles;
        AnalyzerValidationProfileComboBox.ItemsSource = _validationProfileChoices;

        _proxy.PayloadTransferred += Proxy_PayloadTransferred;
        _proxy.Log += Proxy_Log;
        _proxy.StateChanged += Proxy_StateChanged;

        // Typing pauses shorter than 650 ms keep postponing analysis; only after 650 ms without a
        // change does the Tick handler parse once.
        _analyzerAutoAnalyzeTimer.Interval = TimeSpan.FromMilliseconds(650);
        _analyzerAutoAnalyzeTimer.Tick += AnalyzerAutoAnalyzeTimer_Tick;
        // Filling the profile grid selects its first row, which raises
        // ValidationProfilesGrid_SelectionChanged and loads that profile into the editor.
        LoadValidationProfiles();
        LoadSettings();
        // These UI refreshes run once so buttons, previews and status texts match the loaded
        // settings before the window is shown.
        UpdateSenderMllpPreview();
        UpdateListenerUiState();
        UpdateHistorySelection();
        UpdateProxyUiState();
        LoadMarkupHelp();
    }

    /// <summary>
    /// Same lookup as the about dialog: informational version, else assembly version, else "0.0.0",
    /// cut at the first '+'; for example "2.1.0+build.7" becomes "2.1.0". Used for the title, both
    /// version labels and the proxy log header.
    /// </summary>
    private static string GetApplicationVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        AssemblyInformationalVersionAttribute? informationalVersion =
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

        string version = informationalVersion?.InformationalVersion ??
                         assembly.GetName().Version?.ToString() ??
                         "0.0.0";

        int separatorIndex = version.IndexOf('+');
        return separatorIndex >= 0 ? version.Substring(0, separatorIndex) : version;
    }

    /// <summary>
    /// Failure to load the help content does not abort window construction: the viewer instead
    /// shows an error document with the exception message, and the message is also logged.
    /// </summary>
    private void LoadMarkupHelp()
    {
        try
        {
            HelpDocumentViewer.Document = MarkupHelpService.LoadEmbeddedHelp();
        }
        catch (Exception exception)
        {
            HelpDocumentViewer.Document = MarkupHelpService.CreateErrorDocument(exception.Message);
            AppendLog("Markup-Hilfe konnte nicht geladen werden: " + exception.Message);
        }
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutDialog
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// The flag is set before the await, so a second Loaded event raised while the check runs
    /// returns immediately instead of starting another check; no check happens when the update
    /// service reports itself as unconfigured.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_startupUpdateCheckCompleted)
        {
            return;
        }

        _startupUpdateCheckCompleted = true;

        if (_updateService.IsConfigured)
        {
            await CheckForUpdatesAsync(manualCheck: false);
        }
    }

    /// <summary>
    /// A manual check differs from the automatic one only in showing message boxes for "no update"
    /// and for failures.
    /// </summary>
    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(manualCheck: true);
    }

    /// <summary>
    /// The header button doubles as a busy flag: a check only starts while it is enabled, it stays
    /// disabled during the check, and the finally block re-enables it on every path. Without an
    /// update the button label is reset and, for manual checks, a message box shows the service
    /// message; with an update the user is asked, and on yes the installer is downloaded with
    /// progress, validated, started, and the application shuts down.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manualCheck)
    {
        if (HeaderUpdateButton is null || !HeaderUpdateButton.IsEnabled)
        {
            return;
        }

        // Captured so the label shown before the check can be restored if the check or download
        // throws.
        string previousButtonText = HeaderUpdateButton.Content?.ToString() ?? "Nach Updates suchen";
        HeaderUpdateButton.IsEnabled = false;
        HeaderUpdateButton.Content = "Update wird geprüft ...";
        ApplicationStatusTextBlock.Text = "Suche nach Updates ...";

        try
        {
            UpdateCheckResult result = await _updateService.CheckAsync();
            ApplicationStatusTextBlock.Text = result.Message;

            // An update is offered only when the result says so and also carries a manifest;
            // otherwise the manifest fields below would not be available.
            if (!result.UpdateAvailable || result.Manifest is null)
            {
                HeaderUpdateButton.Content = "Nach Updates suchen";

                if (manualCheck)
                {
                    // An unconfigured service still returns a message, which a manual check shows
                    // as a warning instead of as information.
                    MessageBoxImage icon = _updateService.IsConfigured
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning;

                    AppMessageBox.Show(this,
                        result.Message,
                        "Softwareaktualisierung",
                        MessageBoxButton.OK,
                        icon);
                }

                return;
            }

            HeaderUpdateButton.Content = "Update " + result.Manifest.Version + " verfügbar";

            string releaseNotes = string.IsNullOrWhiteSpace(result.Manifest.ReleaseNotes)
                ? "Für diese Version wurden keine zusätzlichen Release Notes hinterlegt."
                : result.Manifest.ReleaseNotes.Trim();

            // The mandatory flag only adds a line to the prompt; declining still returns without
            // downloading.
            string mandatoryLine = result.Manifest.Mandatory
                ? "\n\nDieses Update wurde als wichtig markiert."
                : string.Empty;

            MessageBoxResult answer = AppMessageBox.Show(this,
                "Eine neue Version des HL7 MLLP Tool ist verfügbar.\n\n" +
                "Installiert: " + result.CurrentVersion + "\n" +
                "Verfügbar: " + result.Manifest.Version + mandatoryLine + "\n\n" +
                releaseNotes + "\n\n" +
                "Das Installationspaket wird vor dem Start per SHA-256 und Windows-Authenticode-Signatur geprüft.\n\n" +
                "Update jetzt herunterladen und installieren?",
                "Softwareaktualisierung",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Declining leaves the "update available" label in place; the finally block re-enables
            // the button so the user can accept later.
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            HeaderUpdateButton.IsEnabled = false;

            // Progress<int> posts its callback to the context it was created on, here the UI
            // thread, so the percentage can update the button and status text directly.
            var progress = new Progress<int>(percent =>
            {
                HeaderUpdateButton.Content = "Update herunterladen: " + percent + "%";
                ApplicationStatusTextBlock.Text = "Update wird heruntergeladen und geprüft ... " + percent + "%";
            });

            string installerPath = await _updateService.DownloadAndValidateInstallerAsync(
                result.Manifest,
                progress);

            ApplicationStatusTextBlock.Text = "Update geprüft. Installer wird gestartet ...";
            HeaderUpdateButton.Content = "Signatur geprüft";

            // Shutdown is requested right after launching the installer; the finally block still
            // runs first and re-enables the button.
            UpdateService.StartInstaller(installerPath);
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            HeaderUpdateButton.Content = previousButtonText;
            ApplicationStatusTextBlock.Text = "Updateprüfung fehlgeschlagen";

            // A manual check reports with a dialog, while the automatic startup check only writes
            // to the log so a failure never interrupts startup with a message box.
            if (manualCheck)
            {
                AppMessageBox.Show(this,
                    "Die Updateprüfung konnte nicht abgeschlossen werden.\n\n" +
                    exception.Message,
                    "Softwareaktualisierung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                AppendLog("Automatische Updateprüfung fehlgeschlagen: " + exception.Message);
            }
        }
        finally
        {
            // Null-checked again because this block also runs when the early guard did not return
            // only after the button was confirmed present; the check keeps the finally block
            // independent of that.
            if (HeaderUpdateButton is not null)
            {
                HeaderUpdateButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Copies the stored settings into the controls. Recent targets are filtered to entries with a
    /// host and a port from 1 to 65535, de-duplicated by trimmed lower-case host plus port keeping
    /// the first occurrence, capped at the maximum, and cloned so list edits do not touch the
    /// settings objects until SaveSettings copies them back.
    /// </summary>
    private void LoadSettings()
    {
        _settings = _settingsService.Load();

        SenderHostTextBox.Text = _settings.SenderHost;
        SenderPortTextBox.Text = _settings.SenderPort.ToString();
        SenderTimeoutTextBox.Text = _settings.SenderTimeoutSeconds.ToString();
        SetComboBoxValue(SenderEncodingComboBox, _settings.SenderEncoding, "UTF-8");
        _recentSenderTargets.Clear();
        // Example: stored targets "LabHost:2575", "labhost :2575" and "x:0" give one entry,
        // "LabHost:2575", because the first two share the key "labhost|2575" and port 0 is out of
        // range.
        foreach (MllpTargetHistoryItem target in (_settings.RecentSenderTargets ?? new List<MllpTargetHistoryItem>())
                     .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Host) && t.Port >= 1 && t.Port <= 65535)
                     .GroupBy(t => t.Host.Trim().ToLowerInvariant() + "|" + t.Port)
                     .Select(g => g.First())
                     .Take(MaxRecentSenderTargets))
        {
            _recentSenderTargets.Add(target.Clone());
        }
        // With no usable stored targets, the current sender host and port seed the list so the
        // combo box is not empty after an upgrade or first start.
        if (_recentSenderTargets.Count == 0 && !string.IsNullOrWhiteSpace(_settings.SenderHost) &&
            _settings.SenderPort >= 1 && _settings.SenderPort <= 65535)
        {
            _recentSenderTargets.Add(new MllpTargetHistoryItem { Host = _settings.SenderHost.Trim(), Port = _settings.SenderPort });
        }
        // Selecting the matching item raises SenderRecentTargetComboBox_SelectionChanged, which
        // writes the item's host and port back into the text boxes; no match clears the selection.
        SelectRecentSenderTarget(_settings.SenderHost, _settings.SenderPort);

        ListenerPortTextBox.Text = _settings.ListenerPort.ToString();
        SetComboBoxValue(ListenerEncodingComboBox, _settings.ListenerEncoding, "UTF-8");
        AutoAckCheckBox.IsChecked = _settings.AutoAck;
        SetComboBoxValue(AckCodeComboBox, _settings.AckCode, "AA");
        // Negative stored delays display as 0 and timeouts below 1 display as 1, the same bounds
        // SaveSettings and ApplyLiveAckSettings enforce.
        AckDelayTextBox.Text = Math.Max(0, _settings.AutomaticAckDelayMilliseconds).ToString();
        ManualAckTimeoutTextBox.Text = Math.Max(1, _settings.ManualAckTimeoutSeconds).ToString();

        ProxyListenPortTextBox.Text = _settings.ProxyListenPort.ToString();
        ProxyTargetHostTextBox.Text = _settings.ProxyTargetHost;
        ProxyTargetPortTextBox.Text = _settings.ProxyTargetPort.ToString();
        ProxyTimeoutTextBox.Text = Math.Max(1, _settings.ProxyTimeoutSeconds).ToString();
        SetComboBoxValue(ProxyEncodingComboBox, _settings.ProxyEncoding, "UTF-8");

        // Rules are cloned and added through AddAckRule so each one is subscribed to
        // PropertyChanged and edits in the grid reach running listeners.
        _ackRules.Clear();
        foreach (AckRule rule in _settings.AckRules ?? new List<AckRule>())
        {
            AddAckRule(rule.Clone());
        }

        // Restores the analyzer profile choice by Id; an empty or unknown Id selects the
        // standard-only entry.
        RefreshValidationProfileChoices(_settings.SelectedValidationProfileId);
    }

    /// <summary>
    /// Reads every control back into _settings and persists it. Unparsable numbers fall back to
    /// defaults (ports 2575 for sender and listener, 2576 for the proxy listen port, timeouts of 10
    /// seconds and 300 seconds for manual ACKs), delays are clamped to at least 0 and timeouts to
    /// at least 1; ports are stored without a range check. Called from RememberSenderTarget on
    /// every send and from Window_Closing.
    /// </summary>
    private void SaveSettings()
    {
        if (_settings is null)
        {
            _settings = new AppSettings();
        }

        _settings.SenderHost = SenderHostTextBox.Text.Trim();
        _settings.SenderPort = ParseIntOrDefault(SenderPortTextBox.Text, 2575);
        _settings.SenderTimeoutSeconds = ParseIntOrDefault(SenderTimeoutTextBox.Text, 10);
        _settings.SenderEncoding = GetComboBoxValue(SenderEncodingComboBox, "UTF-8");
        // Only clones are stored, so later changes to the bound collection do not alter the saved
        // list until the next save.
        _settings.RecentSenderTargets = _recentSenderTargets.Select(t => t.Clone()).Take(MaxRecentSenderTargets).ToList();
        _settings.ListenerPort = ParseIntOrDefault(ListenerPortTextBox.Text, 2575);
        _settings.ListenerEncoding = GetComboBoxValue(ListenerEncodingComboBox, "UTF-8");
        _settings.AutoAck = AutoAckCheckBox.IsChecked == true;
        _settings.AckCode = NormalizeAckCode(GetComboBoxValue(AckCodeComboBox, "AA"));
        _settings.AutomaticAckDelayMilliseconds = Math.Max(0, ParseIntOrDefault(AckDelayTextBox.Text, 0));
        _settings.ManualAckTimeoutSeconds = Math.Max(1, ParseIntOrDefault(ManualAckTimeoutTextBox.Text, 300));
        // Rules are stored in normalized form: blank pattern becomes "*", the ACK code is trimmed
        // and upper-cased, and negative delays become 0.
        _settings.AckRules = GetNormalizedAckRules().Select(r => r.Clone()).ToList();
        _settings.ProxyListenPort = ParseIntOrDefault(ProxyListenPortTextBox.Text, 2576);
        _settings.ProxyTargetHost = ProxyTargetHostTextBox.Text.Trim();
        _settings.ProxyTargetPort = ParseIntOrDefault(ProxyTargetPortTextBox.Text, 2575);
        _settings.ProxyTimeoutSeconds = Math.Max(1, ParseIntOrDefault(ProxyTimeoutTextBox.Text, 10));
        _settings.ProxyEncoding = GetComboBoxValue(ProxyEncodingComboBox, "UTF-8");
        // An empty Id stands for the standard-only choice.
        _settings.SelectedValidationProfileId = GetSelectedValidationProfile()?.Id ?? string.Empty;

        _settingsService.Save(_settings);
    }

    /// <summary>
    /// Picking a recent target overwrites host and port text and refreshes the MLLP preview; items
    /// that are not MllpTargetHistoryItem, including a cleared selection, are ignored.
    /// </summary>
    private void SenderRecentTargetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SenderRecentTargetComboBox.SelectedItem is not MllpTargetHistoryItem target) return;
        SenderHostTextBox.Text = target.Host ?? string.Empty;
        SenderPortTextBox.Text = target.Port.ToString();
        UpdateSenderMllpPreview();
    }

    /// <summary>
    /// Keeps the recent-target list most-recently-used first: a matching entry (trimmed host
    /// compared case-insensitively, same port) is removed, the new one inserted at the front, the
    /// tail trimmed, the new item selected and settings saved. Example: [A:1, B:2] after sending to
    /// "b:2" becomes [b:2, A:1]. Blank hosts and out-of-range ports are ignored.
    /// </summary>
    private void RememberSenderTarget(string host, int port)
    {
        host = (host ?? string.Empty).Trim();
        if (host.Length == 0 || port < 1 || port > 65535) return;
        MllpTargetHistoryItem? existing = _recentSenderTargets.FirstOrDefault(t =>
            string.Equals((t.Host ?? string.Empty).Trim(), host, StringComparison.OrdinalIgnoreCase) && t.Port == port);
        if (existing != null) _recentSenderTargets.Remove(existing);
        var current = new MllpTargetHistoryItem { Host = host, Port = port };
        _recentSenderTargets.Insert(0, current);
        while (_recentSenderTargets.Count > MaxRecentSenderTargets) _recentSenderTargets.RemoveAt(_recentSenderTargets.Count - 1);
        // Selecting the new item raises the combo box handler, which rewrites the host and port
        // text boxes with the same values.
        SenderRecentTargetComboBox.SelectedItem = current;
        SaveSettings();
    }

    /// <summary>
    /// Selects the entry matching host and port with the same trimmed, case-insensitive comparison
    /// as RememberSenderTarget, or clears the selection when none matches.
    /// </summary>
    private void SelectRecentSenderTarget(string host, int port)
    {
        SenderRecentTargetComboBox.SelectedItem = _recentSenderTargets.FirstOrDefault(t =>
            string.Equals((t.Host ?? string.Empty).Trim(), (host ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) && t.Port == port);
    }

    /// <summary>
    /// Replaces the profile list with what the profile service loads; selecting the first row fills
    /// the editor through the grid's selection handler, while an empty list needs an explicit call
    /// to disable and clear the editor.
    /// </summary>
    private void LoadValidationProfiles()
    {
        _validationProfiles.Clear();
        foreach (Hl7ValidationProfile profile in _hl7ValidationProfileService.Load())
        {
            _validationProfiles.Add(profile);
        }

        if (_validationProfiles.Count > 0)
        {
            ValidationProfilesGrid.SelectedItem = _validationProfiles[0];
        }
        else
        {
            ShowValidationProfileEditor(null);
        }
    }

    /// <summary>
    /// Writes pending editor values into the profile being edited before persisting, so unsaved
    /// edits are included; the grid refresh shows renamed profiles and the combo box is rebuilt
    /// while keeping the analyzer's profile choice by Id.
    /// </summary>
    private void SaveValidationProfiles()
    {
        SaveValidationProfileEditor(_profileEditorCurrent);
        _hl7ValidationProfileService.Save(_validationProfiles);
        ValidationProfilesGrid.Items.Refresh();
        RefreshValidationProfileChoices(GetSelectedValidationProfile()?.Id ?? string.Empty);
    }

    /// <summary>
    /// Rebuilds the analyzer profile choices: the first entry has a null profile and means
    /// validation against the HL7 standard only, followed by all profiles sorted by name,
    /// case-insensitive in the current culture. The previous choice is found again by Id,
    /// case-insensitive, else the first entry is selected.
    /// </summary>
    private void RefreshValidationProfileChoices(string? selectedId)
    {
        _updatingValidationProfileSelection = true;
        try
        {
            _validationProfileChoices.Clear();
            _validationProfileChoices.Add(new Hl7ValidationProfileChoice
            {
                DisplayName = "Nur HL7-Standard",
                Profile = null
            });

            foreach (Hl7ValidationProfile profile in _validationProfiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                _validationProfileChoices.Add(new Hl7ValidationProfileChoice
                {
                    DisplayName = profile.Name,
                    Profile = profile
                });
            }

            // Profiles are matched by Id rather than by reference, so the choice survives the
            // recreation of every choice object.
            Hl7ValidationProfileChoice? selected = _validationProfileChoices.FirstOrDefault(c =>
                c.Profile != null && string.Equals(c.Profile.Id, selectedId, StringComparison.OrdinalIgnoreCase));

            AnalyzerValidationProfileComboBox.SelectedItem = selected ?? _validationProfileChoices.FirstOrDefault();
        }
        finally
        {
            _updatingValidationProfileSelection = false;
        }
    }

    /// <summary>
    /// Returns null both for the standard-only entry and when nothing is selected; validation
    /// treats both the same way.
    /// </summary>
    private Hl7ValidationProfile? GetSelectedValidationProfile()
    {
        return (AnalyzerValidationProfileComboBox.SelectedItem as Hl7ValidationProfileChoice)?.Profile;
    }

    /// <summary>
    /// Shows a profile in the editor or, for null, disables and clears every editor control. The
    /// two rule grids are bound straight to the profile's rule collections, so grid edits change
    /// the profile at once, while name, patterns, description and the two check boxes are copied
    /// back only by SaveValidationProfileEditor.
    /// </summary>
    private void ShowValidationProfileEditor(Hl7ValidationProfile? profile)
    {
        _profileEditorCurrent = profile;
        bool enabled = profile != null;

        ValidationProfileNameTextBox.IsEnabled = enabled;
        ValidationProfileVersionTextBox.IsEnabled = enabled;
        ValidationProfileMessageTypeTextBox.IsEnabled = enabled;
        ValidationProfileDescriptionTextBox.IsEnabled = enabled;
        ValidationProfileOrderCheckBox.IsEnabled = enabled;
        ValidationProfileAllowUnknownCheckBox.IsEnabled = enabled;
        ValidationSegmentRulesGrid.IsEnabled = enabled;
        ValidationFieldRulesGrid.IsEnabled = enabled;

        if (!enabled)
        {
            ValidationProfileNameTextBox.Text = string.Empty;
            ValidationProfileVersionTextBox.Text = string.Empty;
            ValidationProfileMessageTypeTextBox.Text = string.Empty;
            ValidationProfileDescriptionTextBox.Text = string.Empty;
            ValidationProfileOrderCheckBox.IsChecked = false;
            ValidationProfileAllowUnknownCheckBox.IsChecked = false;
            ValidationSegmentRulesGrid.ItemsSource = null;
            ValidationFieldRulesGrid.ItemsSource = null;
            return;
        }

        ValidationProfileNameTextBox.Text = profile!.Name;
        ValidationProfileVersionTextBox.Text = profile.Hl7VersionPattern;
        ValidationProfileMessageTypeTextBox.Text = profile.MessageTypePattern;
        ValidationProfileDescriptionTextBox.Text = profile.Description;
        ValidationProfileOrderCheckBox.IsChecked = profile.EnforceSegmentOrder;
        ValidationProfileAllowUnknownCheckBox.IsChecked = profile.AllowUnknownSegments;
        ValidationSegmentRulesGrid.ItemsSource = profile.SegmentRules;
        ValidationFieldRulesGrid.ItemsSource = profile.FieldRules;
    }

    /// <summary>
    /// Commits a cell edit and then the row edit in both rule grids so values still being typed
    /// reach the rule objects, then copies the editor fields into the profile. A blank name becomes
    /// "Unbenanntes Profil" and blank version or message type patterns become "*"; null does
    /// nothing.
    /// </summary>
    private void SaveValidationProfileEditor(Hl7ValidationProfile? profile)
    {
        if (profile == null)
        {
            return;
        }

        ValidationSegmentRulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        ValidationSegmentRulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        ValidationFieldRulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        ValidationFieldRulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

        profile.Name = string.IsNullOrWhiteSpace(ValidationProfileNameTextBox.Text) ? "Unbenanntes Profil" : ValidationProfileNameTextBox.Text.Trim();
        profile.Hl7VersionPattern = string.IsNullOrWhiteSpace(ValidationProfileVersionTextBox.Text) ? "*" : ValidationProfileVersionTextBox.Text.Trim();
        profile.MessageTypePattern = string.IsNullOrWhiteSpace(ValidationProfileMessageTypeTextBox.Text) ? "*" : ValidationProfileMessageTypeTextBox.Text.Trim();
        profile.Description = ValidationProfileDescriptionTextBox.Text ?? string.Empty;
        profile.EnforceSegmentOrder = ValidationProfileOrderCheckBox.IsChecked == true;
        profile.AllowUnknownSegments = ValidationProfileAllowUnknownCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Decodes the file bytes with the encoding chosen for the sender, normalizes the HL7 text and
    /// converts segment separators to line breaks for the editor; the previous ACK is cleared so it
    /// cannot be mistaken for a reply to the new message.
    /// </summary>
    private void OpenHl7Button_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "HL7-Nachricht auswählen",
            Filter = "HL7-Nachrichten (*.hl7;*.txt)|*.hl7;*.txt|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var encoding = GetEncoding(SenderEncodingComboBox);
            string rawText = encoding.GetString(File.ReadAllBytes(dialog.FileName));
            SenderMessageTextBox.Text = ToEditorText(Hl7Parser.Normalize(rawText));
            SenderAckTextBox.Clear();
            SetStatus("HL7-Datei geladen: " + dialog.FileName);
            AppendLog("Datei geladen: " + dialog.FileName);
        }
        catch (Exception exception)
        {
            ShowError("Die HL7-Datei konnte nicht geladen werden.", exception);
        }
    }

    /// <summary>
    /// Thin async wrapper; the result of the send is not needed here.
    /// </summary>
    private async void SendHl7Button_Click(object sender, RoutedEventArgs e)
    {
        await SendCurrentMessageAsync(repeated: false);
    }

    /// <summary>
    /// Checks the input in a fixed order (message text, port, timeout, parsable MSH, host) and
    /// stops at the first failure with a message box. Only after all checks pass is the target
    /// remembered and a history entry added with an in-progress status; that entry is updated in
    /// place when the send ends. Returns true only when an acknowledgement arrived.
    /// </summary>
    private async Task<bool> SendCurrentMessageAsync(bool repeated)
    {
        if (string.IsNullOrWhiteSpace(SenderMessageTextBox.Text))
        {
            AppMessageBox.Show(this,
                "Bitte zuerst eine HL7-Nachricht auswählen oder eingeben.",
                "HL7 senden",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (!TryParsePort(SenderPortTextBox.Text, out int port))
        {
            AppMessageBox.Show(this,
                "Bitte einen gültigen Zielport zwischen 1 und 65535 eingeben.",
                "HL7 senden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // Unlike SaveSettings, no default is substituted here: a non-numeric timeout or one below
        // 1 blocks the send.
        if (!int.TryParse(SenderTimeoutTextBox.Text, out int timeoutSeconds) || timeoutSeconds < 1)
        {
            AppMessageBox.Show(this,
                "Bitte einen Timeout größer 0 Sekunden eingeben.",
                "HL7 senden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        Hl7MessageInfo messageInfo;
        try
        {
            // Parsing MSH before sending gives the history entry its message type and control Id
            // and rejects text without a usable header.
            messageInfo = Hl7Parser.ParseMessageInfo(SenderMessageTextBox.Text);
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(this,
                "Die Nachricht enthält kein auswertbares MSH-Segment.\n\n" + exception.Message,
                "HL7 prüfen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        string host = SenderHostTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(host))
        {
            AppMessageBox.Show(this, "Bitte einen Zielhost eingeben.", "HL7 senden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Remembering the target also saves all settings, so this happens before the send and even
        // if it later fails.
        RememberSenderTarget(host, port);
        var encoding = GetEncoding(SenderEncodingComboBox);
        DateTime startedAt = DateTime.Now;
        // The entry stores the normalized message and host, port and encoding separately, which is
        // what CanRepeatHistoryEntry and HistoryRepeatButton_Click need to resend it.
        MessageHistoryEntry historyEntry = new MessageHistoryEntry
        {
            Timestamp = startedAt,
            Direction = "Gesendet",
            Endpoint = host + ":" + port,
            Host = host,
            Port = port,
            EncodingName = GetComboBoxValue(SenderEncodingComboBox, "UTF-8"),
            MessageType = FormatMessageType(messageInfo),
            ControlId = messageInfo.MessageControlId,
            RawMessage = Hl7Parser.Normalize(SenderMessageTextBox.Text),
            Status = repeated ? "Wiederholung wird gesendet" : "Wird gesendet"
        };
        AddHistoryEntry(historyEntry);
        SetSendingState(true);
        SenderAckTextBox.Clear();
        // A new token source per send; its non-null value marks the send as in progress for the
        // history buttons and lets Window_Closing cancel it.
        _sendCancellationTokenSource = new CancellationTokenSource();
        SetStatus(repeated ? "Sende HL7-Nachricht erneut ..." : "Sende HL7-Nachricht ...");
        AppendLog((repeated ? "Wiederhole" : "Sende") + " MLLP an " + host + ":" + port + ".");

        try
        {
            SendResult result = await _sender.SendAsync(host,
                                                        port,
                                                        SenderMessageTextBox.Text,
                                                        encoding,
                                                        TimeSpan.FromSeconds(timeoutSeconds),
                                                        _sendCancellationTokenSource.Token);

            SenderAckTextBox.Text = ToEditorText(result.Acknowledgement);
            historyEntry.AckMessage = result.Acknowledgement;
            historyEntry.DurationMilliseconds = result.RoundtripTime.TotalMilliseconds;
            historyEntry.Status = repeated ? "Wiederholung erfolgreich" : "ACK empfangen";
            // The stored ACK code is MSA-1 of the reply, for example "AA" from "MSA|AA|123".
            historyEntry.AckCode = ExtractMsaAckCode(result.Acknowledgement);
            SetStatus("ACK empfangen nach " + result.RoundtripTime.TotalMilliseconds.ToString("0") + " ms");
            AppendLog("ACK empfangen nach " + result.RoundtripTime.TotalMilliseconds.ToString("0") + " ms.");
            UpdateHistoryDetailsIfSelected(historyEntry);
            return true;
        }
        catch (OperationCanceledException)
        {
            historyEntry.DurationMilliseconds = (DateTime.Now - startedAt).TotalMilliseconds;
            historyEntry.Status = "Abgebrochen";
            SetStatus("Senden abgebrochen.");
            AppendLog("Senden abgebrochen.");
            return false;
        }
        catch (Exception exception)
        {
            historyEntry.DurationMilliseconds = (DateTime.Now - startedAt).TotalMilliseconds;
            historyEntry.Status = "Fehler: " + exception.Message;
            UpdateHistoryDetailsIfSelected(historyEntry);
            ShowError("Die HL7-Nachricht konnte nicht per MLLP übertragen werden.", exception);
            return false;
        }
        finally
        {
            _sendCancellationTokenSource?.Dispose();
            _sendCancellationTokenSource = null;
            SetSendingState(isSending: false);
        }
    }

    /// <summary>
    /// Shows the progress panel and disables the sender buttons during a send; the repeat button
    /// additionally requires a repeatable history entry to be selected.
    /// </summary>
    private void SetSendingState(bool isSending)
    {
        SendProgressPanel.Visibility = isSending ? Visibility.Visible : Visibility.Collapsed;
        SendHl7Button.IsEnabled = !isSending;
        OpenHl7Button.IsEnabled = !isSending;
        ClearSenderButton.IsEnabled = !isSending;
        HistoryRepeatButton.IsEnabled = !isSending && CanRepeatHistoryEntry(HistoryGrid.SelectedItem as MessageHistoryEntry);
    }
    private void ClearSenderButton_Click(object sender, RoutedEventArgs e)
    {
        SenderMessageTextBox.Clear();
        SenderAckTextBox.Clear();
    }

    private void SenderMessageTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateSenderMllpPreview();
    }

    private void SenderEncodingComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSenderMllpPreview();
    }

    /// <summary>
    /// Returns early while the named controls are not all assigned, since text and selection events
    /// can fire while InitializeComponent is still building the window. Shows the frame with
    /// visible control characters and the hex dump of the bytes in the chosen encoding; a
    /// formatting error appears as preview text instead of a dialog.
    /// </summary>
    private void UpdateSenderMllpPreview()
    {
        if (SenderMllpPreviewTextBox is null || SenderHexTextBox is null || SenderMessageTextBox is null)
        {
            return;
        }

        string text = SenderMessageTextBox.Text;

        if (string.IsNullOrWhiteSpace(text))
        {
            SenderMllpPreviewTextBox.Text = string.Empty;
            SenderHexTextBox.Text = string.Empty;
            return;
        }

        try
        {
            SenderMllpPreviewTextBox.Text = MllpProtocol.ToVisibleFrame(text);
            SenderHexTextBox.Text = HexFormatter.FormatMllpFrame(text, GetEncoding(SenderEncodingComboBox));
        }
        catch (Exception exception)
        {
            SenderMllpPreviewTextBox.Text = "Vorschau nicht verfügbar: " + exception.Message;
            SenderHexTextBox.Text = string.Empty;
        }
    }

    /// <summary>
    /// Checks in order: valid port, no listener already on that port, no running proxy on that
    /// port, valid ACK delay and timeout, valid ACK rules. The listener is configured from the
    /// current UI and its events are attached before Start, so nothing raised during start is
    /// missed.
    /// </summary>
    private void StartListenerButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParsePort(ListenerPortTextBox.Text, out int port))
        {
            AppMessageBox.Show(this,
                "Bitte einen gültigen Listener-Port zwischen 1 und 65535 eingeben.",
                "Listener",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (_listeners.ContainsKey(port))
        {
            AppMessageBox.Show(this,
                "Auf Port " + port + " läuft bereits ein Listener.",
                "Listener",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (_proxy.IsRunning && _proxy.ListenPort == port)
        {
            AppMessageBox.Show(this,
                "Port " + port + " wird bereits vom MLLP-Proxy verwendet.",
                "Listener",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!TryReadAckSettings(out int automaticDelay, out int manualTimeout))
        {
            return;
        }

        if (!ValidateAckRules())
        {
            return;
        }

        var listener = new MllpListener
        {
            AutoAckEnabled = AutoAckCheckBox.IsChecked == true,
            AutomaticAckCode = NormalizeAckCode(GetComboBoxValue(AckCodeComboBox, "AA")),
            AutomaticAckDelayMilliseconds = automaticDelay,
            ManualAckTimeoutSeconds = manualTimeout
        };

        // Rules are passed in normalized form, including disabled ones with their flag.
        listener.SetAckRules(GetNormalizedAckRules());
        listener.MessageReceived += Listener_MessageReceived;
        listener.MessageUpdated += Listener_MessageUpdated;
        listener.Log += Listener_Log;

        try
        {
            var encoding = GetEncoding(ListenerEncodingComboBox);
            listener.Start(port, encoding);
            // The listener is recorded only after Start succeeds, so a failed start leaves no
            // entry behind.
            _listeners.Add(port, listener);

            var listenerInfo = new ActiveListenerInfo
            {
                Id = Guid.NewGuid(),
                Port = port,
                EncodingName = GetComboBoxValue(ListenerEncodingComboBox, "UTF-8"),
                StartedAt = DateTime.Now,
                Status = "Lauscht auf 0.0.0.0:" + port
            };

            _activeListeners.Add(listenerInfo);
            ActiveListenersGrid.SelectedItem = listenerInfo;
            UpdateListenerUiState();
            SetStatus("MLLP-Listener auf Port " + port + " gestartet.");
        }
        catch (Exception exception)
        {
            listener.Dispose();
            ShowError("Der MLLP-Listener konnte nicht gestartet werden.", exception);
        }
    }

    /// <summary>
    /// Stops the listener of the selected grid row, identified by its port.
    /// </summary>
    private async void StopSelectedListenerButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveListenersGrid.SelectedItem is ActiveListenerInfo listenerInfo)
        {
            await StopListenerAsync(listenerInfo.Port);
        }
    }

    private async void StopAllListenersButton_Click(object sender, RoutedEventArgs e)
    {
        await StopAllListenersAsync();
    }

    /// <summary>
    /// Unknown ports are ignored. A failing StopAsync is only logged; the finally block still
    /// disposes the listener, removes it from the dictionary and the grid, refreshes the buttons
    /// and reports the port as stopped.
    /// </summary>
    private async Task StopListenerAsync(int port)
    {
        if (!_listeners.TryGetValue(port, out MllpListener? listener))
        {
            return;
        }

        try
        {
            await listener.StopAsync();
        }
        catch (Exception exception)
        {
            AppendLog("Fehler beim Stoppen des Listeners auf Port " + port + ": " + exception.Message);
        }
        finally
        {
            listener.Dispose();
            _listeners.Remove(port);

            ActiveListenerInfo? listenerInfo = _activeListeners.FirstOrDefault(x => x.Port == port);

            if (listenerInfo != null)
            {
                _activeListeners.Remove(listenerInfo);
            }

            UpdateListenerUiState();
            SetStatus("MLLP-Listener auf Port " + port + " gestoppt.");
        }
    }

    /// <summary>
    /// The keys are copied first because StopListenerAsync removes entries from the dictionary,
    /// which would break enumerating it directly; listeners are stopped one after another.
    /// </summary>
    private async Task StopAllListenersAsync()
    {
        int[] ports = _listeners.Keys.ToArray();

        foreach (int port in ports)
        {
            await StopListenerAsync(port);
        }
    }

    private void ActiveListenersGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateListenerUiState();
    }

    /// <summary>
    /// The work is queued onto the UI thread, where the bound collections and controls are touched.
    /// The message is inserted at the top, the list trimmed to the cap, the message selected and
    /// shown, and a history entry with SourceMessageId is added and indexed so later updates reach
    /// it.
    /// </summary>
    private void Listener_MessageReceived(ReceivedHl7Message message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _receivedMessages.Insert(0, message);

            while (_receivedMessages.Count > MaxHistoryEntries)
            {
                _receivedMessages.RemoveAt(_receivedMessages.Count - 1);
            }

            // Setting SelectedItem also raises ReceivedMessagesGrid_SelectionChanged, which
            // refreshes the same details and buttons.
            ReceivedMessagesGrid.SelectedItem = message;
            ReceivedMessagesGrid.ScrollIntoView(message);
            UpdateSelectedMessage(message);

            var historyEntry = new MessageHistoryEntry
            {
                Timestamp = message.ReceivedAt,
                Direction = "Empfangen",
                Endpoint = message.RemoteEndpoint + " → :" + message.ListenerPort,
                ListenerPort = message.ListenerPort,
                EncodingName = message.EncodingName,
                MessageType = message.DisplayMessageType,
                ControlId = message.ControlId,
                RawMessage = message.RawMessage,
                AckCode = message.AckCode,
                AckMessage = message.AckMessage,
                Status = message.Status,
                SourceMessageId = message.Id
            };

            _receivedHistoryIndex[message.Id] = historyEntry;
            AddHistoryEntry(historyEntry);

            UpdateManualAckButton();
            UseReceivedInSenderButton.IsEnabled = true;
            UseReceivedInAnalyzerButton.IsEnabled = true;
        }));
    }
    /// <summary>
    /// Refreshes the detail panes only if the updated message is selected, and copies ACK code, ACK
    /// text and status onto its history entry if that entry still exists in the index.
    /// </summary>
    private void Listener_MessageUpdated(ReceivedHl7Message message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ReceivedMessagesGrid.SelectedItem == message)
            {
                UpdateSelectedMessage(message);
            }

            if (_receivedHistoryIndex.TryGetValue(message.Id, out MessageHistoryEntry? historyEntry))
            {
                historyEntry.AckCode = message.AckCode;
                historyEntry.AckMessage = message.AckMessage;
                historyEntry.Status = message.Status;
                UpdateHistoryDetailsIfSelected(historyEntry);
            }

            UpdateManualAckButton();
        }));
    }
    /// <summary>
    /// Queues log lines onto the UI thread, like the other listener events.
    /// </summary>
    private void Listener_Log(string message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AppendLog(message);
        }));
    }

    /// <summary>
    /// With no selection the detail panes are cleared and both transfer buttons disabled.
    /// </summary>
    private void ReceivedMessagesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ReceivedHl7Message? message = ReceivedMessagesGrid.SelectedItem as ReceivedHl7Message;
        UpdateSelectedMessage(message);
        UpdateManualAckButton();
        UseReceivedInSenderButton.IsEnabled = message != null;
        UseReceivedInAnalyzerButton.IsEnabled = message != null;
    }

    /// <summary>
    /// Shows the raw frame bytes as hex when the listener captured them, else re-encodes the
    /// message as an MLLP frame with the message's encoding name; the ACK hex pane stays empty when
    /// there is no ACK text.
    /// </summary>
    private void UpdateSelectedMessage(ReceivedHl7Message? message)
    {
        if (message is null)
        {
            ReceivedMessageTextBox.Text = string.Empty;
            ReceivedHexTextBox.Text = string.Empty;
            ListenerAckTextBox.Text = string.Empty;
            ListenerAckHexTextBox.Text = string.Empty;
            return;
        }

        ReceivedMessageTextBox.Text = ToEditorText(message.RawMessage);
        ReceivedHexTextBox.Text = message.RawFrameBytes is null
            ? HexFormatter.FormatMllpFrame(message.RawMessage, GetEncodingByName(message.EncodingName))
            : HexFormatter.Format(message.RawFrameBytes);
        ListenerAckTextBox.Text = ToEditorText(message.AckMessage);
        ListenerAckHexTextBox.Text = string.IsNullOrWhiteSpace(message.AckMessage)
            ? string.Empty
            : HexFormatter.FormatMllpFrame(message.AckMessage, GetEncodingByName(message.EncodingName));
    }

    /// <summary>
    /// Uses the ACK code currently selected in the combo box, not one stored with the message.
    /// CompletePendingAck returning false, or no listener holding a pending ACK, leads to an
    /// information message instead; the button state is re-evaluated afterwards on every path.
    /// </summary>
    private void SendManualAckButton_Click(object sender, RoutedEventArgs e)
    {
        if (ReceivedMessagesGrid.SelectedItem is not ReceivedHl7Message receivedMessage)
        {
            return;
        }

        string ackCode = NormalizeAckCode(GetComboBoxValue(AckCodeComboBox, "AA"));

        try
        {
            MllpListener? listener = FindListenerWithPendingAck(receivedMessage);

            if (listener != null && listener.CompletePendingAck(receivedMessage.Id, ackCode))
            {
                // Only the local status is set here; further changes to the message come through
                // Listener_MessageUpdated.
                receivedMessage.Status = "ACK angefordert";
                AppendLog("Manuelles ACK " + ackCode + " für MSH-10=" + receivedMessage.ControlId + " auf Port " + receivedMessage.ListenerPort + " angefordert.");
            }
            else
            {
                AppMessageBox.Show(this,
                    "Für die ausgewählte Nachricht wartet keine aktive Verbindung mehr auf ein manuelles ACK.",
                    "Manuelles ACK",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception exception)
        {
            ShowError("Das manuelle ACK konnte nicht ausgelöst werden.", exception);
        }

        UpdateManualAckButton();
    }

    /// <summary>
    /// Looks first at the listener on the port the message arrived on, then scans all running
    /// listeners for one still holding a pending ACK for that message Id; null when none does.
    /// </summary>
    private MllpListener? FindListenerWithPendingAck(ReceivedHl7Message message)
    {
        if (message == null)
        {
            return null;
        }

        if (_listeners.TryGetValue(message.ListenerPort, out MllpListener? sourceListener) &&
            sourceListener.HasPendingAck(message.Id))
        {
            return sourceListener;
        }

        return _listeners.Values.FirstOrDefault(l => l.HasPendingAck(message.Id));
    }

    private void UseReceivedInSenderButton_Click(object sender, RoutedEventArgs e)
    {
        if (ReceivedMessagesGrid.SelectedItem is not ReceivedHl7Message receivedMessage)
        {
            return;
        }

        LoadMessageIntoSender(receivedMessage.RawMessage, receivedMessage.EncodingName);
    }

    private void UseReceivedInAnalyzerButton_Click(object sender, RoutedEventArgs e)
    {
        if (ReceivedMessagesGrid.SelectedItem is not ReceivedHl7Message receivedMessage)
        {
            return;
        }

        // The tab is switched before the text is loaded into the analyzer.
        MainTabControl.SelectedItem = AnalyzerTab;
        SetAnalyzerMessage(receivedMessage.RawMessage, null);
        SetStatus("Empfangene Nachricht im HL7 Analyzer geöffnet.");
    }

    /// <summary>
    /// Two overloads exist because check-box and selection-change events use different handler
    /// signatures; both push the ACK settings to running listeners at once.
    /// </summary>
    private void ListenerAckSetting_Changed(object sender, RoutedEventArgs e)
    {
        ApplyLiveAckSettings();
        UpdateManualAckButton();
    }

    private void ListenerAckSetting_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyLiveAckSettings();
        UpdateManualAckButton();
    }

    /// <summary>
    /// Any text change wired to this handler re-applies the ACK settings to running listeners.
    /// </summary>
    private void ListenerAckTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyLiveAckSettings();
    }

    /// <summary>
    /// Pushes the current ACK settings to every running listener. Parsing is lenient, unlike
    /// TryReadAckSettings: unparsable text falls back to 0 ms delay and 300 s timeout, then bounds
    /// are applied, so "-5" becomes a 0 ms delay and "0" a 1 s timeout. Does nothing while no
    /// listener runs.
    /// </summary>
    private void ApplyLiveAckSettings()
    {
        if (_listeners.Count == 0)
        {
            return;
        }

        int automaticDelay = Math.Max(0, ParseIntOrDefault(AckDelayTextBox.Text, 0));
        int manualTimeout = Math.Max(1, ParseIntOrDefault(ManualAckTimeoutTextBox.Text, 300));
        string ackCode = NormalizeAckCode(GetComboBoxValue(AckCodeComboBox, "AA"));
        // The normalized rule list is built once and passed to every listener.
        IList<AckRule> ackRules = GetNormalizedAckRules();

        foreach (MllpListener listener in _listeners.Values)
        {
            listener.AutoAckEnabled = AutoAckCheckBox.IsChecked == true;
            listener.AutomaticAckCode = ackCode;
            listener.AutomaticAckDelayMilliseconds = automaticDelay;
            listener.ManualAckTimeoutSeconds = manualTimeout;
            listener.SetAckRules(ackRules);
        }
    }

    /// <summary>
    /// Strict reading used before a listener starts: the first invalid value shows a warning and
    /// returns false. The out values are meaningful only when the method returns true.
    /// </summary>
    private bool TryReadAckSettings(out int automaticDelay, out int manualTimeout)
    {
        automaticDelay = 0;
        manualTimeout = 300;

        if (!int.TryParse(AckDelayTextBox.Text, out automaticDelay) || automaticDelay < 0)
        {
            AppMessageBox.Show(this,
                "Bitte eine ACK-Verzögerung ab 0 Millisekunden eingeben.",
                "Listener",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        if (!int.TryParse(ManualAckTimeoutTextBox.Text, out manualTimeout) || manualTimeout < 1)
        {
            AppMessageBox.Show(this,
                "Bitte einen gültigen Timeout für manuelle ACKs eingeben.",
                "Listener",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only enabled rules are checked: each needs a pattern, a code that after trimming and
    /// upper-casing is AA, AE or AR (so " ae " passes), and a delay of at least 0. The first
    /// failing rule shows a warning and returns false.
    /// </summary>
    private bool ValidateAckRules()
    {
        foreach (AckRule rule in _ackRules.Where(r => r.IsEnabled))
        {
            if (string.IsNullOrWhiteSpace(rule.MessagePattern))
            {
                AppMessageBox.Show(this,
                    "Eine aktive Auto-ACK-Regel besitzt kein Nachrichtenmuster.",
                    "Auto-ACK-Regeln",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            string ackCode = NormalizeAckCode(rule.AckCode);

            if (ackCode != "AA" && ackCode != "AE" && ackCode != "AR")
            {
                AppMessageBox.Show(this,
                    "Ungültiger ACK-Code in Regel '" + rule.MessagePattern + "'. Erlaubt sind AA, AE und AR.",
                    "Auto-ACK-Regeln",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            if (rule.DelayMilliseconds < 0)
            {
                AppMessageBox.Show(this,
                    "Die Verzögerung der Regel '" + rule.MessagePattern + "' darf nicht negativ sein.",
                    "Auto-ACK-Regeln",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns fresh copies of all rules, enabled or not: blank pattern becomes "*", the ACK code
    /// is trimmed and upper-cased, negative delays become 0 and descriptions are trimmed. Codes are
    /// not checked against AA, AE or AR here.
    /// </summary>
    private IList<AckRule> GetNormalizedAckRules()
    {
        return _ackRules.Select(rule => new AckRule
        {
            IsEnabled = rule.IsEnabled,
            MessagePattern = string.IsNullOrWhiteSpace(rule.MessagePattern) ? "*" : rule.MessagePattern.Trim(),
            AckCode = NormalizeAckCode(rule.AckCode),
            DelayMilliseconds = Math.Max(0, rule.DelayMilliseconds),
            Description = rule.Description?.Trim() ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// Adds an enabled example rule and selects it so it can be edited in the grid.
    /// </summary>
    private void AddAckRuleButton_Click(object sender, RoutedEventArgs e)
    {
        AckRule rule = new AckRule
        {
            IsEnabled = true,
            MessagePattern = "ADT^A01",
            AckCode = "AA",
            DelayMilliseconds = 0,
            Description = string.Empty
        };

        AddAckRule(rule);
        AckRulesGrid.SelectedItem = rule;
        AckRulesGrid.ScrollIntoView(rule);
    }

    /// <summary>
    /// The handler is detached before removal so the removed rule no longer triggers updates, and
    /// the reduced rule set is pushed to running listeners.
    /// </summary>
    private void DeleteAckRuleButton_Click(object sender, RoutedEventArgs e)
    {
        if (AckRulesGrid.SelectedItem is not AckRule rule)
        {
            return;
        }

        rule.PropertyChanged -= AckRule_PropertyChanged;
        _ackRules.Remove(rule);
        ApplyLiveAckSettings();
    }

    /// <summary>
    /// Every rule in the collection is subscribed here; DeleteAckRuleButton_Click detaches the
    /// handler again.
    /// </summary>
    private void AddAckRule(AckRule rule)
    {
        rule.PropertyChanged += AckRule_PropertyChanged;
        _ackRules.Add(rule);
    }

    /// <summary>
    /// Any property change of a rule, such as an edit in the grid, re-applies all ACK settings to
    /// running listeners.
    /// </summary>
    private void AckRule_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        ApplyLiveAckSettings();
    }

    /// <summary>
    /// Enabled only when a received message is selected and some running listener still holds a
    /// pending ACK for it.
    /// </summary>
    private void UpdateManualAckButton()
    {
        ReceivedHl7Message? selected = ReceivedMessagesGrid.SelectedItem as ReceivedHl7Message;
        SendManualAckButton.IsEnabled = selected != null && FindListenerWithPendingAck(selected) != null;
    }

    /// <summary>
    /// The null check covers calls before the named controls exist. The status text distinguishes
    /// none, one and several active listeners.
    /// </summary>
    private void UpdateListenerUiState()
    {
        if (StopSelectedListenerButton is null)
        {
            return;
        }

        StopSelectedListenerButton.IsEnabled = ActiveListenersGrid.SelectedItem is ActiveListenerInfo;
        StopAllListenersButton.IsEnabled = _listeners.Count > 0;
        ListenerStatusTextBlock.Text = _listeners.Count == 0
            ? "Keine aktiven Listener"
            : _listeners.Count == 1
                ? "1 aktiver Listener"
                : _listeners.Count + " aktive Listener";

        UpdateManualAckButton();
    }

    /// <summary>
    /// Does nothing while the proxy runs. Checks listen port, target port, target host, timeout,
    /// and that no ordinary listener holds the listen port, stopping at the first failure; a
    /// listener start checks the opposite clash with the proxy.
    /// </summary>
    private void StartProxyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_proxy.IsRunning)
        {
            return;
        }

        if (!TryParsePort(ProxyListenPortTextBox.Text, out int listenPort))
        {
            AppMessageBox.Show(this,
                "Bitte einen gültigen lokalen Proxy-Port zwischen 1 und 65535 eingeben.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!TryParsePort(ProxyTargetPortTextBox.Text, out int targetPort))
        {
            AppMessageBox.Show(this,
                "Bitte einen gültigen Zielport zwischen 1 und 65535 eingeben.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string targetHost = ProxyTargetHostTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(targetHost))
        {
            AppMessageBox.Show(this,
                "Bitte einen Zielhost für den Proxy eingeben.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(ProxyTimeoutTextBox.Text, out int timeoutSeconds) || timeoutSeconds < 1)
        {
            AppMessageBox.Show(this,
                "Bitte einen Proxy-Timeout ab 1 Sekunde eingeben.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (_listeners.ContainsKey(listenPort))
        {
            AppMessageBox.Show(this,
                "Auf Port " + listenPort + " läuft bereits ein normaler MLLP-Listener.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            _proxy.Start(
                listenPort,
                targetHost,
                targetPort,
                GetEncoding(ProxyEncodingComboBox),
                TimeSpan.FromSeconds(timeoutSeconds));

            SetStatus("MLLP-Proxy auf Port " + listenPort + " gestartet.");
            UpdateProxyUiState();
        }
        catch (Exception exception)
        {
            ShowError("Der MLLP-Proxy konnte nicht gestartet werden.", exception);
        }
    }

    private async void StopProxyButton_Click(object sender, RoutedEventArgs e)
    {
        await StopProxyAsync();
    }

    /// <summary>
    /// Returns at once when the proxy is not running, so Window_Closing can call it
    /// unconditionally. Errors while stopping are only logged, and the UI state is refreshed on
    /// every path.
    /// </summary>
    private async Task StopProxyAsync()
    {
        if (!_proxy.IsRunning)
        {
            return;
        }

        try
        {
            await _proxy.StopAsync();
            SetStatus("MLLP-Proxy gestoppt.");
        }
        catch (Exception exception)
        {
            AppendLog("Fehler beim Stoppen des MLLP-Proxys: " + exception.Message);
        }
        finally
        {
            UpdateProxyUiState();
        }
    }

    /// <summary>
    /// Queued onto the UI thread: the entry goes to the top, the list is trimmed to the cap, and
    /// the new entry is selected only when nothing is selected and it carries a payload, so an
    /// existing selection is not moved by incoming traffic.
    /// </summary>
    private void Proxy_PayloadTransferred(ProxyPayloadEntry entry)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _proxyPayloads.Insert(0, entry);

            while (_proxyPayloads.Count > MaxHistoryEntries)
            {
                _proxyPayloads.RemoveAt(_proxyPayloads.Count - 1);
            }

            if (ProxyPayloadsGrid.SelectedItem == null &&
                !string.IsNullOrWhiteSpace(entry.Payload))
            {
                ProxyPayloadsGrid.SelectedItem = entry;
            }

            UpdateProxyUiState();
        }));
    }

    private void Proxy_Log(string message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AppendLog("Proxy: " + message);
        }));
    }

    /// <summary>
    /// State changes, such as a different session count, only refresh the proxy controls on the UI
    /// thread.
    /// </summary>
    private void Proxy_StateChanged()
    {
        Dispatcher.BeginInvoke(new Action(UpdateProxyUiState));
    }

    /// <summary>
    /// Locks the configuration inputs while the proxy runs, colours the status dot from the window
    /// resources and shows listen port, target and active session count. The two transfer buttons
    /// need a selected entry with a non-blank payload.
    /// </summary>
    private void UpdateProxyUiState()
    {
        if (StartProxyButton is null)
        {
            return;
        }

        bool running = _proxy.IsRunning;

        StartProxyButton.IsEnabled = !running;
        StopProxyButton.IsEnabled = running;
        ProxyListenPortTextBox.IsEnabled = !running;
        ProxyTargetHostTextBox.IsEnabled = !running;
        ProxyTargetPortTextBox.IsEnabled = !running;
        ProxyTimeoutTextBox.IsEnabled = !running;
        ProxyEncodingComboBox.IsEnabled = !running;

        ProxyStatusDot.Fill = (System.Windows.Media.Brush)FindResource(running ? "SuccessBrush" : "MutedTextBrush");
        ProxyStatusTextBlock.Text = running
            ? "Aktiv: :" + _proxy.ListenPort + " → " + _proxy.TargetHost + ":" + _proxy.TargetPort + " · Sessions: " + _proxy.ActiveSessions
            : "Proxy gestoppt";

        // The null-conditional access covers calls made before the grid exists.
        ProxyPayloadEntry? selected = ProxyPayloadsGrid?.SelectedItem as ProxyPayloadEntry;
        bool payloadAvailable = selected != null && !string.IsNullOrWhiteSpace(selected.Payload);

        ProxyUseInSenderButton.IsEnabled = payloadAvailable;
        ProxyUseInAnalyzerButton.IsEnabled = payloadAvailable;
    }

    /// <summary>
    /// Shows payload text and MLLP hex of the selected entry, or clears both panes.
    /// </summary>
    private void ProxyPayloadsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ProxyPayloadEntry? selected = ProxyPayloadsGrid.SelectedItem as ProxyPayloadEntry;

        ProxyPayloadTextBox.Text = selected == null ? string.Empty : ToEditorText(selected.Payload);
        ProxyPayloadHexTextBox.Text = selected == null ? string.Empty : selected.FrameHex;

        UpdateProxyUiState();
    }

    /// <summary>
    /// Clearing the list also clears the detail panes, since the grid selection disappears with the
    /// items.
    /// </summary>
    private void ClearProxyPayloadsButton_Click(object sender, RoutedEventArgs e)
    {
        _proxyPayloads.Clear();

        ProxyPayloadTextBox.Text = string.Empty;
        ProxyPayloadHexTextBox.Text = string.Empty;

        UpdateProxyUiState();
        SetStatus("Proxy-Payloadliste geleert.");
    }

    /// <summary>
    /// Writes all payloads oldest first, whatever their order in the grid, as text blocks with
    /// time, direction, session, endpoints, MSH-9, MSH-10, byte count, round-trip time when known,
    /// status, payload and hex. The file is UTF-8 without a byte order mark.
    /// </summary>
    private void ExportProxyPayloadsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_proxyPayloads.Count == 0)
        {
            AppMessageBox.Show(this,
                "Es sind keine Proxy-Payloads zum Exportieren vorhanden.",
                "MLLP Proxy",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Proxy-Payloadprotokoll exportieren",
            Filter = "Textprotokoll (*.log)|*.log|Textdatei (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
            DefaultExt = ".log",
            FileName = "HL7-MLLP-Tool-Proxy-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var lines = new StringBuilder();
            // The application version in the header uses the same '+'-stripped text as the title
            // bar.
            lines.AppendLine("HL7 MLLP Tool " + GetApplicationVersion() + " – MLLP Proxy Payload Log");
            lines.AppendLine("Export: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            lines.AppendLine(new string('=', 88));
            lines.AppendLine();

            foreach (ProxyPayloadEntry entry in _proxyPayloads.OrderBy(p => p.Timestamp))
            {
                lines.AppendLine(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + entry.Direction +
                                 "  Session=" + entry.SessionText);

                lines.AppendLine("Client: " + entry.ClientEndpoint + "  Ziel: " + entry.TargetEndpoint);
                lines.AppendLine("MSH-9: " + entry.MessageType +
                                 "  MSH-10: " + entry.ControlId +
                                 "  Bytes: " + entry.ByteCount +
                                 (entry.RoundtripMilliseconds.HasValue
                                     ? "  RTT: " + entry.RoundtripMilliseconds.Value + " ms"
                                     : string.Empty));

                lines.AppendLine("Status: " + entry.Status);

                if (!string.IsNullOrWhiteSpace(entry.Payload))
                {
                    lines.AppendLine("--- HL7 Payload ---");
                    lines.AppendLine(ToEditorText(entry.Payload));
                }

                if (!string.IsNullOrWhiteSpace(entry.FrameHex))
                {
                    lines.AppendLine("--- MLLP Hex ---");
                    lines.AppendLine(entry.FrameHex.TrimEnd());
                }

                lines.AppendLine(new string('-', 88));
                lines.AppendLine();
            }

            File.WriteAllText(dialog.FileName, lines.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            AppendLog("Proxy-Payloadprotokoll exportiert: " + dialog.FileName);
            SetStatus("Proxy-Payloadprotokoll exportiert.");
        }
        catch (Exception exception)
        {
            ShowError("Das Proxy-Payloadprotokoll konnte nicht exportiert werden.", exception);
        }
    }

    /// <summary>
    /// Ignores entries without a payload; the button state in UpdateProxyUiState uses the same
    /// condition.
    /// </summary>
    private void ProxyUseInSenderButton_Click(object sender, RoutedEventArgs e)
    {
        ProxyPayloadEntry? selected = ProxyPayloadsGrid.SelectedItem as ProxyPayloadEntry;

        if (selected == null || string.IsNullOrWhiteSpace(selected.Payload))
        {
            return;
        }

        SenderMessageTextBox.Text = ToEditorText(selected.Payload);
        MainTabControl.SelectedItem = SenderTab;
        SetStatus("Proxy-Payload in den Sender übernommen.");
    }

    private void ProxyUseInAnalyzerButton_Click(object sender, RoutedEventArgs e)
    {
        ProxyPayloadEntry? selected = ProxyPayloadsGrid.SelectedItem as ProxyPayloadEntry;

        if (selected == null || string.IsNullOrWhiteSpace(selected.Payload))
        {
            return;
        }

        SetAnalyzerMessage(selected.Payload, null);
        MainTabControl.SelectedItem = AnalyzerTab;
        SetStatus("Proxy-Payload im Analyzer geöffnet.");
    }
    private void HistoryGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateHistorySelection();
    }

    /// <summary>
    /// Every control is null-checked because this runs from the constructor and from selection
    /// events that may fire early. The repeat button needs no send in progress and a repeatable
    /// entry; with a selection, message and ACK are shown as text and as MLLP hex frames, both
    /// using the entry's encoding name.
    /// </summary>
    private void UpdateHistorySelection()
    {
        MessageHistoryEntry? selected = HistoryGrid == null ? null : HistoryGrid.SelectedItem as MessageHistoryEntry;

        if (HistoryUseInSenderButton != null)
        {
            HistoryUseInSenderButton.IsEnabled = selected != null && !string.IsNullOrWhiteSpace(selected.RawMessage);
        }

        if (HistoryUseInAnalyzerButton != null)
        {
            HistoryUseInAnalyzerButton.IsEnabled = selected != null && !string.IsNullOrWhiteSpace(selected.RawMessage);
        }

        if (HistoryDeleteButton != null)
        {
            HistoryDeleteButton.IsEnabled = selected != null;
        }

        if (HistoryRepeatButton != null)
        {
            HistoryRepeatButton.IsEnabled = _sendCancellationTokenSource == null && CanRepeatHistoryEntry(selected);
        }

        if (selected == null)
        {
            if (HistoryMessageTextBox != null)
            {
                HistoryMessageTextBox.Text = string.Empty;
            }

            if (HistoryMessageHexTextBox != null)
            {
                HistoryMessageHexTextBox.Text = string.Empty;
            }

            if (HistoryAckTextBox != null)
            {
                HistoryAckTextBox.Text = string.Empty;
            }

            if (HistoryAckHexTextBox != null)
            {
                HistoryAckHexTextBox.Text = string.Empty;
            }

            return;
        }

        var encoding = GetEncodingByName(selected.EncodingName);

        HistoryMessageTextBox.Text = ToEditorText(selected.RawMessage);
        HistoryAckTextBox.Text = ToEditorText(selected.AckMessage);
        HistoryMessageHexTextBox.Text = string.IsNullOrWhiteSpace(selected.RawMessage)
            ? string.Empty
            : HexFormatter.FormatMllpFrame(selected.RawMessage, encoding);
        HistoryAckHexTextBox.Text = string.IsNullOrWhiteSpace(selected.AckMessage)
            ? string.Empty
            : HexFormatter.FormatMllpFrame(selected.AckMessage, encoding);
    }

    /// <summary>
    /// Keeps the detail panes current when an entry changes after a send or an ACK update, without
    /// touching them for entries that are not selected.
    /// </summary>
    private void UpdateHistoryDetailsIfSelected(MessageHistoryEntry entry)
    {
        if (HistoryGrid.SelectedItem == entry)
        {
            UpdateHistorySelection();
        }
    }

    /// <summary>
    /// Only sent entries (direction "Gesendet", case-insensitive) with a host, a port from 1 to
    /// 65535 and a message can be repeated; received entries never qualify.
    /// </summary>
    private static bool CanRepeatHistoryEntry(MessageHistoryEntry? entry)
    {
        return entry != null &&
               string.Equals(entry.Direction, "Gesendet", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(entry.Host) &&
               entry.Port >= 1 && entry.Port <= 65535 &&
               !string.IsNullOrWhiteSpace(entry.RawMessage);
    }

    /// <summary>
    /// Copies host, port, encoding and message of the entry into the sender and sends them as a
    /// repeat, which creates a new history entry instead of updating the old one.
    /// </summary>
    private async void HistoryRepeatButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not MessageHistoryEntry entry || !CanRepeatHistoryEntry(entry))
        {
            return;
        }

        SenderHostTextBox.Text = entry.Host;
        SenderPortTextBox.Text = entry.Port.ToString();
        SetComboBoxValue(SenderEncodingComboBox, entry.EncodingName, "UTF-8");
        SenderMessageTextBox.Text = ToEditorText(entry.RawMessage);
        MainTabControl.SelectedItem = SenderTab;
        await SendCurrentMessageAsync(repeated: true);
    }

    private void HistoryUseInSenderButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not MessageHistoryEntry entry)
        {
            return;
        }

        LoadMessageIntoSender(entry.RawMessage, entry.EncodingName);
    }

    private void HistoryUseInAnalyzerButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not MessageHistoryEntry entry || string.IsNullOrWhiteSpace(entry.RawMessage))
        {
            return;
        }

        MainTabControl.SelectedItem = AnalyzerTab;
        SetAnalyzerMessage(entry.RawMessage, null);
        SetStatus("Historiennachricht im HL7 Analyzer geöffnet.");
    }

    /// <summary>
    /// The encoding selection changes only when a name is given; SetComboBoxValue maps names such
    /// as "us-ascii" and "utf-8" to the combo box labels. The previous ACK is cleared.
    /// </summary>
    private void LoadMessageIntoSender(string message, string encodingName)
    {
        SenderMessageTextBox.Text = ToEditorText(message);
        SenderAckTextBox.Clear();

        if (!string.IsNullOrWhiteSpace(encodingName))
        {
            SetComboBoxValue(SenderEncodingComboBox, encodingName, "UTF-8");
        }

        MainTabControl.SelectedItem = SenderTab;
        SenderMessageTextBox.Focus();
        SetStatus("Nachricht in den Sender übernommen.");
    }
    /// <summary>
    /// Removing the index mapping stops later ACK updates for the received message from targeting
    /// the deleted entry.
    /// </summary>
    private void HistoryDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not MessageHistoryEntry entry)
        {
            return;
        }

        if (entry.SourceMessageId != Guid.Empty)
        {
            _receivedHistoryIndex.Remove(entry.SourceMessageId);
        }

        _history.Remove(entry);
        UpdateHistorySelection();
    }

    /// <summary>
    /// The index is cleared together with the history so no mapping points to a removed entry.
    /// </summary>
    private void HistoryClearButton_Click(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        _receivedHistoryIndex.Clear();
        UpdateHistorySelection();
        SetStatus("Historie geleert.");
    }

    /// <summary>
    /// Exports all history entries to the chosen file through the history service.
    /// </summary>
    private void HistoryExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "MLLP-Historie exportieren",
            Filter = "HL7 MLLP Tool Historie (*.xml)|*.xml|XML-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*",
            DefaultExt = ".xml",
            FileName = "HL7-MLLP-Tool-History-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _historyService.Export(dialog.FileName, _history);
            SetStatus(_history.Count + " Historieneinträge exportiert.");
            AppendLog("Historie exportiert: " + dialog.FileName);
        }
        catch (Exception exception)
        {
            ShowError("Die Historie konnte nicht exportiert werden.", exception);
        }
    }

    /// <summary>
    /// Merges imported entries by Id: null entries are skipped, entries with an empty Id get a new
    /// one, and Ids already present, or seen earlier in the same file, are skipped. The merged list
    /// is sorted newest first and cut to the cap, so older entries, including just imported ones,
    /// can be dropped. Example: 1990 existing plus 30 new gives 2020, the 20 oldest are dropped,
    /// and the status still reports 30.
    /// </summary>
    private void HistoryImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "MLLP-Historie importieren",
            Filter = "HL7 MLLP Tool Historie (*.xml)|*.xml|XML-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            IList<MessageHistoryEntry> importedEntries = _historyService.Import(dialog.FileName);
            var existingIds = new HashSet<Guid>(_history.Select(h => h.Id));
            var mergedEntries = _history.ToList();
            int importedCount = 0;

            foreach (MessageHistoryEntry entry in importedEntries)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.Id == Guid.Empty)
                {
                    entry.Id = Guid.NewGuid();
                }

                if (existingIds.Contains(entry.Id))
                {
                    continue;
                }

                existingIds.Add(entry.Id);
                mergedEntries.Add(entry);
                importedCount++;
            }

            mergedEntries = mergedEntries
                .OrderByDescending(h => h.Timestamp)
                .Take(MaxHistoryEntries)
                .ToList();

            // The collection is refilled instead of replaced because the grid is bound to this
            // instance.
            _history.Clear();

            foreach (MessageHistoryEntry entry in mergedEntries)
            {
                _history.Add(entry);
            }

            SetStatus(importedCount + " Historieneinträge importiert.");
            AppendLog("Historie importiert: " + dialog.FileName + " (" + importedCount + " neue Einträge).");
        }
        catch (Exception exception)
        {
            ShowError("Die Historie konnte nicht importiert werden.", exception);
        }
    }

    /// <summary>
    /// New entries go to the top; each entry trimmed from the end also loses its mapping in the
    /// received-message index.
    /// </summary>
    private void AddHistoryEntry(MessageHistoryEntry entry)
    {
        _history.Insert(0, entry);

        while (_history.Count > MaxHistoryEntries)
        {
            MessageHistoryEntry removed = _history[_history.Count - 1];

            if (removed.SourceMessageId != Guid.Empty)
            {
                _receivedHistoryIndex.Remove(removed.SourceMessageId);
            }

            _history.RemoveAt(_history.Count - 1);
        }
    }
    /// <summary>
    /// The first pass saves profiles and settings (failures are only logged) and cancels a running
    /// send. If listeners or the proxy run, closing is cancelled before the first await, since WPF
    /// reads e.Cancel when the handler yields; after both are stopped the flag is set and Close
    /// runs again, which returns immediately at the flag check. Without servers the window closes
    /// directly.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_isClosingAfterServersStopped)
        {
            return;
        }

        try
        {
            SaveValidationProfiles();
            SaveSettings();
        }
        catch (Exception exception)
        {
            AppendLog("Einstellungen/Validierungsprofile konnten nicht gespeichert werden: " + exception.Message);
        }

        _sendCancellationTokenSource?.Cancel();

        if (_listeners.Count > 0 || _proxy.IsRunning)
        {
            e.Cancel = true;
            await StopAllListenersAsync();
            await StopProxyAsync();
            _isClosingAfterServersStopped = true;
            Close();
        }
    }

    /// <summary>
    /// Joins type and trigger event with '^', e.g. "ADT" and "A01" give "ADT^A01"; without a
    /// trigger event only the type is returned, and null yields an empty string.
    /// </summary>
    private static string FormatMessageType(Hl7MessageInfo info)
    {
        if (info == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(info.TriggerEvent))
        {
            return info.MessageType + "^" + info.TriggerEvent;
        }

        return info.MessageType;
    }

    /// <summary>
    /// Returns MSA-1 of the first segment that starts with "MSA" and is at least 4 characters long,
    /// using its fourth character as field separator. Example: "MSH|...\rMSA|AE|4711" returns "AE".
    /// An MSA segment with no field after the name yields an empty string, as do blank input and
    /// replies without MSA.
    /// </summary>
    private static string ExtractMsaAckCode(string acknowledgement)
    {
        if (string.IsNullOrWhiteSpace(acknowledgement))
        {
            return string.Empty;
        }

        string[] segments = Hl7Parser.Normalize(acknowledgement).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string segment in segments)
        {
            if (!segment.StartsWith("MSA", StringComparison.Ordinal) || segment.Length < 4)
            {
                continue;
            }

            char separator = segment[3];
            string[] fields = segment.Split(separator);

            if (fields.Length > 1)
            {
                return fields[1];
            }

            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts only integers from 1 to 65535; "0", "65536" and non-numeric text fail.
    /// </summary>
    private static bool TryParsePort(string text, out int port)
    {
        return int.TryParse(text, out port) && port >= 1 && port <= 65535;
    }

    /// <summary>
    /// Substitutes the default only for unparsable text; range limits are applied by the callers.
    /// </summary>
    private static int ParseIntOrDefault(string text, int defaultValue)
    {
        return int.TryParse(text, out int value) ? value : defaultValue;
    }

    private static Encoding GetEncoding(System.Windows.Controls.ComboBox comboBox)
    {
        return GetEncodingByName(GetComboBoxValue(comboBox, "UTF-8"));
    }

    /// <summary>
    /// "ASCII" or "us-ascii", case-insensitive, select ASCII; every other name, including blank or
    /// unknown ones, selects UTF-8 without byte order mark, created anew on each call.
    /// </summary>
    private static Encoding GetEncodingByName(string value)
    {
        if (string.Equals(value, "ASCII", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "us-ascii", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.ASCII;
        }

        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }

    /// <summary>
    /// Reads the label of a selected ComboBoxItem; any other selection, an empty content or no
    /// selection gives the default.
    /// </summary>
    private static string GetComboBoxValue(System.Windows.Controls.ComboBox comboBox, string defaultValue)
    {
        if (comboBox?.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Content != null)
        {
            return item.Content.ToString() ?? defaultValue;
        }

        return defaultValue;
    }

    /// <summary>
    /// Blank values take the fallback, and "us-ascii" and "utf-8" are mapped to the labels "ASCII"
    /// and "UTF-8" before a case-insensitive search of the items. Example: "us-ascii" selects the
    /// "ASCII" item. With no match the first item is selected.
    /// </summary>
    private static void SetComboBoxValue(System.Windows.Controls.ComboBox comboBox, string value, string fallback)
    {
        if (comboBox is null)
        {
            return;
        }

        string normalizedValue = string.IsNullOrWhiteSpace(value) ? fallback : value;

        if (string.Equals(normalizedValue, "us-ascii", StringComparison.OrdinalIgnoreCase))
        {
            normalizedValue = "ASCII";
        }
        else if (string.Equals(normalizedValue, "utf-8", StringComparison.OrdinalIgnoreCase))
        {
            normalizedValue = "UTF-8";
        }

        foreach (object itemObject in comboBox.Items)
        {
            if (itemObject is System.Windows.Controls.ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), normalizedValue, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Blank values become "AA", anything else is trimmed and upper-cased, e.g. " ae" becomes "AE";
    /// the result is not checked against the allowed codes.
    /// </summary>
    private static string NormalizeAckCode(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "AA" : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Turns each CR segment separator into Environment.NewLine for display and strips trailing
    /// line breaks, e.g. "MSH|..\rPID|..\r" shows as two lines with no empty line at the end. Null
    /// or empty input yields an empty string.
    /// </summary>
    private static string ToEditorText(string? hl7)
    {
        if (string.IsNullOrEmpty(hl7))
        {
            return string.Empty;
        }

        return hl7.Replace("\r", Environment.NewLine).TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Ignored while the choices are rebuilt. Otherwise the chosen profile Id is stored in
    /// _settings at once, saved with the next SaveSettings, and the current editor text is analyzed
    /// again when a document exists and the editor is not blank.
    /// </summary>
    private void AnalyzerValidationProfileComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingValidationProfileSelection)
        {
            return;
        }

        if (_settings != null)
        {
            _settings.SelectedValidationProfileId = GetSelectedValidationProfile()?.Id ?? string.Empty;
        }

        if (_analyzerDocument != null && !string.IsNullOrWhiteSpace(GetAnalyzerText()))
        {
            AnalyzeEditor(explicitRequest: false);
        }
    }

    /// <summary>
    /// Switches to the profile tab and selects the first profile when none is selected.
    /// </summary>
    private void AnalyzerManageProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        MainTabControl.SelectedItem = ValidationProfilesTab;

        if (ValidationProfilesGrid.SelectedItem == null && _validationProfiles.Count > 0)
        {
            ValidationProfilesGrid.SelectedItem = _validationProfiles[0];
        }
    }

    /// <summary>
    /// Issues with a negative segment index carry no position and are not navigated to; a length of
    /// at least 1 keeps the selection visible for zero-length issues.
    /// </summary>
    private void ValidationIssuesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ValidationIssuesGrid.SelectedItem is not Hl7ValidationIssue issue || issue.SegmentIndex < 0)
        {
            return;
        }

        NavigateAnalyzer(issue.SegmentIndex, issue.StartInSegment, Math.Max(1, issue.Length), syncTree: true);
    }

    /// <summary>
    /// Before another profile is shown, the editor values are written into the profile that was
    /// being edited and the grid is refreshed so a changed name appears; reselecting the same
    /// profile skips the save.
    /// </summary>
    private void ValidationProfilesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Hl7ValidationProfile? selected = ValidationProfilesGrid.SelectedItem as Hl7ValidationProfile;

        if (!ReferenceEquals(_profileEditorCurrent, selected))
        {
            SaveValidationProfileEditor(_profileEditorCurrent);
            ValidationProfilesGrid.Items.Refresh();
        }

        ShowValidationProfileEditor(selected);
    }

    /// <summary>
    /// The editor is saved first so unsaved edits to the current profile are kept. The new profile
    /// starts with one MSH rule requiring exactly one occurrence and is stored only when profiles
    /// are saved later.
    /// </summary>
    private void ValidationProfileNewButton_Click(object sender, RoutedEventArgs e)
    {
        SaveValidationProfileEditor(_profileEditorCurrent);

        var profile = new Hl7ValidationProfile
        {
            Name = "Neues HL7-Profil",
            Description = "Benutzerdefinierte Validierungsregeln",
            Hl7VersionPattern = "*",
            MessageTypePattern = "*",
            EnforceSegmentOrder = true,
            AllowUnknownSegments = true
        };

        profile.SegmentRules.Add(new Hl7SegmentRule
        {
            SegmentName = "MSH",
            DisplayName = "Message Header",
            MinOccurs = 1,
            MaxOccurs = 1
        });

        _validationProfiles.Add(profile);
        ValidationProfilesGrid.SelectedItem = profile;
        ValidationProfilesGrid.ScrollIntoView(profile);
        SetStatus("Neues Validierungsprofil angelegt.");
    }

    /// <summary>
    /// Saving the editor into the selected profile first makes the copy include edits not yet
    /// written back.
    /// </summary>
    private void ValidationProfileCopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (ValidationProfilesGrid.SelectedItem is not Hl7ValidationProfile selected)
        {
            return;
        }

        SaveValidationProfileEditor(selected);
        var copy = selected.Clone();
        _validationProfiles.Add(copy);
        ValidationProfilesGrid.SelectedItem = copy;
        ValidationProfilesGrid.ScrollIntoView(copy);
        SetStatus("Validierungsprofil kopiert.");
    }

    /// <summary>
    /// Asks for confirmation, removes the profile and clears _profileEditorCurrent so editor values
    /// are no longer written into the removed profile. The next profile is selected, or the editor
    /// is disabled when none remain, and the list is persisted at once, unlike new and copied
    /// profiles.
    /// </summary>
    private void ValidationProfileDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (ValidationProfilesGrid.SelectedItem is not Hl7ValidationProfile selected)
        {
            return;
        }

        var result = AppMessageBox.Show(this,
            "Validierungsprofil '" + selected.Name + "' wirklich löschen?",
            "Validierungsprofil löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _validationProfiles.Remove(selected);
        _profileEditorCurrent = null;
        if (_validationProfiles.Count > 0)
        {
            ValidationProfilesGrid.SelectedItem = _validationProfiles[0];
        }
        else
        {
            ShowValidationProfileEditor(null);
        }

        SaveValidationProfiles();
        SetStatus("Validierungsprofil gelöscht.");
    }

    /// <summary>
    /// An imported profile whose Id, compared case-insensitively, already exists gets a fresh Id in
    /// 32-digit form without hyphens, so both profiles stay distinct; the import is saved
    /// immediately.
    /// </summary>
    private void ValidationProfileImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "HL7-Validierungsprofil importieren",
            Filter = "HL7-Validierungsprofil (*.hl7profile.xml)|*.hl7profile.xml|XML-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            Hl7ValidationProfile imported = _hl7ValidationProfileService.Import(dialog.FileName);

            if (_validationProfiles.Any(p => string.Equals(p.Id, imported.Id, StringComparison.OrdinalIgnoreCase)))
            {
                imported.Id = Guid.NewGuid().ToString("N");
            }

            _validationProfiles.Add(imported);
            ValidationProfilesGrid.SelectedItem = imported;
            SaveValidationProfiles();
            SetStatus("Validierungsprofil importiert: " + imported.Name);
        }
        catch (Exception exception)
        {
            ShowError("Das Validierungsprofil konnte nicht importiert werden.", exception);
        }
    }

    /// <summary>
    /// Writes pending editor values into the profile before exporting it; the suggested file name
    /// is the profile name with invalid characters replaced.
    /// </summary>
    private void ValidationProfileExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (ValidationProfilesGrid.SelectedItem is not Hl7ValidationProfile selected)
        {
            AppMessageBox.Show(this, "Bitte zuerst ein Validierungsprofil auswählen.", "Validierungsprofile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SaveValidationProfileEditor(selected);
        var dialog = new SaveFileDialog
        {
            Title = "HL7-Validierungsprofil exportieren",
            Filter = "HL7-Validierungsprofil (*.hl7profile.xml)|*.hl7profile.xml|XML-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*",
            DefaultExt = ".hl7profile.xml",
            FileName = MakeSafeFileName(selected.Name) + ".hl7profile.xml"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _hl7ValidationProfileService.Export(selected, dialog.FileName);
            SetStatus("Validierungsprofil exportiert: " + dialog.FileName);
        }
        catch (Exception exception)
        {
            ShowError("Das Validierungsprofil konnte nicht exportiert werden.", exception);
        }
    }

    /// <summary>
    /// After saving, a loaded document is analyzed again so changed rules show up in the issues at
    /// once.
    /// </summary>
    private void ValidationProfilesSaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveValidationProfiles();
            SetStatus(_validationProfiles.Count + " Validierungsprofil(e) gespeichert.");

            if (_analyzerDocument != null)
            {
                AnalyzeEditor(explicitRequest: false);
            }
        }
        catch (Exception exception)
        {
            ShowError("Die Validierungsprofile konnten nicht gespeichert werden.", exception);
        }
    }

    /// <summary>
    /// Adds an optional placeholder segment rule (0 to 1 occurrences) to the edited profile and
    /// selects it for editing.
    /// </summary>
    private void ValidationSegmentAddButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileEditorCurrent == null)
        {
            return;
        }

        var rule = new Hl7SegmentRule
        {
            SegmentName = "SEG",
            DisplayName = "Benutzerdefiniertes Segment",
            MinOccurs = 0,
            MaxOccurs = 1
        };

        _profileEditorCurrent.SegmentRules.Add(rule);
        ValidationSegmentRulesGrid.SelectedItem = rule;
        ValidationSegmentRulesGrid.ScrollIntoView(rule);
    }

    /// <summary>
    /// Same as adding a segment rule, except the placeholder name starts with Z.
    /// </summary>
    private void ValidationZSegmentAddButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileEditorCurrent == null)
        {
            return;
        }

        var rule = new Hl7SegmentRule
        {
            SegmentName = "ZXX",
            DisplayName = "Benutzerdefiniertes Z-Segment",
            MinOccurs = 0,
            MaxOccurs = 1
        };

        _profileEditorCurrent.SegmentRules.Add(rule);
        ValidationSegmentRulesGrid.SelectedItem = rule;
        ValidationSegmentRulesGrid.ScrollIntoView(rule);
    }

    private void ValidationSegmentRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileEditorCurrent == null)
        {
            return;
        }

        if (ValidationSegmentRulesGrid.SelectedItem is Hl7SegmentRule rule)
        {
            _profileEditorCurrent.SegmentRules.Remove(rule);
        }
    }

    /// <summary>
    /// The new field rule uses the segment of the selected segment rule, or "ZXX" when none is
    /// selected or its name is blank, and starts as optional field 1 of type ST with one
    /// repetition.
    /// </summary>
    private void ValidationFieldAddButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileEditorCurrent == null)
        {
            return;
        }

        Hl7SegmentRule? selectedSegment = ValidationSegmentRulesGrid.SelectedItem as Hl7SegmentRule;
        string segmentName = selectedSegment == null || string.IsNullOrWhiteSpace(selectedSegment.SegmentName)
            ? "ZXX"
            : selectedSegment.SegmentName;

        var rule = new Hl7FieldRule
        {
            SegmentName = segmentName,
            FieldNumber = 1,
            Name = "Benutzerdefiniertes Feld",
            DataType = "ST",
            Required = false,
            MaxRepetitions = 1,
            MaxLength = 0
        };

        _profileEditorCurrent.FieldRules.Add(rule);
        ValidationFieldRulesGrid.SelectedItem = rule;
        ValidationFieldRulesGrid.ScrollIntoView(rule);
    }

    private void ValidationFieldRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileEditorCurrent == null)
        {
            return;
        }

        if (ValidationFieldRulesGrid.SelectedItem is Hl7FieldRule rule)
        {
            _profileEditorCurrent.FieldRules.Remove(rule);
        }
    }

    /// <summary>
    /// Blank names become "HL7-Profile"; each character not allowed in file names becomes '_', e.g.
    /// "ADT/Lab: v2" becomes "ADT_Lab_ v2".
    /// </summary>
    private static string MakeSafeFileName(string? value)
    {
        string result = string.IsNullOrWhiteSpace(value) ? "HL7-Profile" : value.Trim();

        foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(invalidCharacter, '_');
        }

        return result;
    }

    /// <summary>
    /// Opens the sender text in the analyzer; an empty sender only shows a message.
    /// </summary>
    private void AnalyzerLoadFromSenderButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SenderMessageTextBox.Text))
        {
            AppMessageBox.Show(this,
                "Im Sender befindet sich noch keine HL7-Nachricht.",
                "HL7 Analyzer",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        MainTabControl.SelectedItem = AnalyzerTab;
        SetAnalyzerMessage(SenderMessageTextBox.Text, null);
        SetStatus("Nachricht aus dem Sender in den HL7 Analyzer übernommen.");
    }

    /// <summary>
    /// Normalizes the analyzer text with the document parser, converts separators to line breaks
    /// for the sender and clears the old ACK.
    /// </summary>
    private void AnalyzerUseInSenderButton_Click(object sender, RoutedEventArgs e)
    {
        string text = GetAnalyzerText();

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string normalized = _hl7DocumentParser.NormalizeForEditor(text);
        SenderMessageTextBox.Text = ToEditorText(normalized);
        SenderAckTextBox.Clear();
        MainTabControl.SelectedItem = SenderTab;
        SenderMessageTextBox.Focus();
        SetStatus("Analysierte HL7-Nachricht in den Sender übernommen.");
    }

    private void AnalyzerAnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        AnalyzeEditor(explicitRequest: true);
    }

    /// <summary>
    /// Replaces the editor content with the parser's normalized form and analyzes it; blank text is
    /// left unchanged.
    /// </summary>
    private void AnalyzerNormalizeButton_Click(object sender, RoutedEventArgs e)
    {
        string text = GetAnalyzerText();

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        string normalized = _hl7DocumentParser.NormalizeForEditor(text);
        SetAnalyzerMessage(normalized, null);
        SetStatus("HL7-Nachricht formatiert und auf CR-Segmenttrennung normalisiert.");
    }

    /// <summary>
    /// Changes made by the code are ignored. Stop followed by Start resets the timer interval, so
    /// rapid typing keeps postponing the analysis.
    /// </summary>
    private void AnalyzerEditor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_analyzerUpdating)
        {
            return;
        }

        AnalyzerSummaryTextBlock.Text = "Änderungen – Analyse wird aktualisiert …";
        _analyzerAutoAnalyzeTimer.Stop();
        _analyzerAutoAnalyzeTimer.Start();
    }

    /// <summary>
    /// The timer is stopped so each burst of edits produces exactly one analysis.
    /// </summary>
    private void AnalyzerAutoAnalyzeTimer_Tick(object? sender, EventArgs e)
    {
        _analyzerAutoAnalyzeTimer.Stop();
        AnalyzeEditor(explicitRequest: false);
    }

    /// <summary>
    /// Maps the caret to a segment by its block index, relying on each segment being one top-level
    /// paragraph in order, as the other navigation helpers do. The deepest element under the caret,
    /// or the segment itself, is selected in the tree; the field editor is reloaded only when the
    /// field changes, so moving within one field does not overwrite text typed into the value box.
    /// </summary>
    private void AnalyzerEditor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_analyzerUpdating || _syncingAnalyzerSelection || _analyzerDocument == null)
        {
            return;
        }

        EditorCaretPosition position = GetAnalyzerCaretPosition();
        if (position.SegmentIndex < 0 || position.SegmentIndex >= _analyzerDocument.Segments.Count)
        {
            return;
        }

        Hl7Segment segment = _analyzerDocument.Segments[position.SegmentIndex];
        object? element = FindDeepestElement(segment, position.OffsetInSegment);

        if (element == null)
        {
            element = segment;
        }

        // Set so the Selected event raised by SelectTreeItemByTag is not turned back into an
        // editor navigation.
        _syncingAnalyzerSelection = true;
        try
        {
            SelectTreeItemByTag(element);
            Hl7Field? field = GetFieldFromElement(element);
            if (field != null && !ReferenceEquals(field, _analyzerSelectedField))
            {
                ShowSelectedField(field);
            }
        }
        finally
        {
            _syncingAnalyzerSelection = false;
        }
    }

    /// <summary>
    /// Uses e.OriginalSource because the bubbling event also reaches every ancestor item. The field
    /// editor shows the node's field, or is cleared for a segment node; the editor selection moves
    /// to the element without taking keyboard focus from the tree, and without syncing the tree,
    /// which is the source.
    /// </summary>
    private void AnalyzerTreeItem_Selected(object sender, RoutedEventArgs e)
    {
        if (_syncingAnalyzerSelection)
        {
            return;
        }

        if (e.OriginalSource is not System.Windows.Controls.TreeViewItem item)
        {
            return;
        }

        object? tag = item.Tag;
        Hl7Field? field = GetFieldFromElement(tag);
        ShowSelectedField(field);

        switch (tag)
        {
            case Hl7Component component:
                NavigateAnalyzer(component.Field.Segment.Index, component.StartInSegment, component.Length, syncTree: false, focusEditor: false);
                break;
            case Hl7Repetition repetition:
                NavigateAnalyzer(repetition.Field.Segment.Index, repetition.StartInSegment, repetition.Length, syncTree: false, focusEditor: false);
                break;
            case Hl7Field selectedField:
                NavigateAnalyzer(selectedField.Segment.Index, selectedField.StartInSegment, selectedField.Length, syncTree: false, focusEditor: false);
                break;
            case Hl7Segment segment:
                // A segment node selects its first three characters, the segment name, or fewer
                // when the raw text is shorter.
                NavigateAnalyzer(segment.Index, 0, Math.Min(3, segment.RawText.Length), syncTree: false, focusEditor: false);
                break;
        }
    }

    /// <summary>
    /// Same navigation as for validation issues, for parser issues shown in the analyzer grid.
    /// </summary>
    private void AnalyzerIssuesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AnalyzerIssuesGrid.SelectedItem is not Hl7ValidationIssue issue || issue.SegmentIndex < 0)
        {
            return;
        }

        NavigateAnalyzer(issue.SegmentIndex, issue.StartInSegment, Math.Max(1, issue.Length), syncTree: true);
    }

    /// <summary>
    /// The result's field is shown first; with tree syncing, NavigateAnalyzer then selects the
    /// deepest element at the start offset and may show that element's field instead.
    /// </summary>
    private void AnalyzerSearchResultsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AnalyzerSearchResultsGrid.SelectedItem is not Hl7SearchResult result)
        {
            return;
        }

        if (result.Field != null)
        {
            ShowSelectedField(result.Field);
        }

        NavigateAnalyzer(result.SegmentIndex, result.StartInSegment, Math.Max(1, result.Length), syncTree: true);
    }

    private void AnalyzerSearchButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteAnalyzerSearch();
    }

    /// <summary>
    /// Enter is marked handled so it starts the search without any other handling of the key.
    /// </summary>
    private void AnalyzerSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        ExecuteAnalyzerSearch();
    }

    /// <summary>
    /// Analyzes first so the search runs against the current editor text rather than a document
    /// from before the last edits. A single hit is selected at once, which navigates to it; the
    /// status reports the hit count and term.
    /// </summary>
    private void ExecuteAnalyzerSearch()
    {
        AnalyzeEditor(explicitRequest: false);
        _analyzerSearchResults.Clear();

        if (_analyzerDocument == null)
        {
            return;
        }

        string term = AnalyzerSearchTextBox.Text.Trim();

        foreach (Hl7SearchResult result in _hl7SearchService.Search(_analyzerDocument, term))
        {
            _analyzerSearchResults.Add(result);
        }

        if (_analyzerSearchResults.Count == 1)
        {
            AnalyzerSearchResultsGrid.SelectedItem = _analyzerSearchResults[0];
            AnalyzerSearchResultsGrid.ScrollIntoView(_analyzerSearchResults[0]);
        }

        SetStatus(_analyzerSearchResults.Count + " Treffer für '" + term + "'.");
    }

    /// <summary>
    /// Rejects editing the synthetic MSH-1, values with CR or LF, and values containing the field
    /// separator; component and repetition separators are allowed. Segment name, occurrence and
    /// number are read before the rewrite because SetAnalyzerMessage builds a new document, and the
    /// key is used to reselect the same field there.
    /// </summary>
    private void AnalyzerApplyFieldButton_Click(object sender, RoutedEventArgs e)
    {
        if (_analyzerDocument is null || _analyzerSelectedField is null)
        {
            return;
        }

        if (_analyzerSelectedField.IsSynthetic &&
            _analyzerSelectedField.Segment.Name == "MSH" &&
            _analyzerSelectedField.Number == 1)
        {
            AppMessageBox.Show(this,
                "MSH-1 ist der Feldseparator der gesamten Nachricht. Er kann im strukturierten Editor nicht isoliert geändert werden.",
                "HL7 Feldeditor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        string newValue = AnalyzerFieldValueTextBox.Text ?? string.Empty;

        if (newValue.IndexOf('\r') >= 0 || newValue.IndexOf('\n') >= 0)
        {
            AppMessageBox.Show(this,
                "Ein HL7-Feld darf keine Segmenttrennung enthalten.",
                "HL7 Feldeditor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (newValue.IndexOf(_analyzerDocument.FieldSeparator) >= 0)
        {
            AppMessageBox.Show(this,
                "Der Feldwert enthält den Feldseparator '" + _analyzerDocument.FieldSeparator +
                "'. Bitte Komponenten/Wiederholungen mit den dafür vorgesehenen HL7-Separatoren bearbeiten.",
                "HL7 Feldeditor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string segmentName = _analyzerSelectedField.Segment.Name;
        int occurrence = _analyzerSelectedField.Segment.Occurrence;
        int fieldNumber = _analyzerSelectedField.Number;

        try
        {
            // The editor builds the full message text with the new field value, which is then
            // parsed and displayed again.
            string updated = Hl7DocumentEditor.ReplaceFieldValue(_analyzerDocument, _analyzerSelectedField, newValue);
            SetAnalyzerMessage(updated, new FieldSelectionKey(segmentName, occurrence, fieldNumber));
            SetStatus(segmentName + "-" + fieldNumber + " aktualisiert.");
        }
        catch (Exception exception)
        {
            ShowError("Der Feldwert konnte nicht übernommen werden.", exception);
        }
    }

    /// <summary>
    /// Commits pending grid edits, joins the rows into one field value with the document's
    /// component and repetition separators, and runs it through the field apply path so the same
    /// checks apply.
    /// </summary>
    private void AnalyzerApplyComponentsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_analyzerDocument is null || _analyzerSelectedField is null)
        {
            return;
        }

        AnalyzerComponentsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        AnalyzerComponentsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

        string newValue = Hl7DocumentEditor.BuildValueFromComponentRows(
            _analyzerComponentRows,
            _analyzerDocument.ComponentSeparator,
            _analyzerDocument.RepetitionSeparator);

        AnalyzerFieldValueTextBox.Text = newValue;
        AnalyzerApplyFieldButton_Click(sender, e);
    }

    /// <summary>
    /// Stops a pending auto-analysis so it cannot parse stale text afterwards. The given text is
    /// parsed, validated, highlighted into the editor and shown while _analyzerUpdating blocks the
    /// editor events; the field selection is restored afterwards with tree syncing. Unlike
    /// AnalyzeEditor, the caret is not restored.
    /// </summary>
    private void SetAnalyzerMessage(string message, FieldSelectionKey? selection)
    {
        _analyzerAutoAnalyzeTimer.Stop();
        _analyzerUpdating = true;

        try
        {
            _analyzerDocument = _hl7DocumentParser.Parse(message);
            _analyzerValidationResult = _hl7ValidationService.Validate(_analyzerDocument, GetSelectedValidationProfile());
            _hl7SyntaxHighlighter.Apply(AnalyzerEditor, _analyzerDocument);
            RefreshAnalyzerUi();
        }
        finally
        {
            _analyzerUpdating = false;
        }

        if (selection != null)
        {
            Hl7Field? field = FindField(_analyzerDocument, selection.SegmentName, selection.Occurrence, selection.FieldNumber);

            if (field != null)
            {
                ShowSelectedField(field);
                NavigateAnalyzer(field.Segment.Index, field.StartInSegment, Math.Max(1, field.Length), syncTree: true);
            }
        }
    }

    /// <summary>
    /// Does nothing while the editor is being updated. The selected field is remembered as a key of
    /// segment name, occurrence and number, and the caret as block index plus offset, because
    /// highlighting rewrites the editor and parsing creates new objects; both are restored after
    /// the refresh, which had cleared the field editor.
    /// </summary>
    private void AnalyzeEditor(bool explicitRequest, FieldSelectionKey? selection = null)
    {
        if (_analyzerUpdating)
        {
            return;
        }

        FieldSelectionKey? previousSelection = selection;

        if (previousSelection == null && _analyzerSelectedField != null && _analyzerSelectedField.Segment != null)
        {
            previousSelection = new FieldSelectionKey(
                _analyzerSelectedField.Segment.Name,
                _analyzerSelectedField.Segment.Occurrence,
                _analyzerSelectedField.Number);
        }

        string text = GetAnalyzerText();
        EditorCaretPosition caret = GetAnalyzerCaretPosition();

        _analyzerUpdating = true;

        try
        {
            _analyzerDocument = _hl7DocumentParser.Parse(text);
            _analyzerValidationResult = _hl7ValidationService.Validate(_analyzerDocument, GetSelectedValidationProfile());
            _hl7SyntaxHighlighter.Apply(AnalyzerEditor, _analyzerDocument);
            RefreshAnalyzerUi();
            RestoreAnalyzerCaret(caret);
        }
        finally
        {
            _analyzerUpdating = false;
        }

        if (previousSelection is not null)
        {
            Hl7Field? field = FindField(_analyzerDocument, previousSelection.SegmentName, previousSelection.Occurrence, previousSelection.FieldNumber);

            if (field != null)
            {
                // The flag stops the tree selection made here from moving the editor selection
                // away from the restored caret.
                _syncingAnalyzerSelection = true;

                try
                {
                    ShowSelectedField(field);
                    SelectTreeItemByTag(field);
                }
                finally
                {
                    _syncingAnalyzerSelection = false;
                }
            }
        }

        // Only explicit requests report to the status bar; the counts come from the parsed
        // document, the type from the validation result.
        if (explicitRequest)
        {
            SetStatus("HL7-Prüfung abgeschlossen: " + _analyzerDocument.ErrorCount + " Fehler, " + _analyzerDocument.WarningCount + " Warnungen · " + (_analyzerValidationResult == null || string.IsNullOrWhiteSpace(_analyzerValidationResult.MessageType) ? "Nachrichtentyp unbekannt" : _analyzerValidationResult.MessageType));
        }
    }

    /// <summary>
    /// Refills parser issues and profile validation issues as separate lists, each sorted by
    /// severity descending, then segment, then position within the segment. The version shows "
    /// (?)" when not recognized and missing values show a dash. Search results and the field
    /// selection are cleared and the tree is rebuilt; _analyzerDocument must be set before this is
    /// called.
    /// </summary>
    private void RefreshAnalyzerUi()
    {
        _analyzerIssues.Clear();
        _validationIssues.Clear();
        _analyzerSearchResults.Clear();

        foreach (Hl7ValidationIssue issue in _analyzerDocument!.Issues
            .OrderByDescending(i => i.Severity)
            .ThenBy(i => i.SegmentIndex)
            .ThenBy(i => i.StartInSegment))
        {
            _analyzerIssues.Add(issue);
        }

        if (_analyzerValidationResult != null)
        {
            foreach (Hl7ValidationIssue issue in _analyzerValidationResult.Issues
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.SegmentIndex)
                .ThenBy(i => i.StartInSegment))
            {
                _validationIssues.Add(issue);
            }

            ValidationVersionTextBlock.Text = string.IsNullOrWhiteSpace(_analyzerValidationResult.Hl7Version) ? "—" : _analyzerValidationResult.Hl7Version + (_analyzerValidationResult.VersionRecognized ? string.Empty : " (?)");
            ValidationMessageTypeTextBlock.Text = string.IsNullOrWhiteSpace(_analyzerValidationResult.MessageType) ? "—" : _analyzerValidationResult.MessageType;
            ValidationStandardTextBlock.Text = string.IsNullOrWhiteSpace(_analyzerValidationResult.StandardDefinition) ? "—" : _analyzerValidationResult.StandardDefinition;
            ValidationStructureTextBlock.Text = string.IsNullOrWhiteSpace(_analyzerValidationResult.ExpectedStructure) ? "—" : _analyzerValidationResult.ExpectedStructure;
            ValidationCustomProfileTextBlock.Text = string.IsNullOrWhiteSpace(_analyzerValidationResult.CustomProfile) ? "—" : _analyzerValidationResult.CustomProfile;
            AnalyzerDetectedProfileTextBlock.Text = "Erkannt: " + ValidationVersionTextBlock.Text + " · " + ValidationMessageTypeTextBlock.Text;
        }
        else
        {
            ValidationVersionTextBlock.Text = "—";
            ValidationMessageTypeTextBlock.Text = "—";
            ValidationStandardTextBlock.Text = "—";
            ValidationStructureTextBlock.Text = "—";
            ValidationCustomProfileTextBlock.Text = "—";
            AnalyzerDetectedProfileTextBlock.Text = string.Empty;
        }

        BuildAnalyzerTree();
        ShowSelectedField(null);

        AnalyzerSummaryTextBlock.Text = _analyzerDocument.Segments.Count + " Segmente · " +
                                       _analyzerDocument.ErrorCount + " Fehler · " +
                                       _analyzerDocument.WarningCount + " Warnungen";
    }

    /// <summary>
    /// Builds segment, field, repetition and component nodes; repetition nodes appear only for
    /// fields with more than one repetition, otherwise components hang directly under the field.
    /// Each node's Tag holds the model object, which SelectTreeItemByTag matches by reference. MSH
    /// and PID start expanded, and shown values are shortened to 90, 80 and 70 characters.
    /// </summary>
    private void BuildAnalyzerTree()
    {
        AnalyzerTreeView.Items.Clear();

        if (_analyzerDocument == null)
        {
            return;
        }

        foreach (Hl7Segment segment in _analyzerDocument.Segments)
        {
            var segmentItem = new System.Windows.Controls.TreeViewItem
            {
                Header = segment.DisplayAddress + " — " + segment.DisplayName,
                Tag = segment,
                IsExpanded = string.Equals(segment.Name, "MSH", StringComparison.Ordinal) || string.Equals(segment.Name, "PID", StringComparison.Ordinal)
            };

            foreach (Hl7Field field in segment.Fields)
            {
                string value = Shorten(field.Value, 90);
                var fieldItem = new System.Windows.Controls.TreeViewItem
                {
                    Header = field.DisplayAddress + " — " + field.Name + (string.IsNullOrWhiteSpace(value) ? string.Empty : " = " + value),
                    Tag = field
                };

                foreach (Hl7Repetition repetition in field.Repetitions)
                {
                    System.Windows.Controls.ItemsControl parentForComponents = fieldItem;

                    if (field.Repetitions.Count > 1)
                    {
                        var repetitionItem = new System.Windows.Controls.TreeViewItem
                        {
                            Header = "Wiederholung " + repetition.Index + " = " + Shorten(repetition.Value, 80),
                            Tag = repetition
                        };

                        fieldItem.Items.Add(repetitionItem);
                        parentForComponents = repetitionItem;
                    }

                    foreach (Hl7Component component in repetition.Components)
                    {
                        var componentItem = new System.Windows.Controls.TreeViewItem
                        {
                            Header = component.DisplayAddress + " — " + component.Name + (string.IsNullOrEmpty(component.Value) ? string.Empty : " = " + Shorten(component.Value, 70)),
                            Tag = component
                        };

                        parentForComponents.Items.Add(componentItem);
                    }
                }

                segmentItem.Items.Add(fieldItem);
            }

            AnalyzerTreeView.Items.Add(segmentItem);
        }
    }

    /// <summary>
    /// Loads the field into the editor panel, with one component row per component of every
    /// repetition. The synthetic MSH-1 is shown but left read-only, matching the check in
    /// AnalyzerApplyFieldButton_Click; null disables the panel and clears it.
    /// </summary>
    private void ShowSelectedField(Hl7Field? field)
    {
        _analyzerSelectedField = field;
        _analyzerComponentRows.Clear();

        bool enabled = field != null;
        AnalyzerFieldValueTextBox.IsEnabled = enabled;
        AnalyzerComponentsGrid.IsEnabled = enabled;
        AnalyzerApplyFieldButton.IsEnabled = enabled;
        AnalyzerApplyComponentsButton.IsEnabled = enabled;

        if (!enabled)
        {
            AnalyzerFieldAddressTextBlock.Text = string.Empty;
            AnalyzerFieldNameTextBlock.Text = "Segment oder Feld im Baum bzw. Editor auswählen";
            AnalyzerFieldDataTypeTextBlock.Text = string.Empty;
            AnalyzerFieldValueTextBox.Text = string.Empty;
            return;
        }

        AnalyzerFieldAddressTextBlock.Text = field!.DisplayAddress;
        AnalyzerFieldNameTextBlock.Text = field.Name;
        AnalyzerFieldDataTypeTextBlock.Text = string.IsNullOrWhiteSpace(field.DataType) ? "—" : field.DataType;
        AnalyzerFieldValueTextBox.Text = field.Value;

        foreach (Hl7Repetition repetition in field.Repetitions)
        {
            foreach (Hl7Component component in repetition.Components)
            {
                _analyzerComponentRows.Add(new Hl7ComponentEditorRow
                {
                    Repetition = repetition.Index,
                    Component = component.Index,
                    Name = component.Name,
                    Value = component.Value
                });
            }
        }

        if (field.IsSynthetic && field.Segment.Name == "MSH" && field.Number == 1)
        {
            AnalyzerFieldValueTextBox.IsEnabled = false;
            AnalyzerComponentsGrid.IsEnabled = false;
            AnalyzerApplyFieldButton.IsEnabled = false;
            AnalyzerApplyComponentsButton.IsEnabled = false;
        }
    }
    
    /// <summary>
    /// Selects a range inside one segment's paragraph. Start and length are clamped to the segment
    /// text, e.g. length 20, start 18 and length 5 give offset 18 and a 2-character selection; the
    /// caret goes to the end of the range. With tree syncing, the deepest element at the start
    /// offset is selected in the tree and its field shown.
    /// </summary>
    private void NavigateAnalyzer(int segmentIndex, int start, int length, bool syncTree, bool focusEditor = true)
    {
        if (_analyzerDocument == null || segmentIndex < 0 || segmentIndex >= _analyzerDocument.Segments.Count)
        {
            return;
        }

        Paragraph? paragraph = GetAnalyzerParagraph(segmentIndex);
        if (paragraph == null)
        {
            return;
        }

        int offset = Math.Max(0, Math.Min(start, _analyzerDocument.Segments[segmentIndex].RawText.Length));
        int selectionLength = Math.Max(0, Math.Min(length, _analyzerDocument.Segments[segmentIndex].RawText.Length - offset));
        TextPointer? startPointer = GetPointerAtParagraphOffset(paragraph, offset);
        TextPointer? endPointer = GetPointerAtParagraphOffset(paragraph, offset + selectionLength);

        if (startPointer == null || endPointer == null)
        {
            return;
        }

        // Set so the editor's SelectionChanged handler does not run its own tree sync for the
        // selection made here.
        _syncingAnalyzerSelection = true;

        try
        {
            AnalyzerEditor.Selection.Select(startPointer, endPointer);
            AnalyzerEditor.CaretPosition = endPointer;

            if (focusEditor)
            {
                AnalyzerEditor.Focus();
            }

            startPointer.Paragraph?.BringIntoView();

            if (syncTree)
            {
                Hl7Segment segment = _analyzerDocument.Segments[segmentIndex];
                object? deepest = FindDeepestElement(segment, offset);

                if (deepest != null)
                {
                    SelectTreeItemByTag(deepest);
                    Hl7Field? field = GetFieldFromElement(deepest);
                    if (field != null)
                    {
                        ShowSelectedField(field);
                    }
                }
            }
        }
        finally
        {
            _syncingAnalyzerSelection = false;
        }
    }

    /// <summary>
    /// Returns the top-level block index of the paragraph holding the caret and the character count
    /// from the paragraph start to the caret; -1 means the position could not be determined, for
    /// example with no document or a caret outside a paragraph.
    /// </summary>
    private EditorCaretPosition GetAnalyzerCaretPosition()
    {
        if (AnalyzerEditor == null || AnalyzerEditor.Document == null || AnalyzerEditor.CaretPosition == null)
        {
            return new EditorCaretPosition(-1, 0);
        }

        Paragraph? paragraph = AnalyzerEditor.CaretPosition.Paragraph;

        if (paragraph == null)
        {
            return new EditorCaretPosition(-1, 0);
        }

        int blockIndex = 0;

        foreach (Block block in AnalyzerEditor.Document.Blocks)
        {
            if (block == paragraph)
            {
                int offset = new TextRange(paragraph.ContentStart, AnalyzerEditor.CaretPosition).Text.Length;
                return new EditorCaretPosition(blockIndex, Math.Max(0, offset));
            }

            blockIndex++;
        }

        return new EditorCaretPosition(-1, 0);
    }

    /// <summary>
    /// Clamps to the current document, e.g. a caret in segment 5 after the text shrank to 3
    /// segments lands in the last segment, and an offset beyond the segment text lands at its end.
    /// </summary>
    private void RestoreAnalyzerCaret(EditorCaretPosition position)
    {
        if (position.SegmentIndex < 0 || _analyzerDocument == null || _analyzerDocument.Segments.Count == 0)
        {
            return;
        }

        int segmentIndex = Math.Min(position.SegmentIndex, _analyzerDocument.Segments.Count - 1);
        Paragraph? paragraph = GetAnalyzerParagraph(segmentIndex);

        if (paragraph == null)
        {
            return;
        }

        int offset = Math.Min(position.OffsetInSegment, _analyzerDocument.Segments[segmentIndex].RawText.Length);
        TextPointer? pointer = GetPointerAtParagraphOffset(paragraph, offset);

        if (pointer != null)
        {
            AnalyzerEditor.CaretPosition = pointer;
        }
    }

    /// <summary>
    /// Returns the nth top-level block when it is a Paragraph; null when the index is beyond the
    /// blocks or the block is of another kind.
    /// </summary>
    private Paragraph? GetAnalyzerParagraph(int segmentIndex)
    {
        int blockIndex = 0;

        foreach (Block block in AnalyzerEditor.Document.Blocks)
        {
            if (blockIndex == segmentIndex)
            {
                return block as Paragraph;
            }

            blockIndex++;
        }

        return null;
    }

    /// <summary>
    /// Walks the paragraph's Runs, subtracting each run's text length until the offset falls inside
    /// one; other inlines are skipped and count as zero characters. Example: runs "MSH", "|",
    /// "^~\&amp;" and offset 5 give 2 after the first, 1 after the second, so position 1 of the
    /// third run. Offsets past all runs return the paragraph end.
    /// </summary>
    private static TextPointer? GetPointerAtParagraphOffset(Paragraph paragraph, int offset)
    {
        int remaining = Math.Max(0, offset);

        foreach (Inline inline in paragraph.Inlines)
        {
            if (inline is not Run run)
            {
                continue;
            }

            int runLength = run.Text?.Length ?? 0;

            if (remaining <= runLength)
            {
                return run.ContentStart.GetPositionAtOffset(remaining, LogicalDirection.Forward) ?? run.ContentEnd;
            }

            remaining -= runLength;
        }

        return paragraph.ContentEnd;
    }

    /// <summary>
    /// Returns the narrowest element containing the offset: the first matching field, within it the
    /// first matching repetition, within that the first matching component or else the repetition;
    /// the field when no repetition matches, and the segment when no field does. The first match
    /// wins, so a separator position goes to the earlier element.
    /// </summary>
    private object? FindDeepestElement(Hl7Segment segment, int offset)
    {
        if (segment == null)
        {
            return null;
        }

        Hl7Field? field = segment.Fields.FirstOrDefault(f => IsInside(offset, f.StartInSegment, f.Length));

        if (field == null)
        {
            return segment;
        }

        foreach (Hl7Repetition repetition in field.Repetitions)
        {
            if (!IsInside(offset, repetition.StartInSegment, repetition.Length))
            {
                continue;
            }

            Hl7Component? component = repetition.Components.FirstOrDefault(c => IsInside(offset, c.StartInSegment, c.Length));
            return (object?)component ?? repetition;
        }

        return field;
    }

    /// <summary>
    /// An empty element matches only its own start, e.g. an empty field starting at 8 contains
    /// offset 8 but not 9.
    /// </summary>
    private static bool IsInside(int offset, int start, int length)
    {
        if (length == 0)
        {
            return offset == start;
        }

        // For start 4 and length 3, offsets 4 to 7 are inside. Offset 7 is the separator before
        // the next element, which starts at 8, so a separator position between two elements counts
        // for the earlier one.
        return offset >= start && offset <= start + length;
    }

    /// <summary>
    /// Segments and anything else give null, which clears the field editor in the callers that pass
    /// it on.
    /// </summary>
    private static Hl7Field? GetFieldFromElement(object? element)
    {
        switch (element)
        {
            case Hl7Field field:
                return field;
            case Hl7Component component:
                return component.Field;
            case Hl7Repetition repetition:
                return repetition.Field;
            default:
                return null;
        }
    }

    /// <summary>
    /// Searches the root items depth-first and stops at the first match; matching is by reference,
    /// so tags from an older parse never match the rebuilt tree.
    /// </summary>
    private bool SelectTreeItemByTag(object? tag)
    {
        foreach (object item in AnalyzerTreeView.Items)
        {
            if (item is not System.Windows.Controls.TreeViewItem treeItem)
            {
                continue;
            }

            if (SelectTreeItemByTag(treeItem, tag))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When a descendant matches, each ancestor on the way back up is expanded, so the selected
    /// node becomes visible.
    /// </summary>
    private static bool SelectTreeItemByTag(System.Windows.Controls.TreeViewItem item, object? tag)
    {
        if (ReferenceEquals(item.Tag, tag))
        {
            item.IsSelected = true;
            item.BringIntoView();
            return true;
        }

        foreach (object child in item.Items)
        {
            if (child is not System.Windows.Controls.TreeViewItem childItem)
            {
                continue;
            }

            if (SelectTreeItemByTag(childItem, tag))
            {
                item.IsExpanded = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the whole editor content as plain text, including the line breaks between
    /// paragraphs, or an empty string when no document exists.
    /// </summary>
    private string GetAnalyzerText()
    {
        if (AnalyzerEditor == null || AnalyzerEditor.Document == null)
        {
            return string.Empty;
        }

        return new TextRange(AnalyzerEditor.Document.ContentStart, AnalyzerEditor.Document.ContentEnd).Text;
    }

    /// <summary>
    /// Finds the segment with the given name, case-insensitive, and occurrence, then its field with
    /// the given number; null when the document, segment or field is missing.
    /// </summary>
    private static Hl7Field? FindField(Hl7Document? document, string segmentName, int occurrence, int fieldNumber)
    {
        if (document == null)
        {
            return null;
        }

        Hl7Segment? segment = document.Segments.FirstOrDefault(s =>
            string.Equals(s.Name, segmentName, StringComparison.OrdinalIgnoreCase) &&
            s.Occurrence == occurrence);

        return segment?.Fields.FirstOrDefault(f => f.Number == fieldNumber);
    }

    /// <summary>
    /// Values longer than the limit are cut and end in an ellipsis, keeping the total at the limit:
    /// "ABCDEFG" with limit 5 gives "ABCD…". Null becomes an empty string.
    /// </summary>
    private static string Shorten(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value ?? string.Empty;
        }

        return value.Substring(0, Math.Max(1, maxLength - 1)) + "…";
    }
    /// <summary>
    /// Each line gets a time stamp with milliseconds, and the box scrolls so the newest line is
    /// visible.
    /// </summary>
    private void AppendLog(string message)
    {
        LogTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine);
        LogTextBox.ScrollToEnd();
    }

    private void SetStatus(string message)
    {
        ApplicationStatusTextBlock.Text = message;
    }

    /// <summary>
    /// Reports an error in three places: log line, status bar and error dialog; the exception
    /// message is appended when present.
    /// </summary>
    private void ShowError(string message, Exception? exception)
    {
        string detail = exception?.Message ?? string.Empty;
        AppendLog(message + " " + detail);
        SetStatus(message);
        AppMessageBox.Show(this,
            message + (string.IsNullOrWhiteSpace(detail) ? string.Empty : "\n\n" + detail),
            "HL7 MLLP Tool",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Identifies a field independently of object identity, so a selection survives a reparse that
    /// creates new segment and field objects.
    /// </summary>
    private sealed class FieldSelectionKey
    {
        public FieldSelectionKey(string segmentName, int occurrence, int fieldNumber)
        {
            SegmentName = segmentName;
            Occurrence = occurrence;
            FieldNumber = fieldNumber;
        }

        public string SegmentName { get; }

        public int Occurrence { get; }

        public int FieldNumber { get; }
    }

    /// <summary>
    /// Caret location as top-level block index and character offset within that block; a negative
    /// index means no usable position.
    /// </summary>
    private readonly struct EditorCaretPosition
    {
        public EditorCaretPosition(int segmentIndex, int offsetInSegment)
        {
            SegmentIndex = segmentIndex;
            OffsetInSegment = offsetInSegment;
        }

        public int SegmentIndex { get; }

        public int OffsetInSegment { get; }
    }
}
