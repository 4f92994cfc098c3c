using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ConnectIVRTester
{
    public partial class NewEnvironmentDialog : Window
    {
        private readonly List<string> _existing;

        // Returns the name the user typed, or null if cancelled.
        public string? ResultName { get; private set; }

        public NewEnvironmentDialog(List<string> existingEnvironments)
        {
            InitializeComponent();
            _existing = existingEnvironments;
            // Focus waits for Loaded because the text box can't take keyboard focus before the
            // window is shown.
            Loaded += (_, _) => NameBox.Focus();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed name is what gets checked and returned, so "  QA " comes back as "QA".
            string name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Enter a name for the environment.", "Name required",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The duplicate check ignores case, so "qa" is refused when "QA" exists.
            if (_existing.Any(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, $"An environment named \"{name}\" already exists.", "Already exists",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Directory names can't contain any of these -- catch it here rather than failing
            // later with a confusing file-system error.
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            if (name.Any(c => invalid.Contains(c)))
            {
                MessageBox.Show(this, "Environment names can't contain characters that aren't valid in a folder name.",
                    "Invalid characters", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ResultName is set only on this path, so it stays null whenever the dialog is
            // cancelled or closed.
            ResultName = name;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    // ---------------------------------------------------------------------------------------------
    // Phone book: a saved collection of numbers the tester uses when logging into an application.
    // Each environment has its own, kept alongside that environment's settings.
    // ---------------------------------------------------------------------------------------------

    public class PhoneBookEntry
    {
        public string Number { get; set; } = string.Empty;   // stored as a clean, unformatted digit string
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Derived from Number on every read and never written to the JSON file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string FormattedNumber => PhoneFormat.Format(Number);

        /// <summary>
        /// Example: "5551234567" with "Main line" shows "(555)123-4567 — Main line". With no
        /// description, only the formatted number shows.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayText => string.IsNullOrEmpty(Description)
            ? FormattedNumber
            : $"{FormattedNumber} — {Description}";
    }

    public class PhoneBook
    {
        public List<PhoneBookEntry> Entries { get; set; } = new();

        /// <summary>
        /// Resolved on every access, so switching EnvironmentContext.Current makes Load and Save
        /// use the new environment's file.
        /// </summary>
        public static string FilePath => System.IO.Path.Combine(AppPaths.EnvironmentDir(EnvironmentContext.Current), "phonebook.json");

        /// <summary>
        /// A missing, unreadable or malformed file, or a JSON null, gives an empty book rather than
        /// an exception.
        /// </summary>
        public static PhoneBook Load()
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    string json = System.IO.File.ReadAllText(FilePath);
                    var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var pb = System.Text.Json.JsonSerializer.Deserialize<PhoneBook>(json, opts);
                    if (pb != null) return pb;
                }
            }
            catch { /* fall through to a blank book */ }
            return new PhoneBook();
        }

        /// <summary>
        /// Unlike Load, this does not catch errors, so a failed write reaches the caller.
        /// </summary>
        public void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            string json = System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(FilePath, json);
        }

        // Returns false (and adds nothing) if a number with the same digits already exists.
        public bool AddNumber(string digits, string description)
        {
            // This is an exact string match, so callers must pass digits that are already
            // extracted. "555-1234" and "5551234" would otherwise both be stored.
            if (Entries.Any(e => e.Number == digits)) return false;
            Entries.Add(new PhoneBookEntry { Number = digits, Description = description });
            // The list is re-sorted after each add to keep it in order, and Search relies on that
            // order when the query is empty.
            SortNumerically();
            return true;
        }

        /// <summary>
        /// Removing a number that isn't present is a no-op.
        /// </summary>
        public void RemoveNumber(string digits) => Entries.RemoveAll(e => e.Number == digits);

        public void SortNumerically()
        {
            // Plain binary (ordinal) ordering, not culture-aware text collation. The numbers are
            // pure digits, so this is exactly numeric order -- localized collation would treat
            // these numbers as text and could order them oddly.
            Entries.Sort((a, b) => string.CompareOrdinal(a.Number, b.Number));
        }

        // All numbers whose digit string contains the given digits, sorted numerically.
        public List<PhoneBookEntry> Search(string digitQuery)
        {
            // An empty query returns a copy in the stored order, so callers can change the result
            // without touching Entries.
            if (string.IsNullOrEmpty(digitQuery)) return new List<PhoneBookEntry>(Entries);
            return Entries.Where(e => e.Number.Contains(digitQuery))
                          .OrderBy(e => e.Number, StringComparer.Ordinal)
                          .ToList();
        }

        // Searches the phone-number list. Matches numbers by their digits (so a formatted or
        // partially entered number finds the stored digit string) and also descriptions
        // (so a letter search finds a number whose description contains it).
        public List<PhoneBookEntry> SearchByNumberOrDescription(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<PhoneBookEntry>(Entries);
            // A letter-only query yields no digits. The length check below stops "" from matching
            // every number, since Contains("") is always true.
            string digits = PhoneFormat.ExtractDigits(query);
            return Entries.Where(e =>
                    (digits.Length > 0 && e.Number.Contains(digits)) ||
                    e.Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => e.Number, StringComparer.Ordinal)
                .ToList();
        }

    }

    /// <summary>Extracts and formats phone numbers for the test bed: up to 10 digits, no more.</summary>
    public static class PhoneFormat
    {
        public static string ExtractDigits(string text) =>
            new string(text.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Pulls the phone number out of an entry that may include a formatted value after a dash
        /// separator. Everything before that separator is the number; anything after it is just
        /// the display and is ignored, so pasting the whole string into a login box still logs
        /// into the right number. The separator is a plain "-" with a space on each side (" - "),
        /// so a genuine number with a dash in it is not mistaken for the separator.
        /// </summary>
        public static string ExtractPhoneDigits(string text)
        {
            int dash = text.IndexOf(" - ", StringComparison.Ordinal);
            // Example: "5551234567 - (555)123-4567" gives "5551234567". A text without " - " has
            // all of its digits kept.
            return ExtractDigits(dash >= 0 ? text[..dash] : text);
        }

        /// <summary>
        /// Formats digits as (NPA)NXX-XXXX, truncating at 10 digits and showing whatever is
        /// complete so far as the tester types.
        /// </summary>
        public static string Format(string digits)
        {
            // Digits past the tenth are dropped, so an 11-digit entry shows only its first ten.
            if (digits.Length > 10) digits = digits[..10];
            if (digits.Length == 0) return string.Empty;
            // Partial entries display as they are typed: "55" shows as "(55", "55512" as
            // "(555)12", and "5551234567" as "(555)123-4567".
            if (digits.Length < 4) return "(" + digits;
            if (digits.Length < 7) return "(" + digits[..3] + ")" + digits[3..];
            return $"({digits[..3]}){digits[3..6]}-{digits[6..]}";
        }
    }
}
