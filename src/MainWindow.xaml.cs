/*
 * Drives a phone-call test tool from one window. Users keep a phone book, build scripts of timed
 * steps for one number, and save them as JSON files indexed in a per-environment registry. They
 * group up to three scripts into batches and run them by hand or on schedules. Each manual dial,
 * and each script in a batch, calls PlaceCallAsync, polls the call's status every 3 seconds for up
 * to 5 minutes, then hands the call to FetchAndSaveRecordingAsync, which downloads, verifies,
 * removes and optionally transcribes the recording. EnvironmentContext.Current decides which
 * folders the loaders read, so after any environment change ResetToInitialState reloads every
 * list. Shared fields carry the known credit count, the loaded script and its log and recording
 * overrides, and flags that mute handlers while the code sets text itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ConnectIVRTester;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound on scripts per batch. SaveBatch_Click, RunBatch_Click and FireScheduleAsync each
    /// check it, so a batch file with four scripts written by other means is still refused when it
    /// is about to run.
    /// </summary>
    private const int MaxBatchScripts = 3;
    /// <summary>
    /// Fallback pause for stored steps whose PauseSecondsBefore is zero or negative.
    /// LoadScriptFromPath, RunBatchCoreAsync and LoadStepsSidecar each apply it, so a stored 0
    /// becomes 3 seconds and a stored 5 stays 5.
    /// </summary>
    private const int DefaultPauseSeconds = 3;

    /// <summary>
    /// Credits as last reported by the service. Null means unknown, either because there is no key
    /// or because the service has not answered yet. Pre-call checks block only on a known value of
    /// 0 or less, so with null the call is attempted and the service decides.
    /// </summary>
    private int? _remainingCredits;

    /// <summary>
    /// Bound to StepsList. The CollectionChanged handler in the constructor renumbers every step
    /// after each add, remove or clear, so Number always equals the step's 1-based position.
    /// </summary>
    private readonly ObservableCollection<Step> Steps = new();
    private readonly TwilioClient _twilioClient = new();

    /// <summary>
    /// Replaced as a whole by RefreshPhoneBookList, which reads the current environment's file.
    /// Autocomplete and the description lookup in LoadScriptFromPath read this instance.
    /// </summary>
    private PhoneBook _phoneBook = new();
    /// <summary>
    /// Filtered view over _batchChecklistSource for the Create Batch panel. While it is null,
    /// BatchScriptFilterBox_TextChanged does nothing.
    /// </summary>
    private ICollectionView? _batchChecklistView;
    /// <summary>
    /// Backing list of the checklist. Its checked flags are the only record of what the user
    /// picked: SaveBatch_Click reads them, and RefreshBatchChecklist carries them over by name.
    /// </summary>
    private List<CheckableScriptEntry> _batchChecklistSource = new();
    /// <summary>
    /// File path of the script in the builder. Null means a new, unsaved script, which makes the
    /// save button read "Save Script" and makes saving suggest a fresh name instead of updating a
    /// file.
    /// </summary>
    private string? _loadedScriptPath;
    private string? _loadedScriptName;
    /// <summary>
    /// Global log file used by WriteToLogFile. Null or empty turns file logging off. Dial_Click
    /// swaps in the script's own value for the length of one call and restores this one in its
    /// finally block.
    /// </summary>
    private string? _logFilePath;
    /// <summary>
    /// Per-script log setting, saved inside the script file. Null means use the global log, an
    /// empty string means this script writes no log, and any other value names the script's own
    /// file.
    /// </summary>
    private string? _scriptLogFilePath;
    /// <summary>
    /// Per-script recordings folder, saved inside the script file. Null means the manual dial saves
    /// into the global recordings folder.
    /// </summary>
    private string? _scriptRecordingsFolder;
    /// <summary>
    /// Set while NewPhoneNumberBox_TextChanged rewrites the box with formatted text. The rewrite
    /// raises TextChanged again, and this flag makes that nested call return at once instead of
    /// formatting endlessly.
    /// </summary>
    private bool _formattingNewPhoneNumber;
    /// <summary>
    /// Lets NewPhoneDescriptionBox_TextChanged tell the code's own copy of the number apart from
    /// typing. Only typing sets _descriptionManuallyEdited, and once that is set the number stops
    /// being copied into the description.
    /// </summary>
    private bool _autoFillingDescription;
    private bool _descriptionManuallyEdited;
    /// <summary>
    /// Raised around every write the code makes to PhoneNumberBox, so that write neither opens the
    /// suggestion popup nor clears the description just chosen.
    /// </summary>
    private bool _suppressPhoneAutocomplete;
    /// <summary>
    /// CancelBatch_Click sets this, RunBatch_Click clears it before each manual run, and
    /// RunBatchCoreAsync reads it through its isCancelled delegate before each script.
    /// </summary>
    private bool _batchCancelRequested;
    /// <summary>
    /// Raised while RefreshEnvironmentComboBox replaces the items and the selection. Without it,
    /// those assignments would reach the selection handler, which would save settings and reset the
    /// window for a change the user never made.
    /// </summary>
    private bool _suppressEnvironmentChange;
    /// <summary>
    /// Loaded in the constructor. The checkbox handlers write the new value back into these objects
    /// and save them.
    /// </summary>
    private TranscriptionSettings _transcriptionSettings = new();
    private PlaybackSettings _playbackSettings = new();
    /// <summary>
    /// Schedules of the user's current environment as bound to ScheduleList. The scheduler tick and
    /// SkipMissedScheduledRuns load their own copy for each environment.
    /// </summary>
    private ScheduledBatchRunsData _schedules = new();
    private DispatcherTimer? _schedulerTimer;
    /// <summary>
    /// Stops overlapping ticks. A tick that runs batches awaits calls and can outlast many
    /// 30-second intervals, and any tick arriving meanwhile returns at once while this flag is set.
    /// </summary>
    private bool _schedulerTickRunning;
    /// <summary>
    /// User-chosen recordings folder from RecordingSettings. Null means RecordingsFolder falls back
    /// to the current environment's default folder.
    /// </summary>
    private string? _recordingsFolder;

    public MainWindow()
    {
        InitializeComponent();
        // Bound once. Every later load or edit changes this same collection and never replaces it.
        StepsList.ItemsSource = Steps;
        Steps.CollectionChanged += (_, _) => RenumberSteps();

        // Each checkbox is set from saved settings before its handlers are attached. Otherwise
        // setting IsChecked at startup would fire the handler, saving the settings again and
        // adding a status line.
        _transcriptionSettings = TranscriptionSettings.Load();
        TranscribeRecordingsCheckBox.IsChecked = _transcriptionSettings.Enabled;
        TranscribeRecordingsCheckBox.Checked += TranscribeRecordingsCheckBox_Changed;
        TranscribeRecordingsCheckBox.Unchecked += TranscribeRecordingsCheckBox_Changed;

        _playbackSettings = PlaybackSettings.Load();
        PlayRecordingCheckBox.IsChecked = _playbackSettings.PlayRecordingWhenFinished;
        PlayRecordingCheckBox.Checked += PlayRecordingCheckBox_Changed;
        PlayRecordingCheckBox.Unchecked += PlayRecordingCheckBox_Changed;

        LoadEnvironments();   // before PhoneBook.Load()/AppRegistry.Load() — see EnvironmentManager
        // Called after the environment is chosen and before ResetToInitialState reads the phone
        // book and registry for that environment.
        SampleDataSeeder.SeedIfNeeded();
        ResetToInitialState();
        // Started last. It first skips runs that passed while the app was closed, then begins the
        // 30-second ticks.
        StartSchedulerTimer();
    }

    /// <summary>
    /// Returns the window to its just-opened state and reloads every list from the current
    /// environment's files. The constructor, Refresh, and both environment handlers call it. The
    /// call-target and step-builder sections stay hidden until a script is loaded or a new one is
    /// started.
    /// </summary>
    private void ResetToInitialState()
    {
        CallTargetSectionTitle.Text = "Call Target";
        CallTargetSectionTitle.Visibility = Visibility.Collapsed;
        CallTargetGroupBox.Visibility = Visibility.Collapsed;
        StepBuilderSectionTitle.Visibility = Visibility.Collapsed;
        StepBuilderGroupBox.Visibility = Visibility.Collapsed;
        DialButton.Visibility = Visibility.Collapsed;

        // The loaded-script link and its log and recording overrides are cleared before their
        // labels are refreshed, so the labels show the defaults. LoadLogSettings later refreshes
        // the script log label again once the global path is read.
        _loadedScriptPath = null;
        _loadedScriptName = null;
        UpdateSaveScriptButtonLabel();
        _scriptLogFilePath = null;
        _scriptRecordingsFolder = null;
        UpdateScriptLogRecordingUi();
        Steps.Clear();

        // Clearing the box under the suppress flag keeps autocomplete from running. The finally
        // block lowers the flag even if a handler throws, otherwise autocomplete would stay off.
        _suppressPhoneAutocomplete = true;
        try { PhoneNumberBox.Text = string.Empty; }
        finally { _suppressPhoneAutocomplete = false; }
        PhoneSuggestionsPopup.IsOpen = false;
        SetPhoneDescription(null);

        _descriptionManuallyEdited = false;
        NewPhoneNumberBox.Text = string.Empty;
        NewPhoneDescriptionBox.Text = string.Empty;
        PhoneBookErrorText.Visibility = Visibility.Collapsed;

        ScriptSearchBox.Text = string.Empty;
        DeleteScriptButton.Visibility = Visibility.Collapsed;

        CreateBatchPanel.Visibility = Visibility.Collapsed;
        BatchScriptFilterBox.Text = string.Empty;
        BatchSearchBox.Text = string.Empty;
        BatchScriptsPreviewList.ItemsSource = null;
        DeleteBatchButton.Visibility = Visibility.Collapsed;
        ChangeBatchLocationButton.IsEnabled = false;

        StatusBox.Text = string.Empty;
        BatchStatusBox.Text = string.Empty;

        // LoadConfig keeps one OnFirstRender subscription. That handler detaches itself on the
        // first ContentRendered, so the welcome or demo key prompt shows only once.
        LoadConfig();
        // The credit label shows whatever _remainingCredits holds until the background usage
        // request started in LoadConfig updates it.
        UpdateCreditsDisplay();
        RefreshPhoneBookList();
        PopulateScriptResults(string.Empty);
        PopulateBatchResults(string.Empty);
        // Reads the global log path, and the next line the global recordings folder, from the
        // current environment's settings. Both refresh the labels that show them.
        LoadLogSettings();
        LoadRecordingSettings();
        LoadSchedules();

        // These labels read their paths from PhoneBook and AppRegistry, so they show the folders
        // of the environment that is current at this moment.
        PhoneBookLocationText.Text = "Saved locally at: " + PhoneBook.FilePath;
        ScriptRegistryLocationText.Text = "Script names indexed at: " + AppRegistry.FilePath +
                                          " (the actual script files can be saved anywhere - local drive or network - via Save Script)";
        BatchScriptSourceText.Text = "Scripts list pulled from: " + AppRegistry.FilePath;
        BatchRegistryLocationText.Text = "Batch names indexed at: " + AppRegistry.FilePath;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Reset clears StatusBox, so this line is added afterwards to stay visible.
        ResetToInitialState();
        AppendStatus("Page reset to initial state.");
    }

    /// <summary>
    /// Checks the demo service setup in three stages. If no service address is configured, it
    /// reports that and stops. If there is no key, it reports that and lets OnFirstRender prompt.
    /// Only with both does it start a background usage request.
    /// </summary>
    private void LoadConfig()
    {
        // Removed before it is added, so repeated resets keep a single subscription. OnFirstRender
        // removes itself when it runs.
        ContentRendered -= OnFirstRender;
        // Added again after each reset. If the window is already shown, no further ContentRendered
        // may follow, so the handler can stay attached without running.
        ContentRendered += OnFirstRender;

        if (DemoConfig.ApiUrlLooksUnset)
        {
            AppendStatus("This build has not been pointed at the demo service yet (DemoConfig.DefaultApiBaseUrl).");
            return;
        }

        if (!DemoConfig.HasKey)
        {
            AppendStatus("Demo key not entered yet - you'll be asked for it now, and again before your first call if you skip it.");
            return;
        }

        // Not awaited. The reset continues at once, and RefreshUsageAsync updates the credit label
        // when the answer comes back.
        _ = RefreshUsageAsync();
    }

    private void OnFirstRender(object? sender, EventArgs e)
    {
        ContentRendered -= OnFirstRender;

        // Asks for a key only when a service address exists and no key is saved. If the user skips
        // the prompt, EnsureDemoKey asks again before the first call.
        if (!DemoConfig.ApiUrlLooksUnset && !DemoConfig.HasKey)
        {
            EnsureDemoKey("Welcome to the DialScript demo. Paste your demo key to get started (it looks like DS-XXXX-XXXX-XXXX).");
        }

        // Runs after any key prompt has closed, so the two dialogs never show together.
        WelcomeDialog.ShowOnce(this);
    }

    private void Guide_Click(object sender, RoutedEventArgs e) => GuideHelper.Open("#start-demo");

    /// <summary>
    /// Asks the service for remaining usage. On success the count is stored and shown. An invalid
    /// key is removed, so the next EnsureDemoKey prompts again. Any other failure leaves the credit
    /// count unchanged and adds no status line.
    /// </summary>
    private async Task RefreshUsageAsync()
    {
        var result = await _twilioClient.GetUsageAsync();
        if (result.Success)
        {
            _remainingCredits = result.Remaining;
            UpdateCreditsDisplay();
        }
        else if (result.InvalidKey)
        {
            DemoConfig.ClearKey();
            _remainingCredits = null;
            UpdateCreditsDisplay();
            AppendStatus("The saved demo key isn't valid. You'll be asked for a new one before your next call.");
        }
    }

    /// <summary>
    /// Ensures a demo key is on file before placing any call. Prompts if missing and saves the entered key,
    /// so this only has to happen once per installation.
    /// </summary>
    private bool EnsureDemoKey(string? message = null)
    {
        // Returns false when no service address is configured, or when the user cancels the key
        // dialog. Callers treat false as "do not place the call".
        if (DemoConfig.ApiUrlLooksUnset)
        {
            AppendStatus("This build has not been pointed at the demo service yet, so it can't place calls.");
            return false;
        }

        // A key already on file is trusted here. Whether it is valid is found out only when a
        // usage request or a call is refused.
        if (DemoConfig.HasKey) return true;

        var dialog = new DemoKeyDialog(message) { Owner = this };
        if (dialog.ShowDialog() != true) return false;

        // The entered key is saved before the usage refresh starts, so that refresh already uses
        // it.
        DemoConfig.SaveKey(dialog.EnteredKey);
        // Not awaited, so the call that asked for the key goes ahead while _remainingCredits may
        // still be null.
        _ = RefreshUsageAsync();
        return true;
    }

    /// <summary>
    /// Handles the result of a refused call (invalid key / over the limit), clearing the now-bad key and showing the
    /// limit message when the credits have run out. <paramref name="log"/> receives the status line.
    /// </summary>
    private void HandleRefusedCall(TwilioCallResult result, Action<string> log)
    {
        // Invalid key is checked first and returns, so a result with both flags set clears the key
        // without showing the limit message. A failure with neither flag does nothing here beyond
        // the caller's own log line.
        if (result.InvalidKey)
        {
            DemoConfig.ClearKey();
            _remainingCredits = null;
            UpdateCreditsDisplay();
            log("That demo key isn't valid. You'll be asked for a new one next time.");
            return;
        }

        if (result.LimitReached)
        {
            // Pinned to 0 so later checks in Dial_Click and RunBatch_Click refuse locally until a
            // successful call or usage request reports a new count.
            _remainingCredits = 0;
            UpdateCreditsDisplay();
            MessageBox.Show(this, UsageTracker.LimitMessage, "Testing Limit Reached", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void UpdateCreditsDisplay()
    {
        // Null hides the label. A count of 1 shows "1 credit remaining", and 0 or 5 show "0
        // credits remaining" and "5 credits remaining".
        if (_remainingCredits is not int count)
        {
            CreditsRemainingText.Visibility = Visibility.Collapsed;
            return;
        }

        CreditsRemainingText.Visibility = Visibility.Visible;
        CreditsRemainingText.Text = count == 1 ? "1 credit remaining" : $"{count} credits remaining";
    }

    // ================= Environment selector ==================

    private void LoadEnvironments()
    {
        // The environment is set before anything reads per-environment files, because those
        // loaders take their folders from EnvironmentContext.Current.
        var settings = EnvironmentManager.Load();
        EnvironmentContext.Current = settings.CurrentEnvironment;
        RefreshEnvironmentComboBox(settings);
    }

    private void RefreshEnvironmentComboBox(EnvironmentSettings settings)
    {
        // The suppress flag covers both assignments, since replacing ItemsSource and then
        // SelectedItem can each raise SelectionChanged.
        _suppressEnvironmentChange = true;
        EnvironmentComboBox.ItemsSource = settings.Environments;
        EnvironmentComboBox.SelectedItem = settings.CurrentEnvironment;
        _suppressEnvironmentChange = false;
    }

    private void EnvironmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEnvironmentChange) return;
        // A selection that is not a string, such as a cleared selection, is ignored.
        if (EnvironmentComboBox.SelectedItem is not string name) return;

        EnvironmentContext.Current = name;
        // The settings are read again, and only CurrentEnvironment is changed before saving, so
        // the environment list is written back as stored.
        var settings = EnvironmentManager.Load();
        settings.CurrentEnvironment = name;
        EnvironmentManager.Save(settings);

        AppendStatus($"Switched to \"{name}\" environment.");
        // The status line is written before the reset. Reset clears StatusBox, so the line stays
        // only in the log file, if one is set.
        ResetToInitialState();   // phone book, saved scripts, and batches all reload from the new environment's folders
    }

    private void AddEnvironment_Click(object sender, RoutedEventArgs e)
    {
        var settings = EnvironmentManager.Load();
        var dialog = new NewEnvironmentDialog(settings.Environments) { Owner = this };
        // The dialog is given the existing names so it can refuse a duplicate name.
        if (dialog.ShowDialog() != true || dialog.ResultName is null) return;

        // The new name becomes current both in the saved settings and, a few lines later, in
        // EnvironmentContext, so the folders created here and the reset below all use it.
        settings.Environments.Add(dialog.ResultName);
        settings.CurrentEnvironment = dialog.ResultName;
        EnvironmentManager.Save(settings);
        // Save Script and Save Batch suggest these folders, and SaveNameDialog refuses a missing one.
        Directory.CreateDirectory(AppPaths.ScriptsDir(dialog.ResultName));
        Directory.CreateDirectory(AppPaths.BatchDir(dialog.ResultName));
        EnvironmentContext.Current = dialog.ResultName;

        // Runs under the suppress flag, so selecting the new name does not go through the
        // selection handler. The reset is then called here directly.
        RefreshEnvironmentComboBox(settings);
        AppendStatus($"Added and switched to new environment \"{dialog.ResultName}\".");
        ResetToInitialState();
    }

    // ================= Scheduled Batch Runs ==================

    private void LoadSchedules()
    {
        // Loads the current environment's schedules into _schedules. The "no schedules" text shows
        // only when the list has zero runs.
        _schedules = ScheduledBatchRunsManager.Load();
        // Clearing ItemsSource first makes the list read its items again even when the same
        // collection instance is assigned back after an in-place change.
        ScheduleList.ItemsSource = null;
        ScheduleList.ItemsSource = _schedules.Runs;
        NoSchedulesText.Visibility = _schedules.Runs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddSchedule_Click(object sender, RoutedEventArgs e)
    {
        // Only batches in the current environment's registry can be picked, so a schedule always
        // names batches of the environment it is saved in.
        var batchNames = AppRegistry.Load().Batches.Select(b => b.Name).ToList();
        if (batchNames.Count == 0)
        {
            MessageBox.Show(this, "There are no saved batches in this environment yet - create one first under Create Batch.",
                "No batches available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new ScheduleDialog(batchNames) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;

        if (dialog.Result.IsRecurring)
        {
            // Recurring schedules get their first NextRunAt from the current time. One-time
            // schedules are judged by SingleDateTime and LastRunAt in IsDue, so they need no
            // pointer.
            dialog.Result.NextRunAt = dialog.Result.NextOccurrenceAfter(DateTime.Now);
        }
        _schedules.Runs.Add(dialog.Result);
        ScheduledBatchRunsManager.Save(_schedules);
        LoadSchedules();
        AppendBatchStatus($"Added schedule \"{dialog.Result.Name}\" ({dialog.Result.ScheduleDescription}). {dialog.Result.NextRunText}");
    }

    private void ToggleScheduleEnabled_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its ScheduledBatchRun in Tag. A button without one does
        // nothing.
        if ((sender as Button)?.Tag is not ScheduledBatchRun run) return;

        // Only re-enabling a one-time schedule is checked. Disabling, and toggling a recurring
        // schedule, always go ahead.
        if (!run.Enabled && run.Type == ScheduleType.Single)
        {
            // Don't re-enable a one-time schedule that already ran or whose time already passed -
            // passed times are skipped, never run late.
            if (run.LastRunAt is not null || (run.SingleDateTime is { } due && due <= DateTime.Now))
            {
                MessageBox.Show(this,
                    $"The time for one-time schedule \"{run.Name}\" has already passed, so enabling it wouldn't run anything (passed times are skipped, never run late). Add a new schedule with a future date and time instead.",
                    "Time already passed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        run.Enabled = !run.Enabled;
        // A recurring schedule being re-enabled gets NextRunAt computed again from now. A stored
        // NextRunAt that passed while it was off would otherwise meet IsDue's now >= next at the
        // next tick and run at once.
        if (run.Enabled && run.IsRecurring)
        {
            run.NextRunAt = run.NextOccurrenceAfter(DateTime.Now);
        }
        ScheduledBatchRunsManager.Save(_schedules);
        LoadSchedules();
        AppendBatchStatus($"Schedule \"{run.Name}\" {(run.Enabled ? "enabled" : "disabled")}.");
    }

    private void DeleteSchedule_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ScheduledBatchRun run) return;

        if (MessageBox.Show(this, $"Delete schedule \"{run.Name}\"?", "Confirm delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removed by reference from the bound list, then saved and shown again.
        _schedules.Runs.Remove(run);
        ScheduledBatchRunsManager.Save(_schedules);
        LoadSchedules();
        AppendBatchStatus($"Deleted schedule \"{run.Name}\".");
    }

    private void StartSchedulerTimer()
    {
        // Runs before the timer exists, so the first tick cannot fire a run that fell due while
        // the app was closed.
        SkipMissedScheduledRuns();
        _schedulerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer raises Tick on the UI thread, so the tick, the flag check in
        // SchedulerTick and the UI handlers never run at the same time. They only interleave at
        // awaits.
        _schedulerTimer.Tick += async (_, _) => await SchedulerTick();
        _schedulerTimer.Start();
    }

    /// <summary>
    /// On startup, any scheduled run whose time already passed while the app was closed isn't re-run
    /// (that would just burn credits silently) - instead it's noted in its log and moved past:
    /// one-time schedules are disabled and flagged Missed, recurring ones jump to their next occurrence after now.
    /// </summary>
    private void SkipMissedScheduledRuns()
    {
        var originalEnvironment = EnvironmentContext.Current;
        var now = DateTime.Now;

        try
        {
            foreach (var env in EnvironmentManager.Load().Environments)
            {
                EnvironmentContext.Current = env;
                var data = ScheduledBatchRunsManager.Load();

                bool changed = false;
                // One-time runs that are enabled, have never run, and whose time is at or before
                // now are logged, disabled and marked Missed.
                foreach (var run in data.Runs.Where(s => s.Enabled && s.Type == ScheduleType.Single && s.LastRunAt is null
                             && s.SingleDateTime is { } dt && dt <= now))
                {
                    LogScheduleLine(run, $"Skipped the one-time run due {run.SingleDateTime!.Value:ddd MMM d h:mm tt} - the app wasn't open at that time.");
                    run.Enabled = false;
                    run.Missed = true;
                    changed = true;
                }

                // For recurring runs, a null NextRunAt is computed without a log line. A future
                // one is kept. A past one is logged as skipped and then moved forward. For
                // example, NextRunAt 08:00 seen at 10:00 is logged, then replaced by the next
                // occurrence after 10:00.
                foreach (var run in data.Runs.Where(s => s.Enabled && s.IsRecurring))
                {
                    if (run.NextRunAt is { } next)
                    {
                        if (next > now) continue;
                        LogScheduleLine(run, $"Skipped the run due {next:ddd MMM d h:mm tt} - the app wasn't open at that time.");
                    }
                    run.NextRunAt = run.NextOccurrenceAfter(now);
                    changed = true;
                }

                // Only environments where something changed are written back.
                if (changed) ScheduledBatchRunsManager.Save(data);
            }
        }
        catch
        {
            // Best-effort only - still refresh the UI so whatever did load shows correctly.
        }
        finally
        {
            EnvironmentContext.Current = originalEnvironment;
        }

        // Called after finally has restored the user's environment, so the list shows that
        // environment's schedules.
        LoadSchedules();
    }

    /// <summary>
    /// Runs every 30s across every environment and fires any due schedule via <see cref="FireScheduleAsync"/>.
    /// </summary>
    private async Task SchedulerTick()
    {
        // Runs at most one tick at a time (see _schedulerTickRunning).
        if (_schedulerTickRunning) return;
        _schedulerTickRunning = true;

        // Each environment is set for this flow only while this runs. UI handlers that fire during
        // the awaits keep the user's environment, and the finally block clears this flow's one.
        try
        {
            // One "now" serves every due check in this tick. A schedule that falls due while
            // earlier batches are still running waits for a later tick.
            var now = DateTime.Now;
            var environments = EnvironmentManager.Load().Environments;

            foreach (var env in environments)
            {
                EnvironmentContext.SetForThisFlow(env);
                var envSchedules = ScheduledBatchRunsManager.Load();
                // A snapshot of due runs taken before any await, so later saves cannot change what
                // this loop works through.
                var dueNow = envSchedules.Runs.Where(s => s.Enabled && IsDue(s, now)).ToList();
                if (dueNow.Count == 0) continue;

                foreach (var schedule in dueNow)
                {
                    // Awaited one by one. Every batch of one schedule finishes before the next
                    // schedule starts.
                    await FireScheduleAsync(schedule, env);

                    // Stamped with the finish time, not the start. For recurring runs the next
                    // occurrence is counted from then, so occurrences that passed during a long
                    // run are not run late.
                    schedule.LastRunAt = DateTime.Now;
                    if (schedule.IsRecurring)
                    {
                        schedule.NextRunAt = schedule.NextOccurrenceAfter(DateTime.Now);
                    }
                    if (schedule.Type == ScheduleType.Single)
                    {
                        schedule.Enabled = false;   // one-time schedules only ever run once
                    }
                }

                // Saved once per environment, after all of its due schedules have run. A crash in
                // the middle loses the LastRunAt updates for that environment. The file is read
                // again and only the run times are copied in, so schedules the user added, deleted
                // or toggled during the runs are kept.
                var latest = ScheduledBatchRunsManager.Load();
                // A copy of the saved runs, from which each match is removed. Every saved entry
                // takes at most one stamp. Two due schedules with the same name and description
                // land on two different saved entries, in list order.
                var unstamped = latest.Runs.ToList();
                foreach (var schedule in dueNow)
                {
                    var saved = unstamped.FirstOrDefault(r => r.Name == schedule.Name && r.ScheduleDescription == schedule.ScheduleDescription);
                    if (saved is null) continue;
                    unstamped.Remove(saved);
                    saved.LastRunAt = schedule.LastRunAt;
                    saved.NextRunAt = schedule.NextRunAt;
                    // Only a disable is copied. An enabled state the user changed during the run
                    // is otherwise kept as saved.
                    if (!schedule.Enabled) saved.Enabled = false;
                }
                // The list shrinks only when at least one schedule matched, so nothing is written
                // when every due schedule was deleted during its run.
                if (unstamped.Count < latest.Runs.Count) ScheduledBatchRunsManager.Save(latest);

                // The user's list is read again at once, so a change made while later environments
                // run does not save over these run times.
                EnvironmentContext.SetForThisFlow(null);
                LoadSchedules();
            }
        }
        finally
        {
            // Clearing the environment and the flag in finally keeps one failed tick from blocking
            // scheduling for good. LoadSchedules then shows the user's environment.
            EnvironmentContext.SetForThisFlow(null);
            _schedulerTickRunning = false;
            LoadSchedules();
        }
    }

    /// <summary>
    /// A schedule is due if its time has arrived and it hasn't already run for that time
    /// (one-time: has never run at all; daily/weekly: its NextRunAt pointer has been reached).
    /// </summary>
    private static bool IsDue(ScheduledBatchRun schedule, DateTime now) => schedule.Type switch
    {
        ScheduleType.Single => schedule.SingleDateTime is { } dt && schedule.LastRunAt is null && now >= dt,
        ScheduleType.Daily or ScheduleType.Weekly => schedule.NextRunAt is { } next && now >= next,
        _ => false
    };

    /// <summary>
    /// Plays out each batch in a schedule in order, reusing the same checks/behavior as a manual run
    /// (valid script, credit limit) - no special treatment just because the batch was scheduled.
    /// <paramref name="environment"/> is already set as <see cref="EnvironmentContext.Current"/> by the caller.
    /// </summary>
    private async Task FireScheduleAsync(ScheduledBatchRun schedule, string environment)
    {
        // The tag names schedule and environment, so lines from several environments stay apart in
        // the shared batch status box.
        var tag = $"[Schedule: {schedule.Name} ({environment})]";
        // Sends each line to the schedule's own log file, and to the batch status box, which also
        // writes it to the global log.
        void Log(string message)
        {
            LogScheduleLine(schedule, message);
            AppendBatchStatus($"{tag} {message}");
        }

        Log($"=== Starting ({schedule.BatchNames.Count} batch(es)) ===");

        // Read once per firing, from the environment the caller set.
        var registry = AppRegistry.Load();
        foreach (var batchName in schedule.BatchNames)
        {
            var entry = registry.Batches.FirstOrDefault(b => b.Name == batchName);
            if (entry is null)
            {
                Log($"Batch \"{batchName}\" no longer exists in this environment - skipping.");
                continue;
            }

            BatchFile batch;
            try { batch = BatchFile.Load(entry.FilePath); }
            catch (Exception ex) { Log($"Could not load batch \"{batchName}\": {ex.Message}"); continue; }

            if (batch.Scripts.Count == 0 || batch.Scripts.Count > MaxBatchScripts)
            {
                Log($"Batch \"{batchName}\" is empty or exceeds the {MaxBatchScripts}-script limit - skipping.");
                continue;
            }

            // The cancel delegate always returns false, so the Cancel Batch button does not stop a
            // scheduled run. Problems the run collects are not shown here, since each was already
            // logged as it happened.
            var result = await RunBatchCoreAsync(batch, batchName, Log, () => false);
            if (result.LimitReached) { Log("Testing limit reached - stopping this schedule's remaining batches."); break; }
        }

        Log("=== Finished ===");
    }

    /// <summary>Appends a single line to a schedule's log file, if it has one. Never throws - a bad path/permissions shouldn't break a run.</summary>
    private static void LogScheduleLine(ScheduledBatchRun schedule, string message)
    {
        // A schedule with a blank LogFilePath writes nothing. Any I/O error is swallowed below.
        if (string.IsNullOrWhiteSpace(schedule.LogFilePath)) return;
        try
        {
            var dir = Path.GetDirectoryName(schedule.LogFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Each line starts with a full date and time, since one schedule log collects lines
            // from many runs.
            File.AppendAllText(schedule.LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private void NewPhoneNumberBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns at once for the TextChanged raised by the rewrite just below.
        if (_formattingNewPhoneNumber) return;

        // Non-digits are stripped and the digits formatted again, so typing and pasting give the
        // same display.
        var formatted = PhoneFormat.Format(PhoneFormat.ExtractDigits(NewPhoneNumberBox.Text));

        _formattingNewPhoneNumber = true;
        NewPhoneNumberBox.Text = formatted;
        // Replacing the text moves the caret to the start, so it is put back at the end to let
        // typing continue.
        NewPhoneNumberBox.CaretIndex = formatted.Length;
        _formattingNewPhoneNumber = false;

        // While the nickname hasn't been typed into by hand, keep it in sync so adding a number doesn't
        // require typing its number twice.
        if (!_descriptionManuallyEdited)
        {
            _autoFillingDescription = true;
            NewPhoneDescriptionBox.Text = formatted;
            NewPhoneDescriptionBox.CaretIndex = formatted.Length;
            _autoFillingDescription = false;
        }
    }

    private void NewPhoneDescriptionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The same idea as _formattingNewPhoneNumber, for the description box.
        if (_autoFillingDescription) return;   // triggered by our own auto-fill, not by the user

        _descriptionManuallyEdited = true;
    }

    private void AddPhoneNumber_Click(object sender, RoutedEventArgs e)
    {
        var digits = PhoneFormat.ExtractDigits(NewPhoneNumberBox.Text);
        // Exactly ten digits must come back from ExtractDigits. Seven or eleven are refused with
        // the error label.
        if (!Regex.IsMatch(digits, "^[0-9]{10}$"))
        {
            ShowPhoneBookError("Enter a valid 10-digit phone number to add to the Phone Book.");
            return;
        }

        var description = NewPhoneDescriptionBox.Text.Trim();
        // A blank or whitespace nickname falls back to the formatted number.
        if (description.Length == 0)
        {
            description = PhoneFormat.Format(digits);
        }

        // AddNumber returns false for a number already listed, which leads to the duplicate error
        // below.
        if (_phoneBook.AddNumber(digits, description))
        {
            _phoneBook.Save();
            RefreshPhoneBookList();
            // The flag is reset before the number box is cleared. Clearing raises TextChanged,
            // which then copies the now-empty number into the description and so clears it too.
            _descriptionManuallyEdited = false;
            NewPhoneNumberBox.Text = string.Empty;
            PhoneBookErrorText.Visibility = Visibility.Collapsed;
            return;
        }

        ShowPhoneBookError("That number is already in the list.");
    }

    /// <summary>
    /// Shows an error label in the red error color and also writes the message to the status log.
    /// </summary>
    private void ShowPhoneBookError(string message)
    {
        PhoneBookErrorText.Text = message;
        PhoneBookErrorText.Visibility = Visibility.Visible;
        AppendStatus(message);
    }

    /// <summary>
    /// Shows a Save Script error that lingers until another save attempt clears it, and writes it to the status log.
    /// </summary>
    private void ShowSaveScriptError(string message)
    {
        SaveScriptErrorText.Text = message;
        SaveScriptErrorText.Visibility = Visibility.Visible;
        AppendStatus(message);
    }

    /// <summary>
    /// Same idea as <see cref="ShowSaveScriptError"/>, but for the Save Batch panel's error display.
    /// </summary>
    private void ShowSaveBatchError(string message)
    {
        SaveBatchErrorText.Text = message;
        SaveBatchErrorText.Visibility = Visibility.Visible;
        AppendBatchStatus(message);
    }

    private void RemovePhoneNumber_Click(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries the raw number in Tag.
        if ((sender as Button)?.Tag is not string number) return;

        _phoneBook.RemoveNumber(number);
        _phoneBook.Save();
        RefreshPhoneBookList();
    }

    private void RefreshPhoneBookList()
    {
        // Reloads from whichever environment is selected right now.
        _phoneBook = PhoneBook.Load();

        // Clearing ItemsSource first forces the list to rebind to the newly loaded entries.
        PhoneBookList.ItemsSource = null;
        PhoneBookList.ItemsSource = _phoneBook.Entries;
    }

    private void PhoneNumberBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPhoneAutocomplete) return;

        // Any typing after a selection should clear the description until the user picks again.
        SetPhoneDescription(null);

        var query = PhoneNumberBox.Text.Trim();
        if (query.Length == 0)
        {
            PhoneSuggestionsPopup.IsOpen = false;
            return;
        }

        // Searches by number or description. At least one match opens the popup, and none closes
        // it.
        var matches = _phoneBook.SearchByNumberOrDescription(query);
        if (matches.Count > 0)
        {
            PhoneSuggestionsList.ItemsSource = matches;
            // Clearing the selection first means picking the same entry again still raises
            // SelectionChanged. That handler also closes the popup, which is why the popup is
            // opened after this line.
            PhoneSuggestionsList.SelectedItem = null;
            PhoneSuggestionsPopup.IsOpen = true;
        }
        else
        {
            PhoneSuggestionsPopup.IsOpen = false;
        }
    }

    private void PhoneNumberBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (!PhoneSuggestionsPopup.IsOpen) return;
        // Enter is taken only when exactly one suggestion is showing. Otherwise the key goes on as
        // usual.
        if (PhoneSuggestionsList.Items.Count != 1) return;

        // Setting SelectedItem raises SelectionChanged, which fills the box and closes the popup.
        PhoneSuggestionsList.SelectedItem = PhoneSuggestionsList.Items[0];
        e.Handled = true;   // Enter picks the single remaining suggestion
    }

    private void PhoneSuggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as the one set while suggestions are refreshed, skips this block
        // and only closes the popup.
        if (PhoneSuggestionsList.SelectedItem is PhoneBookEntry entry)
        {
            _suppressPhoneAutocomplete = true;
            try
            {
                // Written under the suppress flag so the formatted number does not start a new
                // search or clear the description set next.
                PhoneNumberBox.Text = entry.FormattedNumber;
                PhoneNumberBox.CaretIndex = PhoneNumberBox.Text.Length;
            }
            finally
            {
                _suppressPhoneAutocomplete = false;
            }

            SetPhoneDescription(entry.Description);
        }

        PhoneSuggestionsPopup.IsOpen = false;
    }

    private void SetPhoneDescription(string? description)
    {
        // Null or empty hides the label rather than leaving an empty line in the layout.
        if (string.IsNullOrEmpty(description))
        {
            PhoneNumberDescriptionText.Text = string.Empty;
            PhoneNumberDescriptionText.Visibility = Visibility.Collapsed;
            return;
        }

        PhoneNumberDescriptionText.Text = description;
        PhoneNumberDescriptionText.Visibility = Visibility.Visible;
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!PhoneSuggestionsPopup.IsOpen) return;

        // The popup lives outside the main visual tree, so ordinary child hit-testing doesn't
        // cover it. Clicks inside the popup itself are fine; anything else dismisses it.
        if (e.OriginalSource is DependencyObject source
            && (IsDescendantOf(source, PhoneSuggestionsPopup.Child)
                || IsDescendantOf(source, PhoneNumberBox)))
        {
            return;
        }

        PhoneSuggestionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Walks up the visual tree from element and returns true if ancestor appears on the way. A
    /// null ancestor never matches, so the result is false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject element, DependencyObject? ancestor)
    {
        while (element is not null)
        {
            if (ReferenceEquals(element, ancestor)) return true;
            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }

    // ================= Script selector ==================

    private void ScriptSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateScriptResults(ScriptSearchBox.Text);
    }

    /// <summary>
    /// Reads the registry file again on every call, so scripts added or removed by other actions
    /// show up while typing.
    /// </summary>
    private void PopulateScriptResults(string query)
    {
        var registry = AppRegistry.Load();
        ScriptResultsList.ItemsSource = registry.SearchScripts(query);
    }

    private void ScriptResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Reuses the load handler, which itself requires a selected RegistryEntry.
        LoadSelectedScript_Click(sender, e);
    }

    private void ScriptResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only list-managed scripts (ones this app knows about via its JSON file) can be deleted from here.
        DeleteScriptButton.Visibility = ScriptResultsList.SelectedItem is RegistryEntry
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void LoadSelectedScript_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptResultsList.SelectedItem is not RegistryEntry entry)
        {
            AppendStatus("Select a script from the list first.");
            return;
        }

        LoadScriptFromPath(entry.FilePath, entry.Name);
    }

    /// <summary>
    /// Loads a script file into the builder: number, description, log and recording overrides, and
    /// steps. The loaded path and name are set only after every step has worked. A failure is
    /// reported as a status line.
    /// </summary>
    private void LoadScriptFromPath(string path, string name)
    {
        try
        {
            var script = ScriptFile.Load(path);
            // Matched on the raw stored digits, so a script whose number is in the phone book
            // shows that entry's description.
            var matchingEntry = _phoneBook.Entries.FirstOrDefault(en => en.Number == script.PhoneNumber);

            _suppressPhoneAutocomplete = true;
            try { PhoneNumberBox.Text = PhoneFormat.Format(script.PhoneNumber ?? string.Empty); }
            finally { _suppressPhoneAutocomplete = false; }
            PhoneSuggestionsPopup.IsOpen = false;
            SetPhoneDescription(matchingEntry?.Description);

            _scriptLogFilePath = script.LogFilePath;
            _scriptRecordingsFolder = script.RecordingsFolder;
            UpdateScriptLogRecordingUi();

            Steps.Clear();
            foreach (var step in script.Steps)
            {
                // A stored Type that is not a StepType name becomes Numeric.
                var type = Enum.TryParse<StepType>(step.Type, out var parsed) ? parsed : StepType.Numeric;
                Steps.Add(new Step
                {
                    Type = type,
                    Value = step.Value,
                    PauseSecondsBefore = step.PauseSecondsBefore > 0 ? step.PauseSecondsBefore : DefaultPauseSeconds
                });
            }
            // A script with no steps gets one blank step, so the builder always has a row to edit.
            if (Steps.Count == 0)
            {
                AddStep();
            }

            _loadedScriptPath = path;
            _loadedScriptName = name;
            UpdateSaveScriptButtonLabel();
            ShowScriptEditingSections(name);

            AppendStatus("Loaded script \"" + name + "\".");
        }
        catch (Exception ex)
        {
            AppendStatus("Could not load script \"" + name + "\": " + ex.Message);
        }
    }

    private void UpdateSaveScriptButtonLabel()
    {
        // The label and location follow _loadedScriptPath. A non-null path means saving updates
        // that file.
        SaveScriptButton.Content = _loadedScriptPath != null ? "Update Script" : "Save Script";
        ScriptLocationDisplay.Text = _loadedScriptPath ?? "(not saved yet)";
    }

    private void NewScript_Click(object sender, RoutedEventArgs e)
    {
        _loadedScriptPath = null;
        _loadedScriptName = null;
        UpdateSaveScriptButtonLabel();

        // Cleared without the suppress flag. The resulting TextChanged clears the description and
        // closes the popup, because the query is empty.
        PhoneNumberBox.Text = string.Empty;
        Steps.Clear();
        AddStep();

        _scriptLogFilePath = null;
        _scriptRecordingsFolder = null;
        UpdateScriptLogRecordingUi();

        ShowScriptEditingSections("New Script");
        AppendStatus("Started a new script.");
    }

    /// <summary>
    /// Brings a .json script file made elsewhere (or shared by a colleague) into this app: it is loaded right away
    /// so a bad file gets a clear error now instead of failing later, then added to the Script Selector.
    /// </summary>
    private void ImportScript_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import a script file someone shared with you",
            Filter = "Script files (*.json)|*.json|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The loaded result is thrown away. Only whether loading throws matters.
            ScriptFile.Load(dialog.FileName);   // validates the file up front
        }
        catch (Exception ex)
        {
            AppendStatus($"Could not import \"{dialog.FileName}\": {ex.Message}");
            return;
        }

        // Registered under its file name without extension, pointing at the file where it already
        // lies. The file is not copied.
        var name = Path.GetFileNameWithoutExtension(dialog.FileName);
        var registry = AppRegistry.Load();
        registry.AddOrUpdateScript(name, dialog.FileName);
        registry.Save();

        PopulateScriptResults(ScriptSearchBox.Text);
        // The checklist is refreshed only when the Create Batch panel is open (see
        // RefreshBatchChecklistIfOpen).
        RefreshBatchChecklistIfOpen();
        AppendStatus($"Imported \"{name}\" into the \"{EnvironmentContext.Current}\" environment's Script Selector.");
    }

    private void ShowScriptEditingSections(string header)
    {
        CallTargetSectionTitle.Text = header;
        CallTargetSectionTitle.Visibility = Visibility.Visible;
        CallTargetGroupBox.Visibility = Visibility.Visible;
        StepBuilderSectionTitle.Visibility = Visibility.Visible;
        StepBuilderGroupBox.Visibility = Visibility.Visible;
        DialButton.Visibility = Visibility.Visible;
    }

    private void DeleteScript_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptResultsList.SelectedItem is not RegistryEntry entry)
        {
            AppendStatus("Select a script from the list first.");
            return;
        }

        var confirm = MessageBox.Show(
            this,
            "Delete script \"" + entry.Name + "\"? This deletes the file itself:\n" + entry.FilePath,
            "Delete Script",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // A file already gone is skipped. A failed delete is reported, but the registry entry
            // is still removed.
            if (File.Exists(entry.FilePath)) File.Delete(entry.FilePath);
        }
        catch (Exception ex)
        {
            AppendStatus("Could not delete the file on disk (" + ex.Message + "), but removing it from the list.");
        }

        var registry = AppRegistry.Load();
        // Removes every entry whose name matches, ignoring case.
        registry.Scripts.RemoveAll(s => string.Equals(s.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
        registry.Save();

        // If the deleted script was the one currently loaded in the builder, clear that association.
        if (_loadedScriptPath != null &&
            string.Equals(Path.GetFullPath(_loadedScriptPath), Path.GetFullPath(entry.FilePath),
                StringComparison.OrdinalIgnoreCase))
        {
            _loadedScriptPath = null;
            _loadedScriptName = null;
            UpdateSaveScriptButtonLabel();
        }

        PopulateScriptResults(ScriptSearchBox.Text);
        RefreshBatchChecklistIfOpen();
        AppendStatus("Deleted script \"" + entry.Name + "\".");
    }

    private void SaveScript_Click(object sender, RoutedEventArgs e)
    {
        SaveScriptErrorText.Visibility = Visibility.Collapsed;

        // A HangUp step may have an empty value. Every other step needs text.
        if (Steps.Count == 0 || Steps.Any(s => s.Type != StepType.HangUp && string.IsNullOrWhiteSpace(s.Value)))
        {
            ShowSaveScriptError("Fill in all steps before saving a script.");
            return;
        }

        // Checked the same way as in Dial_Click, so a number that can be dialed can also be saved.
        var digits = PhoneFormat.ExtractPhoneDigits(PhoneNumberBox.Text);
        if (!Regex.IsMatch(digits, "^[0-9]{10}$"))
        {
            ShowSaveScriptError("Enter or select a valid 10-digit phone number before saving a script.");
            return;
        }

        bool isUpdate = _loadedScriptPath != null;
        // An update suggests the loaded name and its folder. A new script suggests its digits plus
        // a dash, for example "5551234567-", in the environment's scripts folder.
        string suggestedName = isUpdate ? _loadedScriptName! : (digits.Length > 0 ? digits + "-" : "Script-");
        string existingDirectory = isUpdate
            ? (Path.GetDirectoryName(_loadedScriptPath!) ?? AppPaths.ScriptsDir(EnvironmentContext.Current))
            : AppPaths.ScriptsDir(EnvironmentContext.Current);

        var dialog = new SaveNameDialog(
            isUpdate ? "Update Script" : "Save Script",
            "Script name",
            suggestedName,
            existingDirectory,
            ".json")
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true || dialog.ResultPath == null) return;

        // In update mode, a changed name or folder writes a new file. The user confirms first
        // because the loaded file stays as it was.
        if (isUpdate && dialog.NameOrFolderChanged)
        {
            var confirm = MessageBox.Show(
                this,
                "Saving under a different name or location will create a new script and leave the original file untouched. Continue?",
                "Save As New Script",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;
        }

        // Built from the builder's current state, including the per-script log and recording
        // overrides.
        var script = new ScriptFile
        {
            PhoneNumber = digits,
            LogFilePath = _scriptLogFilePath,
            RecordingsFolder = _scriptRecordingsFolder,
            Steps = Steps.Select(s => new ScriptStepData
            {
                Type = s.Type.ToString(),
                Value = s.Value,
                PauseSecondsBefore = s.PauseSecondsBefore
            }).ToList()
        };

        try
        {
            script.Save(dialog.ResultPath);
            var savedName = Path.GetFileNameWithoutExtension(dialog.ResultPath);

            var registry = AppRegistry.Load();
            registry.AddOrUpdateScript(savedName, dialog.ResultPath);
            registry.Save();

            // The builder now points at the file just written, so the next save updates it.
            _loadedScriptPath = dialog.ResultPath;
            _loadedScriptName = savedName;
            UpdateSaveScriptButtonLabel();
            PopulateScriptResults(ScriptSearchBox.Text);
            RefreshBatchChecklistIfOpen();

            AppendStatus("Script saved as \"" + savedName + "\" -> " + dialog.ResultPath);
        }
        catch (Exception ex)
        {
            AppendStatus("Could not save script: " + ex.Message);
        }
    }

    private void AddStep_Click(object sender, RoutedEventArgs e)
    {
        AddStep();
    }

    private void AddStep()
    {
        // New steps start as Numeric with an empty value. Both Save and Dial refuse them until a
        // value is entered.
        Steps.Add(new Step
        {
            Type = StepType.Numeric,
            Value = string.Empty
        });
    }

    private void RemoveStep_Click(object sender, RoutedEventArgs e)
    {
        // The step is removed by reference, and the CollectionChanged handler renumbers the rest.
        if ((sender as Button)?.Tag is Step step)
        {
            Steps.Remove(step);
        }
    }

    private void RenumberSteps()
    {
        // Assigns 1-based positions. Removing step 2 of 4 makes the old steps 3 and 4 into 2 and
        // 3.
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].Number = i + 1;
        }
    }

    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled blocks the typed text when it is not all digits.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }

    private void AlphaNumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !Regex.IsMatch(e.Text, "^[a-zA-Z0-9 ]+$");
    }

    private void StepValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only a TextBox whose Tag holds a Step is filtered. The rule follows the step's current
        // Type.
        if (sender is not TextBox { Tag: Step step }) return;

        if (step.Type == StepType.Numeric)
        {
            // 0-9 plus the DTMF keys A-D, W (either case), # and *.
            if (!Regex.IsMatch(e.Text, "^[0-9ABCDWw#*]+$")) e.Handled = true;
        }
        else
        {
            // Every non-numeric type, HangUp included, takes letters, digits and spaces.
            if (!Regex.IsMatch(e.Text, "^[a-zA-Z0-9 ]+$")) e.Handled = true;
        }
    }

    private async void Dial_Click(object sender, RoutedEventArgs e)
    {
        StatusBox.Text = string.Empty;

        // A non-null script log replaces the global path for this call only. An empty override
        // makes _logFilePath empty, which turns file logging off for the call. The finally block
        // restores the global path on every exit, including the early returns.
        var previousLogFilePath = _logFilePath;
        if (_scriptLogFilePath != null) _logFilePath = _scriptLogFilePath;
        try
        {
        var digits = PhoneFormat.ExtractPhoneDigits(PhoneNumberBox.Text);
        if (!Regex.IsMatch(digits, "^[0-9]{10}$"))
        {
            AppendStatus("Enter or select a valid 10-digit phone number before dialing.");
            return;
        }

        // Ten validated digits become a +1 number. For example, 5551234567 becomes +15551234567.
        string normalized = "+1" + digits;

        // Checked after the number, so a bad number never brings up the key dialog.
        if (!EnsureDemoKey()) return;

        if (Steps.Count == 0)
        {
            AppendStatus("Add at least one step before dialing.");
            return;
        }

        foreach (var step in Steps)
        {
            if (step.Type != StepType.HangUp && string.IsNullOrWhiteSpace(step.Value))
            {
                AppendStatus($"Step {step.Number} is empty. Fill in every step before dialing.");
                return;
            }
        }

        // A hang-up before the last step means later steps never run - warn about it, but still place the call.
        var hangUpStep = Steps.FirstOrDefault(s => s.Type == StepType.HangUp);
        // Only the first HangUp step is compared with the last step.
        if (hangUpStep != null && !ReferenceEquals(hangUpStep, Steps[^1]))
        {
            AppendStatus($"Heads up: Step {hangUpStep.Number} hangs up the call, so any steps after it will never run.");
        }

        // Blocks only when the count is known to be 0 or less. An unknown count lets the call
        // through.
        if (_remainingCredits is int remaining && remaining <= 0)
        {
            MessageBox.Show(this, UsageTracker.LimitMessage, "Testing Limit Reached",
                MessageBoxButton.OK, MessageBoxImage.Information);
            AppendStatus(UsageTracker.LimitMessage);
            return;
        }

        // Disabled for the whole call, the wait and the recording download, so a second click
        // cannot start another call.
        DialButton.IsEnabled = false;
        AppendStatus("Dialing " + normalized + "...");

        const bool record = true;   // always record this tool's own calls

        var result = await _twilioClient.PlaceCallAsync(normalized, Steps.ToList(), record);

        if (result.Success)
        {
            if (result.Remaining is int newRemaining)
            {
                _remainingCredits = newRemaining;
                UpdateCreditsDisplay();
                AppendStatus($"{newRemaining} test(s) remaining.");
            }

            AppendStatus("Call placed. Call SID: " + result.CallSid);

            if (record && result.CallSid != null)
            {
                // Polls from 3 seconds after placing until a terminal status, for at most 5
                // minutes, or about 100 checks. A failed status request is ignored, and lastStatus
                // keeps the last good value.
                var timeout = TimeSpan.FromMinutes(5);
                var start = DateTime.UtcNow;
                string? lastStatus = null;

                while (DateTime.UtcNow - start < timeout)
                {
                    await Task.Delay(3000);

                    var statusResult = await _twilioClient.GetCallStatusAsync(result.CallSid);
                    if (statusResult.Success)
                    {
                        lastStatus = statusResult.Status;
                        if (TwilioClient.IsTerminalStatus(statusResult.Status)) break;
                    }
                }

                AppendStatus("Call finished (status: " + (lastStatus ?? "unknown/timed out") + ").");

                // Labelled "Call" and saved to the script's own recordings folder when it has one.
                // The steps travel along for the sidecar file and the transcript.
                var savedPath = await FetchAndSaveRecordingAsync(result.CallSid, "Call", AppendStatus,
                    _scriptRecordingsFolder, Steps.ToList());
                // Opens the saved recording with its default application, and only when a file was
                // actually saved and playback is turned on.
                if (savedPath is not null && _playbackSettings.PlayRecordingWhenFinished)
                {
                    try { Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true }); }
                    catch (Exception ex) { AppendStatus($"Saved the recording but couldn't open it automatically ({ex.Message}). Open it manually from: {savedPath}"); }
                }
            }
            else
            {
                AppendStatus("Call placed successfully.");
            }
        }
        else
        {
            AppendStatus("Call failed: " + result.ErrorMessage);
            HandleRefusedCall(result, AppendStatus);
        }

        DialButton.IsEnabled = true;
        }
        finally { _logFilePath = previousLogFilePath; }
    }

    /// <summary>
    /// Depends on EnvironmentContext.Current at the moment it is read, so it follows environment
    /// switches.
    /// </summary>
    private static string DefaultRecordingsFolder => AppPaths.RecordingsDir(EnvironmentContext.Current);

    /// <summary>
    /// Uses the in-memory choice, while CurrentRecordingsFolder below reads the saved settings
    /// again on each call.
    /// </summary>
    private string RecordingsFolder =>
        !string.IsNullOrWhiteSpace(_recordingsFolder) ? _recordingsFolder : DefaultRecordingsFolder;

    /// <summary>
    /// The folder recordings are currently being saved to, read straight from the saved recording settings.
    /// </summary>
    private static string CurrentRecordingsFolder()
    {
        var settings = RecordingSettings.Load();
        return !string.IsNullOrWhiteSpace(settings.RecordingsFolder) ? settings.RecordingsFolder : DefaultRecordingsFolder;
    }

    private void LoadRecordingSettings()
    {
        var settings = RecordingSettings.Load();
        _recordingsFolder = string.IsNullOrWhiteSpace(settings.RecordingsFolder) ? null : settings.RecordingsFolder;
        UpdateRecordingLocationUi();
    }

    private void UpdateRecordingLocationUi()
    {
        RecordingLocationDisplay.Text = RecordingsFolder;
    }

    private void ChooseRecordingLocation_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose where call recordings are saved (local or network drive)",
            UseDescriptionForTitle = true,
            RootFolder = Environment.SpecialFolder.MyComputer,
            SelectedPath = Directory.Exists(RecordingsFolder) ? RecordingsFolder : DefaultRecordingsFolder
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        _recordingsFolder = Path.GetFullPath(dialog.SelectedPath);
        // Stored as a full path, in a settings object that holds only this folder.
        new RecordingSettings { RecordingsFolder = _recordingsFolder }.Save();
        UpdateRecordingLocationUi();
        UpdateScriptLogRecordingUi();
        AppendStatus("Recordings will now be saved to: " + _recordingsFolder);
    }

    /// <summary>
    /// Waits for Twilio to finish processing a call's recordings (they can be queued/processing for a few seconds after the call ends),
    /// downloads each completed one into the recordings folder, and removes it from Twilio once the local copy is verified.
    /// Returns the last saved file's full path if anything was saved, or null if nothing was saved.
    /// </summary>
    private async Task<string?> FetchAndSaveRecordingAsync(
        string callSid,
        string fileLabel,
        Action<string> log,
        string? recordingsFolderOverride = null,
        IReadOnlyList<Step>? scriptSteps = null)
    {
        try
        {
            // A per-script folder wins. Otherwise the saved global setting is read again, so
            // scheduled and batch runs use the latest choice.
            var recordingsFolder = recordingsFolderOverride ?? CurrentRecordingsFolder();
            Directory.CreateDirectory(recordingsFolder);

            // Poll until Twilio reports at least one completed recording (it's processed asynchronously after the call ends)
            var sids = new List<string>();
            // At most 10 checks, 2 seconds apart, or about 20 seconds plus request time. A failed
            // check ends everything at once.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var sidsResult = await _twilioClient.GetRecordingSidsAsync(callSid);
                if (!sidsResult.Success)
                {
                    log("Couldn't check for a recording: " + sidsResult.ErrorMessage);
                    return null;
                }

                // Every completed recording of the call is downloaded, not just the first.
                var completed = sidsResult.Recordings
                    .Where(r => string.Equals(r.Status, "completed", StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Sid)
                    .ToList();

                if (completed.Count > 0)
                {
                    sids = completed;
                    break;
                }

                // A single recording that is absent, failed or deleted ends the wait, even if
                // others are still processing.
                var terminal = sidsResult.Recordings.FirstOrDefault(r =>
                    string.Equals(r.Status, "absent", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Status, "failed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Status, "deleted", StringComparison.OrdinalIgnoreCase));
                if (terminal is not null)
                {
                    log($"Recording {terminal.Sid} won't be downloadable (status: {terminal.Status}).");
                    return null;
                }

                await Task.Delay(2000);
            }

            if (sids.Count == 0)
            {
                log("The recording is still processing after waiting - it may just need more time for a longer call. Try again in a bit, or reach out if this keeps happening.");
                return null;
            }

            string? lastSavedPath = null;

            foreach (var sid in sids)
            {
                // The retry loop below always runs at least once, so this placeholder is always
                // replaced.
                TwilioDownloadResult downloadResult = default!;
                // Up to 3 download attempts, with a 2-second pause after each of the first two
                // failures and none after the last.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    downloadResult = await _twilioClient.DownloadRecordingAsync(sid);
                    if (downloadResult.Success) break;
                    if (attempt < 2) await Task.Delay(2000);
                }

                if (!downloadResult.Success || downloadResult.Data == null)
                {
                    log("Could not download recording " + sid + ": " + downloadResult.ErrorMessage);
                    continue;
                }

                // The name is a timestamp accurate to the second. A recording saved within the same
                // second as an existing file gets a numbered name instead of replacing it.
                var fileName = $"{SanitizeFileName(fileLabel)}_{DateTime.Now:yyyyMMdd_HHmmss}.mp3";
                var filePath = Path.Combine(recordingsFolder, fileName);
                for (var n = 2; File.Exists(filePath); n++)
                    filePath = Path.Combine(recordingsFolder, $"{Path.GetFileNameWithoutExtension(fileName)}_{n}.mp3");

                // The recording only ever gets deleted from Twilio after a confirmed local copy of the exact same size.
                // If the save fails in any way, the call's recordings stay untouched in Twilio - recoverable -
                // instead of being destroyed.
                try
                {
                    await File.WriteAllBytesAsync(filePath, downloadResult.Data);
                }
                catch (Exception ex)
                {
                    log($"WARNING: Could not save recording {sid} to {filePath} ({ex.Message}). " +
                        "It was NOT deleted from Twilio, so it isn't lost - fix the recording location and contact the maintainer to retrieve it.");
                    continue;
                }

                // A file that cannot be checked, or has a different size, keeps the remote copy
                // and moves on to the next recording.
                if (!IsLocalCopyVerified(filePath, downloadResult.Data.Length))
                {
                    log($"WARNING: Recording {sid} was written to {filePath} but the saved file doesn't match what was downloaded. " +
                        "It was NOT deleted from Twilio, so it isn't lost.");
                    continue;
                }

                log("Recording saved: " + filePath);
                lastSavedPath = filePath;
                // The steps sidecar is written only next to a verified file.
                SaveStepsSidecar(filePath, scriptSteps);

                // Local copy verified - only now is it safe to free Twilio's recording storage.
                var deleteResult = await _twilioClient.DeleteRecordingAsync(sid);
                if (deleteResult.Success)
                {
                    log("Removed recording " + sid + " from Twilio (local copy verified).");
                }
                else
                {
                    log("WARNING: Recording saved locally, but it could NOT be removed from Twilio (" + deleteResult.ErrorMessage + "). " +
                        "It will stay in Twilio (and keep incurring storage charges) until deleted. Most likely the API key in config.json is missing Delete permission on Voice > Recordings - add it in the Twilio Console.");
                }

                // Transcription runs after the remote delete attempt and is awaited, so each
                // recording is saved, removed and transcribed before the next.
                if (_transcriptionSettings.Enabled)
                {
                    await TranscribeRecordingToLogAsync(filePath, log, scriptSteps);
                }
            }

            // With several recordings, the path of the last one verified is returned. Null means
            // none was saved.
            return lastSavedPath;
        }
        catch (Exception ex)
        {
            log("Error fetching recording: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Transcribes a saved recording and writes the result to the log - on demand ("Transcribe a Saved Recording...")
    /// or automatically once a transcribe-enabled call's recording is saved.
    /// Makes sure the speech model is available first.
    /// </summary>
    private async Task TranscribeRecordingToLogAsync(string mp3Path, Action<string> log, IReadOnlyList<Step>? scriptSteps)
    {
        try
        {
            // If EnsureModelAsync reports failure, nothing is transcribed and no further line is
            // logged here.
            if (!await RecordingTranscriber.EnsureModelAsync(_transcriptionSettings.ModelName, log)) return;

            log("Transcribing " + Path.GetFileName(mp3Path) + "...");
            var sw = Stopwatch.StartNew();
            var lines = await RecordingTranscriber.TranscribeAsync(mp3Path, _transcriptionSettings, scriptSteps);
            // The header shows how long transcription took in whole seconds, then each line is
            // indented under it. An empty result logs a "no speech" line.
            log($"----- Transcript: {Path.GetFileName(mp3Path)} ({sw.Elapsed.TotalSeconds:0}s to transcribe) -----");
            if (lines.Count == 0)
            {
                log("  (no speech detected)");
            }

            foreach (var line in lines)
            {
                log($"  {line}");
            }
            log("----- End of transcript -----");

            if (_transcriptionSettings.SaveTranscriptFile)
            {
                // SaveTranscriptFile returns the path it wrote, which is logged.
                var txtPath = RecordingTranscriber.SaveTranscriptFile(mp3Path, lines);
                log("Transcript saved: " + txtPath);
            }
        }
        catch (Exception ex)
        {
            log("Recording saved, but it couldn't be transcribed: " + ex.Message);
        }
    }

    private void PlayRecordingCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Only an explicit check counts as on. The value is saved at once so it survives a
        // restart.
        _playbackSettings.PlayRecordingWhenFinished = PlayRecordingCheckBox.IsChecked == true;
        _playbackSettings.Save();
        AppendStatus(_playbackSettings.PlayRecordingWhenFinished
            ? "Recordings will open for playback when a script finishes."
            : "Recordings won't open automatically - they're still saved to the Recording Location.");
    }

    private void TranscribeRecordingsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _transcriptionSettings.Enabled = TranscribeRecordingsCheckBox.IsChecked == true;
        _transcriptionSettings.Save();
        AppendStatus(_transcriptionSettings.Enabled
            ? "Transcribe Recording is on - each call's recording will be transcribed into the log."
            : "Transcribe Recording is off - use \"Transcribe a Saved Recording...\" to transcribe one later.");
    }

    private async void TranscribeSavedRecording_Click(object sender, RoutedEventArgs e)
    {
        // Starts in the script's recordings folder if one is set, otherwise the saved global
        // folder. If that folder does not exist, the environment default is used.
        var startDir = _scriptRecordingsFolder ?? CurrentRecordingsFolder();
        var dialog = new OpenFileDialog
        {
            Title = "Choose a recording to transcribe",
            Filter = "Recordings (*.mp3)|*.mp3|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(startDir) ? startDir : DefaultRecordingsFolder
        };
        if (dialog.ShowDialog(this) != true) return;

        var mp3Path = dialog.FileName;
        // The sidecar's steps, if present, let the transcript show what the script sent alongside
        // what was heard.
        var steps = LoadStepsSidecar(mp3Path);
        if (steps == null)
        {
            AppendStatus("No saved steps found for this recording (it may pre-date this feature), so the transcript will show what was heard only - no Tester Numeric / Hang Up lines.");
        }

        TranscribeSavedRecordingButton.IsEnabled = false;
        try
        {
            await TranscribeRecordingToLogAsync(mp3Path, AppendStatus, steps);

            // Opens the .txt next to the recording only when transcript files are on and that file
            // exists after transcribing.
            var txtPath = Path.ChangeExtension(mp3Path, ".txt");
            if (_transcriptionSettings.SaveTranscriptFile && File.Exists(txtPath))
            {
                try { Process.Start(new ProcessStartInfo(txtPath) { UseShellExecute = true }); }
                catch { /* opening the file is a convenience, not required */ }
            }
        }
        finally
        {
            TranscribeSavedRecordingButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Path for a recording's script-step sidecar (same base name as the .mp3, new .steps.json extension) -
    /// written so a later transcript can show the script's own steps alongside what was heard.
    /// </summary>
    private static string StepsSidecarPath(string mp3Path) => Path.ChangeExtension(mp3Path, ".steps.json");

    private static void SaveStepsSidecar(string mp3Path, IReadOnlyList<Step>? steps)
    {
        // Nothing is written for null or empty steps.
        if (steps == null || steps.Count == 0) return;
        try
        {
            var data = steps.Select(s => new ScriptStepData
                { Type = s.Type.ToString(), Value = s.Value, PauseSecondsBefore = s.PauseSecondsBefore }).ToList();
            File.WriteAllText(StepsSidecarPath(mp3Path), JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // best effort - a missing sidecar only costs transcript attribution, never the recording itself
        }
    }

    /// <summary>
    /// Returns null when there is no sidecar, when the JSON is "null", or when reading or parsing
    /// throws. Stored steps get the same Type and pause fallbacks as loaded scripts.
    /// </summary>
    private static List<Step>? LoadStepsSidecar(string mp3Path)
    {
        try
        {
            var sidecarPath = StepsSidecarPath(mp3Path);
            if (!File.Exists(sidecarPath)) return null;

            var data = JsonSerializer.Deserialize<List<ScriptStepData>>(File.ReadAllText(sidecarPath));
            return data?.Select(s => new Step
            {
                Type = Enum.TryParse<StepType>(s.Type, out var parsed) ? parsed : StepType.Numeric,
                Value = s.Value,
                PauseSecondsBefore = s.PauseSecondsBefore > 0 ? s.PauseSecondsBefore : DefaultPauseSeconds
            }).ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Confirms the saved local copy is both non-empty and the same size as what was downloaded.</summary>
    private static bool IsLocalCopyVerified(string filePath, long expectedBytes)
    {
        try
        {
            var info = new FileInfo(filePath);
            // An expected size of 0 never verifies, so an empty download never leads to deleting
            // the remote recording.
            return info.Exists && expectedBytes > 0 && info.Length == expectedBytes;
        }
        catch
        {
            return false;
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Each character Path.GetInvalidFileNameChars lists becomes '_', so a script named "a/b"
        // gives a file starting "a_b".
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }

    // ================= Batch registry / runner ==================

    private void CreateBatch_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the panel. Only opening it fills the checklist.
        var opening = CreateBatchPanel.Visibility != Visibility.Visible;
        CreateBatchPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;

        if (!opening) return;

        // The filter is cleared before the refresh so the refresh does not apply an old filter.
        BatchScriptFilterBox.Text = string.Empty;
        RefreshBatchChecklist();
    }

    private void CancelCreateBatch_Click(object sender, RoutedEventArgs e)
    {
        // The source list is dropped as well, so the next open does not carry old checks over
        // through RefreshBatchChecklist.
        _batchChecklistView = null;
        _batchChecklistSource = new List<CheckableScriptEntry>();
        BatchScriptChecklist.ItemsSource = null;
        BatchScriptFilterBox.Text = string.Empty;
        SaveBatchErrorText.Visibility = Visibility.Collapsed;

        CreateBatchPanel.Visibility = Visibility.Collapsed;
    }

    private void RefreshBatchChecklist()
    {
        // Keep whatever's already checked across a refresh (e.g. if a script gets saved/deleted while
        // the panel is open) so reopening doesn't silently wipe what the user had picked.
        var previouslyChecked = new HashSet<string>(
            _batchChecklistSource.Where(s => s.IsChecked).Select(s => s.Name),
            StringComparer.OrdinalIgnoreCase);

        // Rebuilt from the registry, sorted by name ignoring case, with checks restored by name.
        // Scripts that are no longer registered drop out.
        var registry = AppRegistry.Load();
        _batchChecklistSource = registry.Scripts
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new CheckableScriptEntry
            {
                Name = s.Name,
                FilePath = s.FilePath,
                IsChecked = previouslyChecked.Contains(s.Name)
            })
            .ToList();

        // A new list gets a new default view, so the view and its filter are set up again each
        // time.
        _batchChecklistView = CollectionViewSource.GetDefaultView(_batchChecklistSource);
        BatchScriptChecklist.ItemsSource = _batchChecklistView;

        var filter = BatchScriptFilterBox.Text.Trim();
        // A blank filter shows every script. Otherwise names containing the text, ignoring case,
        // are shown.
        _batchChecklistView.Filter = filter.Length == 0
            ? null
            : obj => obj is CheckableScriptEntry entry && entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);

        if (_batchChecklistSource.Count == 0)
        {
            AppendBatchStatus("No saved scripts found yet. Use \"Save Script\" on the left to create some first.");
        }
    }

    /// <summary>
    /// Keeps the Create Batch panel in sync with scripts saved or deleted while it's open - it's a
    /// checklist of the registry, so any change there needs to show up here too instead of going stale.
    /// </summary>
    private void RefreshBatchChecklistIfOpen()
    {
        if (CreateBatchPanel.Visibility == Visibility.Visible)
        {
            RefreshBatchChecklist();
        }
    }

    private void BatchScriptFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Before the panel has been filled there is no view to filter.
        if (_batchChecklistView is null) return;

        var filter = BatchScriptFilterBox.Text.Trim();
        _batchChecklistView.Filter = filter.Length == 0
            ? null
            : obj => obj is CheckableScriptEntry entry && entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
        _batchChecklistView.Refresh();
    }

    private void SaveBatch_Click(object sender, RoutedEventArgs e)
    {
        SaveBatchErrorText.Visibility = Visibility.Collapsed;

        // Read from the source list, not the view, so checked scripts hidden by the filter are
        // still included.
        var selected = _batchChecklistSource.Where(s => s.IsChecked).ToList();
        if (selected.Count == 0)
        {
            ShowSaveBatchError("Select at least one script before saving a batch.");
            return;
        }

        if (selected.Count > MaxBatchScripts)
        {
            ShowSaveBatchError($"You selected {selected.Count} scripts. {UsageTracker.BatchSizeLimitMessage}");
            return;
        }

        var dialog = new SaveNameDialog("Save Batch", "Batch name", "Batch-", AppPaths.BatchDir(EnvironmentContext.Current), ".json")
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true || dialog.ResultPath == null) return;

        // Each script is stored by name and path, and RunBatchCoreAsync loads it from that path.
        var batch = new BatchFile
        {
            Scripts = selected
                .Select(c => new BatchScriptRef { Name = c.Name, FilePath = c.FilePath })
                .ToList()
        };

        try
        {
            batch.Save(dialog.ResultPath);
            var savedName = Path.GetFileNameWithoutExtension(dialog.ResultPath);

            var registry = AppRegistry.Load();
            registry.AddOrUpdateBatch(savedName, dialog.ResultPath);
            registry.Save();

            PopulateBatchResults(BatchSearchBox.Text);
            AppendBatchStatus($"Batch saved as \"{savedName}\" with {selected.Count} script(s) -> {dialog.ResultPath}");
        }
        catch (Exception ex)
        {
            AppendBatchStatus("Could not save batch: " + ex.Message);
        }
    }

    private void BatchSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateBatchResults(BatchSearchBox.Text);
    }

    /// <summary>
    /// Reads the registry again on each call, so the list reflects saves, moves and deletes.
    /// </summary>
    private void PopulateBatchResults(string query)
    {
        var registry = AppRegistry.Load();
        BatchResultsList.ItemsSource = registry.SearchBatches(query);
    }

    private void BatchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no batch selected, the preview, delete button and move button are reset.
        if (BatchResultsList.SelectedItem is not RegistryEntry entry)
        {
            BatchScriptsPreviewList.ItemsSource = null;
            DeleteBatchButton.Visibility = Visibility.Collapsed;
            ChangeBatchLocationButton.IsEnabled = false;
            BatchLocationDisplay.Text = "(no batch selected)";
            return;
        }

        DeleteBatchButton.Visibility = Visibility.Visible;
        ChangeBatchLocationButton.IsEnabled = true;
        BatchLocationDisplay.Text = Path.GetDirectoryName(entry.FilePath) ?? entry.FilePath;

        try
        {
            var batch = BatchFile.Load(entry.FilePath);
            BatchScriptsPreviewList.ItemsSource = batch.Scripts.Select(s => s.Name).ToList();
        }
        catch (Exception ex)
        {
            // A batch that will not load shows the error as the only preview line, without a
            // status line.
            BatchScriptsPreviewList.ItemsSource = new List<string> { "(could not load batch: " + ex.Message + ")" };
        }
    }

    private void ChangeBatchLocation_Click(object sender, RoutedEventArgs e)
    {
        if (BatchResultsList.SelectedItem is not RegistryEntry entry)
        {
            AppendBatchStatus("Select a batch from the list first.");
            return;
        }

        if (!File.Exists(entry.FilePath))
        {
            AppendBatchStatus($"Can't move batch \"{entry.Name}\" - its file wasn't found at {entry.FilePath}.");
            return;
        }

        var currentDir = Path.GetDirectoryName(entry.FilePath);
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a new folder for batch \"" + entry.Name + "\" (local or network drive)",
            UseDescriptionForTitle = true,
            SelectedPath = currentDir != null && Directory.Exists(currentDir)
                ? currentDir
                : AppPaths.BatchDir(EnvironmentContext.Current)
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // The file keeps its name in the new folder.
        var newPath = Path.Combine(Path.GetFullPath(dialog.SelectedPath), Path.GetFileName(entry.FilePath));

        // Full paths are compared ignoring case, so choosing the current folder is refused before
        // anything is copied.
        if (string.Equals(Path.GetFullPath(entry.FilePath), newPath, StringComparison.OrdinalIgnoreCase))
        {
            AppendBatchStatus($"Batch \"{entry.Name}\" is already in that folder.");
            return;
        }

        if (File.Exists(newPath))
        {
            var overwrite = MessageBox.Show(
                this,
                $"A file named \"{Path.GetFileName(newPath)}\" already exists in that folder:\n{newPath}\n\nReplace it?",
                "Move Batch",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (overwrite != MessageBoxResult.Yes) return;
        }

        // Copy, verify the new copy still loads as a batch, and only delete the old file if that succeeded -
        // the original is never removed before the new copy is confirmed, so a failure here can't destroy the batch.
        try
        {
            // Overwrite is allowed because any existing file was confirmed just above.
            File.Copy(entry.FilePath, newPath, overwrite: true);
            _ = BatchFile.Load(newPath);
        }
        catch (Exception ex)
        {
            AppendBatchStatus($"Couldn't move batch \"{entry.Name}\" ({ex.Message}). It's unchanged at {entry.FilePath}.");
            return;
        }

        // The registry points at the new copy before the old file is deleted. If the delete fails,
        // the batch still runs from the new location.
        var registry = AppRegistry.Load();
        registry.AddOrUpdateBatch(entry.Name, newPath);
        registry.Save();

        try
        {
            File.Delete(entry.FilePath);
        }
        catch (Exception ex)
        {
            AppendBatchStatus($"Batch now uses the new location, but the old copy couldn't be removed ({ex.Message}): {entry.FilePath}");
        }

        AppendBatchStatus($"Moved batch \"{entry.Name}\" to: {newPath}");
        PopulateBatchResults(BatchSearchBox.Text);

        // PopulateBatchResults replaces the list items with fresh RegistryEntry instances, so re-select
        // by name instead of reusing the old `entry` object (which no longer exists in the list).
        BatchResultsList.SelectedItem = (BatchResultsList.ItemsSource as IEnumerable<RegistryEntry>)?
            .FirstOrDefault(b => string.Equals(b.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
    }

    private void DeleteBatch_Click(object sender, RoutedEventArgs e)
    {
        if (BatchResultsList.SelectedItem is not RegistryEntry entry)
        {
            AppendBatchStatus("Select a batch from the list first.");
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Delete batch \"{entry.Name}\"? This deletes the file itself:\n{entry.FilePath}\n\n(The scripts it references are not deleted, only the batch definition.)",
            "Delete Batch",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Schedules that name this batch are left alone. FireScheduleAsync logs that the batch
            // no longer exists and skips it.
            if (File.Exists(entry.FilePath)) File.Delete(entry.FilePath);
        }
        catch (Exception ex)
        {
            AppendBatchStatus("Could not delete the file on disk (" + ex.Message + "), but removing it from the list.");
        }

        var registry = AppRegistry.Load();
        registry.Batches.RemoveAll(b => string.Equals(b.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
        registry.Save();

        PopulateBatchResults(BatchSearchBox.Text);
        BatchScriptsPreviewList.ItemsSource = null;
        DeleteBatchButton.Visibility = Visibility.Collapsed;
        ChangeBatchLocationButton.IsEnabled = false;
        AppendBatchStatus("Deleted batch \"" + entry.Name + "\".");
    }

    /// <summary>
    /// Outcome of RunBatchCoreAsync. RunBatch_Click uses all four fields. FireScheduleAsync reads
    /// only LimitReached.
    /// </summary>
    private sealed class BatchRunResult
    {
        public bool Cancelled;
        public bool LimitReached;
        public bool AnyRecordingSaved;
        public List<string> Problems = new();
    }

    /// <summary>
    /// Runs each script of a batch in turn: places its call, waits for it to reach a terminal status and saves its recording.
    /// <paramref name="log"/> receives every status line; <paramref name="isCancelled"/> is checked before each script.
    /// Shared by manual and scheduled batch runs.
    /// </summary>
    private async Task<BatchRunResult> RunBatchCoreAsync(BatchFile batch, string batchLabel, Action<string> log, Func<bool> isCancelled)
    {
        // Each script is processed in turn: check for cancel, load, validate the number, check
        // credits, call, wait, fetch the recording. Load, number and call failures skip to the
        // next script. A reached limit or an invalid key stops the batch.
        var result = new BatchRunResult();

        for (var i = 0; i < batch.Scripts.Count; i++)
        {
            if (isCancelled())
            {
                // The skip count includes the current index. With 3 scripts and a cancel during
                // the first call, the check at index 1 reports 2 skipped.
                log($"Batch cancelled - {batch.Scripts.Count - i} script(s) skipped.");
                result.Cancelled = true;
                break;
            }

            var scriptRef = batch.Scripts[i];
            var tag = $"[{i + 1}/{batch.Scripts.Count}] {scriptRef.Name}";

            log($"{tag}: loading script...");

            ScriptFile script;
            try
            {
                script = ScriptFile.Load(scriptRef.FilePath);
            }
            catch (Exception ex)
            {
                log($"{tag}: could not load ({ex.Message}). Skipping.");
                result.Problems.Add($"{scriptRef.Name}: could not load the script file.");
                continue;
            }

            // The stored number must be exactly ten digits as written, since no formatting is
            // removed here.
            if (!Regex.IsMatch(script.PhoneNumber ?? string.Empty, "^[0-9]{10}$"))
            {
                log($"{tag}: invalid or missing phone number in script. Skipping.");
                result.Problems.Add($"{scriptRef.Name}: invalid or missing phone number.");
                continue;
            }

            var steps = script.Steps.Select(s => new Step
            {
                Type = Enum.TryParse<StepType>(s.Type, out var parsed) ? parsed : StepType.Numeric,
                Value = s.Value,
                PauseSecondsBefore = s.PauseSecondsBefore > 0 ? s.PauseSecondsBefore : DefaultPauseSeconds
            }).ToList();

            // Checked before each script with the count updated by the previous call, so a batch
            // stops as soon as credits reach 0.
            if (_remainingCredits is int remainingCredits && remainingCredits <= 0)
            {
                log($"{tag}: {UsageTracker.LimitMessage} Stopping batch here.");
                result.LimitReached = true;
                break;
            }

            const bool record = true;   // always record this tool's own calls

            var normalized = "+1" + script.PhoneNumber;
            log($"{tag}: dialing {normalized}...");

            var callResult = await _twilioClient.PlaceCallAsync(normalized, steps, record);
            if (!callResult.Success || callResult.CallSid == null)
            {
                log($"{tag}: call failed - {callResult.ErrorMessage}");
                // The limit stops the batch and pins the count at 0. Unlike Dial_Click, no message
                // box is shown here. RunBatch_Click shows one afterwards.
                if (callResult.LimitReached)
                {
                    _remainingCredits = 0;
                    UpdateCreditsDisplay();
                    result.LimitReached = true;
                    break;
                }

                // An invalid key stops the batch and removes the key, so the next EnsureDemoKey
                // prompts.
                if (callResult.InvalidKey)
                {
                    DemoConfig.ClearKey();
                    _remainingCredits = null;
                    UpdateCreditsDisplay();
                    result.Problems.Add("The demo key isn't valid. Re-run the batch to enter a new one.");
                    break;
                }

                // Any other call failure is noted and the batch goes on to the next script.
                result.Problems.Add($"{scriptRef.Name}: call failed ({callResult.ErrorMessage}).");
                continue;
            }

            if (callResult.Remaining is int remaining)
            {
                _remainingCredits = remaining;
                UpdateCreditsDisplay();
                log($"{tag}: {remaining} test(s) remaining.");
            }

            log($"{tag}: call placed (SID {callResult.CallSid}), waiting for it to finish...");

            var timeout = TimeSpan.FromMinutes(5);
            var start = DateTime.UtcNow;
            string? lastStatus = null;

            // The same wait as Dial_Click: a check every 3 seconds, for at most 5 minutes.
            while (DateTime.UtcNow - start < timeout)
            {
                await Task.Delay(3000);

                var statusResult = await _twilioClient.GetCallStatusAsync(callResult.CallSid);
                if (statusResult.Success)
                {
                    lastStatus = statusResult.Status;
                    if (TwilioClient.IsTerminalStatus(statusResult.Status)) break;
                }
            }

            log($"{tag}: finished (status: {lastStatus ?? "unknown/timed out"}).");

            // The recordings folder override is null, so batch recordings go to the saved global
            // folder, not a script's own folder.
            var savedPath = await FetchAndSaveRecordingAsync(callResult.CallSid, scriptRef.Name, log, recordingsFolderOverride: null, scriptSteps: steps);
            if (savedPath is not null)
            {
                result.AnyRecordingSaved = true;
            }
        }

        log(result.Cancelled ? $"Batch \"{batchLabel}\" stopped early by user." : $"Batch \"{batchLabel}\" complete.");
        return result;
    }

    private async void RunBatch_Click(object sender, RoutedEventArgs e)
    {
        RunBatchErrorText.Visibility = Visibility.Collapsed;

        if (BatchResultsList.SelectedItem is not RegistryEntry entry)
        {
            AppendBatchStatus("Select a batch from the list first.");
            return;
        }

        // The key is checked before the batch is loaded, so a missing key stops the run before any
        // file is read.
        if (!EnsureDemoKey())
        {
            AppendBatchStatus("A demo key is needed to run a batch.");
            return;
        }

        BatchFile batch;
        try
        {
            batch = BatchFile.Load(entry.FilePath);
        }
        catch (Exception ex)
        {
            AppendBatchStatus("Could not load batch \"" + entry.Name + "\": " + ex.Message);
            return;
        }

        if (batch.Scripts.Count == 0)
        {
            AppendBatchStatus($"Batch \"{entry.Name}\" has no scripts in it.");
            return;
        }

        if (batch.Scripts.Count > MaxBatchScripts)
        {
            AppendBatchStatus($"Batch \"{entry.Name}\" has {batch.Scripts.Count} scripts. {UsageTracker.BatchSizeLimitMessage}");
            return;
        }

        if (_remainingCredits is int currentCredits && currentCredits <= 0)
        {
            MessageBox.Show(this, UsageTracker.LimitMessage, "Testing Limit Reached", MessageBoxButton.OK, MessageBoxImage.Information);
            AppendBatchStatus(UsageTracker.LimitMessage);
            return;
        }

        // Delete and move stay locked during the run, and Cancel stays available until it is
        // pressed.
        RunBatchButton.IsEnabled = false;
        DeleteBatchButton.Visibility = Visibility.Collapsed;
        ChangeBatchLocationButton.IsEnabled = false;
        CancelBatchButton.Visibility = Visibility.Visible;
        CancelBatchButton.IsEnabled = true;
        // Cleared before each run, so a cancel from an earlier run has no effect.
        _batchCancelRequested = false;

        AppendBatchStatus($"Starting batch \"{entry.Name}\" ({batch.Scripts.Count} script(s))...");

        var result = await RunBatchCoreAsync(batch, entry.Name, AppendBatchStatus, () => _batchCancelRequested);

        if (result.LimitReached)
        {
            MessageBox.Show(this, UsageTracker.LimitMessage, "Testing Limit Reached", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        if (result.Problems.Count > 0)
        {
            RunBatchErrorText.Text = $"{result.Problems.Count} script(s) had problems:\n" + string.Join("\n", result.Problems);
            RunBatchErrorText.Visibility = Visibility.Visible;
        }

        if (result.AnyRecordingSaved)
        {
            // Opens the global recordings folder, which is where RunBatchCoreAsync saves.
            try { Process.Start(new ProcessStartInfo(RecordingsFolder) { UseShellExecute = true }); }
            catch (Exception ex) { AppendBatchStatus($"Recordings saved, but couldn't open the folder automatically ({ex.Message}). Find them at: {RecordingsFolder}"); }
        }

        RunBatchButton.IsEnabled = true;
        CancelBatchButton.Visibility = Visibility.Collapsed;
        // Delete and move come back only if a batch is still selected when the run ends.
        DeleteBatchButton.Visibility = BatchResultsList.SelectedItem is RegistryEntry ? Visibility.Visible : Visibility.Collapsed;
        ChangeBatchLocationButton.IsEnabled = BatchResultsList.SelectedItem is RegistryEntry;
    }

    private void CancelBatch_Click(object sender, RoutedEventArgs e)
    {
        // Only a flag. RunBatchCoreAsync reads it before the next script, so the call in progress
        // finishes and its recording is still fetched.
        _batchCancelRequested = true;
        CancelBatchButton.IsEnabled = false;
        AppendBatchStatus("Cancelling... will stop once the current script's call finishes (can't interrupt a call already in progress).");
    }

    // ================= Logging ==================

    private void LoadLogSettings()
    {
        // EffectiveLogFilePath is what the rest of the code treats as the log. Null or empty means
        // logging is off.
        _logFilePath = LogSettings.Load().EffectiveLogFilePath;
        UpdateLogLocationUi();
        UpdateScriptLogRecordingUi();
    }

    private void UpdateLogLocationUi()
    {
        // Null and empty are both "off". The choose button changes its label, and the stop button
        // is hidden.
        if (string.IsNullOrEmpty(_logFilePath))
        {
            LogLocationDisplay.Text = "No logging turned on";
            LogLocationDisplay.Foreground = System.Windows.Media.Brushes.Gray;
            ChooseLogButton.Content = "Choose...";
            StopLogButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            LogLocationDisplay.Text = _logFilePath;
            LogLocationDisplay.Foreground = System.Windows.Media.Brushes.Black;
            ChooseLogButton.Content = "Change...";
            StopLogButton.Visibility = Visibility.Visible;
        }
    }

    private void UpdateScriptLogRecordingUi()
    {
        // The script's own value takes precedence. With a null override the global log shows. An
        // empty override shows "No logging for this script". A path shows that path.
        var effectiveLog = _scriptLogFilePath ?? _logFilePath;
        var loggingOff = string.IsNullOrEmpty(effectiveLog);
        ScriptLogLocationDisplay.Text = loggingOff
            ? (_scriptLogFilePath == string.Empty ? "No logging for this script" : "No logging turned on")
            : effectiveLog;
        ChooseScriptLogButton.Content = loggingOff ? "Choose..." : "Change...";
        StopScriptLogButton.Visibility = loggingOff ? Visibility.Collapsed : Visibility.Visible;
        // Use Default shows for any override, including an opt-out, because both are cleared by
        // going back to null.
        ResetScriptLogButton.Visibility = _scriptLogFilePath != null ? Visibility.Visible : Visibility.Collapsed;

        ScriptRecordingLocationDisplay.Text = _scriptRecordingsFolder ?? CurrentRecordingsFolder();
        ResetScriptRecordingButton.Visibility = _scriptRecordingsFolder != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChooseScriptLogLocation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Choose a log file just for this script",
            FileName = string.IsNullOrEmpty(_scriptLogFilePath) ? "DialScript-log.txt" : Path.GetFileName(_scriptLogFilePath),
            InitialDirectory = string.IsNullOrEmpty(_scriptLogFilePath) ? AppPaths.LogsDir(EnvironmentContext.Current) : Path.GetDirectoryName(_scriptLogFilePath),
            Filter = "Log/Text files (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog(this) != true) return;

        _scriptLogFilePath = dialog.FileName;
        UpdateScriptLogRecordingUi();
        AppendStatus("This script will log to: " + _scriptLogFilePath + " (takes effect once saved).");
    }

    private void StopScriptLogging_Click(object sender, RoutedEventArgs e)
    {
        // Dial_Click copies this empty value into _logFilePath, and WriteToLogFile then writes
        // nothing.
        _scriptLogFilePath = string.Empty;   // empty = this script explicitly opts out of logging (differs from null = use default)
        UpdateScriptLogRecordingUi();
        AppendStatus("This script won't write to a log file (takes effect once saved). Click Use Default to log again.");
    }

    private void ResetScriptLogLocation_Click(object sender, RoutedEventArgs e)
    {
        _scriptLogFilePath = null;
        UpdateScriptLogRecordingUi();
        AppendStatus("This script will use the default log location again (takes effect once saved).");
    }

    private void ChooseScriptRecordingLocation_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose where this script's recordings are saved",
            UseDescriptionForTitle = true,
            RootFolder = Environment.SpecialFolder.MyComputer,
            SelectedPath = _scriptRecordingsFolder != null && Directory.Exists(_scriptRecordingsFolder)
                ? _scriptRecordingsFolder
                : CurrentRecordingsFolder()
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Stored as a full path and saved with the script on its next save.
        _scriptRecordingsFolder = Path.GetFullPath(dialog.SelectedPath);
        UpdateScriptLogRecordingUi();
        AppendStatus("This script will save recordings to: " + _scriptRecordingsFolder + " (takes effect once saved).");
    }

    private void ResetScriptRecordingLocation_Click(object sender, RoutedEventArgs e)
    {
        _scriptRecordingsFolder = null;
        UpdateScriptLogRecordingUi();
        AppendStatus("This script will use the default recording location again (takes effect once saved).");
    }

    private void ChooseLogLocation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Choose log file location",
            FileName = string.IsNullOrEmpty(_logFilePath) ? "DialScript-log.txt" : Path.GetFileName(_logFilePath),
            InitialDirectory = string.IsNullOrEmpty(_logFilePath) ? AppPaths.LogsDir(EnvironmentContext.Current) : Path.GetDirectoryName(_logFilePath),
            Filter = "Log/Text files (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*",
            OverwritePrompt = false
        };

        if (dialog.ShowDialog(this) != true) return;

        _logFilePath = dialog.FileName;
        // Saved right away, unlike the per-script choices, which only live in the script file.
        new LogSettings { LogFilePath = _logFilePath }.Save();
        UpdateLogLocationUi();
        UpdateScriptLogRecordingUi();
        AppendStatus("Logging enabled -> " + _logFilePath);
    }

    private void StopLogging_Click(object sender, RoutedEventArgs e)
    {
        _logFilePath = null;
        // Records the opt-out with LoggingDisabled, so EffectiveLogFilePath can tell "turned off"
        // apart from "never set".
        new LogSettings { LogFilePath = null, LoggingDisabled = true }.Save();
        UpdateLogLocationUi();
        UpdateScriptLogRecordingUi();
        AppendStatus("Logging turned off.");
    }

    private void WriteToLogFile(string line)
    {
        // Null or empty means logging is off, and the line is dropped.
        if (string.IsNullOrEmpty(_logFilePath)) return;

        try
        {
            var dir = Path.GetDirectoryName(_logFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Each line gets a date prefix before the time already in the entry, giving for
            // example "yyyy-MM-dd [HH:mm:ss] message".
            File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd} {line}{Environment.NewLine}");
        }
        catch
        {
            // Logging is best-effort - never let a log write failure break the app.
        }
    }

    private void AppendStatus(string message)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // A newline goes only between entries, so the box never starts with a blank line.
        StatusBox.Text += (StatusBox.Text.Length > 0 ? Environment.NewLine : "") + entry;
        StatusBox.ScrollToEnd();
        WriteToLogFile(entry);
    }

    private void ShareScripts_Click(object sender, RoutedEventArgs e)
    {
        new ShareScriptsHelpDialog { Owner = this }.ShowDialog();
    }

    private void ClearStatus_Click(object sender, RoutedEventArgs e) => StatusBox.Text = string.Empty;

    private void ClearBatchStatus_Click(object sender, RoutedEventArgs e) => BatchStatusBox.Text = string.Empty;

    private void AppendBatchStatus(string message)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        BatchStatusBox.Text += (BatchStatusBox.Text.Length > 0 ? Environment.NewLine : "") + entry;
        BatchStatusBox.ScrollToEnd();
        // Shares the main log file. The "[Batch]" prefix tells batch lines from the main status
        // lines there.
        WriteToLogFile("[Batch] " + entry);
    }
}
