/*
 * Models scheduled batch runs, stores them as JSON for the current environment, and provides the
 * dialog that builds a new run. ScheduleDialog checks its fields in a fixed order, assembles a
 * ScheduledBatchRun and exposes it through Result; it saves nothing itself.
 * ScheduledBatchRunsManager resolves its path from EnvironmentContext.Current on every access, so
 * Load and Save act on whichever environment is current at call time. On a run, only
 * TimeOfDayMinutes is stored for the time of day; TimeOfDay and the display strings are recomputed
 * from stored fields and kept out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ConnectIVRTester
{
    // One scheduled batch run. Recurring schedule types use TimeOfDayMinutes (time of day);
    // single schedules use SingleDateTime. LogFilePath is required.
    public class ScheduledBatchRun
    {
        public string Name { get; set; } = string.Empty;
        public List<string> BatchNames { get; set; } = new();
        public ScheduleType Type { get; set; }
        public DateTime? SingleDateTime { get; set; }   // only used when Type == Single
        public int TimeOfDayMinutes { get; set; }       // minutes since midnight; used for Daily/Weekly
        public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;  // only used when Type == Weekly
        public bool Enabled { get; set; } = true;
        public string LogFilePath { get; set; }
        public DateTime? LastRunAt { get; set; }
        public DateTime? NextRunAt { get; set; }       // next daily/weekly occurrence
        public bool Missed { get; set; }               // run missed because the app wasn't open at the scheduled time

        /// <summary>
        /// Single counts as non-recurring, and so does any value other than Daily or Weekly.
        /// NextRunText uses this to choose between NextRunAt and SingleDateTime.
        /// </summary>
        [JsonIgnore] public bool IsRecurring => Type is ScheduleType.Daily or ScheduleType.Weekly;

        // The next occurrence of this schedule strictly after `after`.
        public DateTime NextOccurrenceAfter(DateTime after)
        {
            if (Type == ScheduleType.Weekly)
            {
                // Days forward to the target weekday, from 0 to 6. For a Monday (1) target after a
                // Wednesday (3), (1 - 3 + 7) % 7 = 5, so the candidate is the following Monday.
                int daysUntil = ((int)DayOfWeek - (int)after.DayOfWeek + 7) % 7;
                var candidate = after.Date.AddDays(daysUntil).Add(TimeOfDay);
                // A same-day candidate at or before `after` moves a full week. For example, a
                // Monday 9:00 target with after = Monday 10:00 gives daysUntil 0 and returns the
                // next Monday at 9:00.
                return candidate > after ? candidate : candidate.AddDays(7);
            }
            // Every type other than Weekly takes this daily path: today at the time of day, or
            // tomorrow when that moment is not strictly later. So after = 9:00 exactly with a 9:00
            // time gives tomorrow at 9:00.
            var dailyCandidate = after.Date.Add(TimeOfDay);
            return dailyCandidate > after ? dailyCandidate : dailyCandidate.AddDays(1);
        }

        [JsonIgnore]
        public string NextRunText
        {
            get
            {
                // Checks run in priority order: a missed run is reported even when the schedule is
                // disabled, and disabled hides any stored next time.
                if (Missed) return "Not run - the app wasn't open at the scheduled time";
                if (!Enabled) return "Next run: - (disabled)";
                if (IsRecurring && NextRunAt.HasValue) return $"Next run: {NextRunAt.Value:ddd MMM d} at {NextRunAt.Value:h:mm tt}";
                // A one-time run shows its date only until LastRunAt is set; after that it falls
                // through to the empty string.
                if (Type == ScheduleType.Single && SingleDateTime.HasValue && LastRunAt == null)
                    return $"Next run: {SingleDateTime.Value:ddd MMM d} at {SingleDateTime.Value:h:mm tt}";
                return string.Empty;   // one-time schedule that has already run - no next run
            }
        }

        [JsonIgnore]
        public TimeSpan TimeOfDay
        {
            get => TimeSpan.FromMinutes(TimeOfDayMinutes);
            // The int cast truncates fractional minutes, so 9:30:45 stores 570; only
            // TimeOfDayMinutes reaches the JSON.
            set => TimeOfDayMinutes = (int)value.TotalMinutes;
        }

        /// <summary>
        /// The time is formatted by adding it to today's date, so 570 minutes prints as 9:30 AM and
        /// a weekly Monday run reads "Weekly on Mondays at 9:30 AM".
        /// </summary>
        [JsonIgnore]
        public string ScheduleDescription => Type switch
        {
            ScheduleType.Single => SingleDateTime.HasValue ? $"Once, {SingleDateTime.Value:MMM d, yyyy} at {SingleDateTime.Value:h:mm tt}" : "Once (no date set)",
            ScheduleType.Daily => $"Daily at {DateTime.Today.Add(TimeOfDay):h:mm tt}",
            ScheduleType.Weekly => $"Weekly on {DayOfWeek}s at {DateTime.Today.Add(TimeOfDay):h:mm tt}",
            _ => "Unknown"
        };

        /// <summary>
        /// Names are joined in their stored order; an empty list gets a placeholder instead.
        /// </summary>
        [JsonIgnore] public string BatchesSummary => BatchNames.Count == 0 ? "(no batches selected)" : string.Join(", ", BatchNames);
        /// <summary>
        /// Labels the action the toggle would take, so it always shows the opposite of the current
        /// state.
        /// </summary>
        [JsonIgnore] public string EnableButtonLabel => Enabled ? "Disable" : "Enable";
    }

    /// <summary>
    /// Root object of scheduledruns.json; its only property is the Runs list.
    /// </summary>
    public class ScheduledBatchRunsData
    {
        public List<ScheduledBatchRun> Runs { get; set; } = new();
    }

    public static class ScheduledBatchRunsManager
    {
        public static string FilePath => Path.Combine(AppPaths.EnvironmentDir(EnvironmentContext.Current), "scheduledruns.json");

        public static ScheduledBatchRunsData Load()
        {
            // Any failure, such as an unreadable file or malformed JSON, is swallowed and yields
            // an empty data set. A missing file or a JSON null literal gives the same result.
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // Property names match case-insensitively, so "runs" and "Runs" both fill the
                    // list.
                    var data = JsonSerializer.Deserialize<ScheduledBatchRunsData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (data != null) return data;
                }
            }
            catch { }
            return new ScheduledBatchRunsData();
        }

        public static void Save(ScheduledBatchRunsData data)
        {
            // The folder is created first because WriteAllText does not create it. Unlike Load, IO
            // or serialization errors here reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Each save overwrites the whole file with the full list.
            File.WriteAllText(FilePath, json);
        }
    }

    /// <summary>
    /// Checklist row for one batch; Save_Click reads IsChecked back to collect the selected names.
    /// </summary>
    public class CheckableBatchEntry
    {
        public string Name { get; set; } = string.Empty;
        public bool IsChecked { get; set; }
    }

    // Builds or edits a scheduled batch run - name, batch checklist, schedule type, time, and log location.
    public partial class ScheduleDialog : Window
    {
        /// <summary>
        /// Sorted rows bound to the checklist, kept so Save_Click can read the check states without
        /// going through the control.
        /// </summary>
        private readonly List<CheckableBatchEntry> _batchChecklistSource;

        /// <summary>
        /// Stays null until Save_Click passes validation. It is set before DialogResult, so the
        /// caller sees it once ShowDialog returns.
        /// </summary>
        public ScheduledBatchRun? Result { get; private set; }

        public ScheduleDialog(List<string> availableBatchNames)
        {
            InitializeComponent();

            // Names are sorted ignoring case, so "alpha" and "Beta" list as alpha, Beta; every row
            // starts unchecked.
            _batchChecklistSource = availableBatchNames
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new CheckableBatchEntry { Name = n })
                .ToList();
            BatchChecklist.ItemsSource = _batchChecklistSource;

            // Populate the time picker at 15-minute intervals.
            for (int m = 0; m < 24 * 60; m += 15)
            {
                var time = DateTime.Today.AddMinutes(m).ToString("h:mm tt");
                // Tag carries the minutes since midnight that Save_Click reads back; the label is
                // display only. The loop gives 96 items, from 12:00 AM to 11:45 PM.
                TimeOfDayBox.Items.Add(new ComboBoxItem { Content = time, Tag = m });
            }
            // Index 36 is 36 × 15 = 540 minutes.
            TimeOfDayBox.SelectedIndex = 36;   // 9:00 AM
            DatePickerControl.SelectedDate = DateTime.Today;

            // Focus is set once the window has loaded, so typing starts in the name field.
            Loaded += (_, _) => NameBox.Focus();
        }

        private void ScheduleType_Changed(object sender, RoutedEventArgs e)
        {
            if (DatePickerControl == null || DayOfWeekBox == null) return;   // fires during InitializeComponent
            // Daily checks neither of these radios, so it hides both the date picker and the day
            // box.
            DatePickerControl.Visibility = SingleRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            DayOfWeekBox.Visibility = WeeklyRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChooseLog_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name is the schedule name with invalid file-name characters replaced;
            // for example, "Nightly:A" gives "Nightly_A-log.txt". No overwrite warning appears
            // when an existing file is picked.
            var dialog = new SaveFileDialog
            {
                Title = "Choose log file for this schedule",
                FileName = string.IsNullOrWhiteSpace(NameBox.Text) ? "schedule-log.txt" : SanitizeFileName(NameBox.Text) + "-log.txt",
                InitialDirectory = AppPaths.LogsDir(EnvironmentContext.Current),
                Filter = "Log/Text files (*.log;*.txt)|*.log;*.txt|All files (*.*)|*.*",
                OverwritePrompt = false
            };
            // Cancelling leaves any earlier log path in the box.
            if (dialog.ShowDialog(this) == true)
                LogLocationBox.Text = dialog.FileName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs in this order and stops at the first failure, leaving the dialog
            // open with a warning. A name of only spaces trims to empty and fails.
            var name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Enter a name for this schedule.", "Name required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var batchNames = _batchChecklistSource.Where(b => b.IsChecked).Select(b => b.Name).ToList();
            if (batchNames.Count == 0)
            {
                MessageBox.Show(this, "Select at least one batch to run.", "Batch required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(LogLocationBox.Text))
            {
                MessageBox.Show(this, "Choose a log file location - this schedule runs unattended, so it needs somewhere to record what happened.", "Log location required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Weekly is the fallback when neither Single nor Daily is checked.
            var scheduleType = SingleRadio.IsChecked == true ? ScheduleType.Single
                : DailyRadio.IsChecked == true ? ScheduleType.Daily
                : ScheduleType.Weekly;

            if (scheduleType == ScheduleType.Single && DatePickerControl.SelectedDate == null)
            {
                MessageBox.Show(this, "Choose a date for this one-time schedule.", "Date required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (scheduleType == ScheduleType.Weekly && DayOfWeekBox.SelectedItem == null)
            {
                MessageBox.Show(this, "Choose a day of the week.", "Day required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Tag was boxed as an int when the items were built, so the unboxing cast matches;
            // the 9:00 AM item yields 540.
            int minutes = (int)((ComboBoxItem)TimeOfDayBox.SelectedItem).Tag;
            // TimeOfDayMinutes is set for every type. NextRunAt, LastRunAt and Missed keep their
            // defaults.
            var run = new ScheduledBatchRun
            {
                Name = name,
                BatchNames = batchNames,
                Type = scheduleType,
                TimeOfDayMinutes = minutes,
                Enabled = EnabledCheckBox.IsChecked == true,
                LogFilePath = LogLocationBox.Text
            };

            if (scheduleType == ScheduleType.Single)
            {
                // The picked date's time part is dropped and the selected minutes are added, so
                // 540 gives that day at 9:00 AM. A result equal to now counts as already passed.
                var date = DatePickerControl.SelectedDate!.Value.Date;
                var dateTime = date.AddMinutes(minutes);
                if (dateTime <= DateTime.Now)
                {
                    MessageBox.Show(this, "That date and time have already passed. Choose a future date/time for a one-time schedule.", "Time already passed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                run.SingleDateTime = dateTime;
            }
            else if (scheduleType == ScheduleType.Weekly)
            {
                // The item text must be an exact DayOfWeek name such as "Monday"; Enum.Parse is
                // case-sensitive here and throws on any other text.
                var dayName = ((ComboBoxItem)DayOfWeekBox.SelectedItem).Content!.ToString()!;
                run.DayOfWeek = Enum.Parse<DayOfWeek>(dayName);
            }

            Result = run;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <summary>
        /// Replaces each character the platform disallows in file names with '_'.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
