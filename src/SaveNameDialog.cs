/*
 * Collects a file name and an existing folder and joins them with a fixed extension into
 * ResultPath. The constructor seeds both boxes and the preview; name edits and Browse refresh the
 * preview, and Save applies the same sanitising before checking the folder. ResultPath is set only
 * when Save succeeds, alongside DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace ConnectIVRTester;

/// <summary>
/// Generic save dialog: lets the user confirm/type a name AND pick any folder
/// (local drive or network UNC path) before saving a script, batch, or phone book entry.
/// The folder picker uses FolderBrowserDialog (folders only) rather than a full file dialog.
/// </summary>
public partial class SaveNameDialog : Window
{
    private readonly string _extension;
    private readonly string _originalDefaultName;
    private readonly string _originalDefaultFolder;

    public string ResultPath { get; private set; }

    /// <summary>
    /// True if the user changed the name or folder from what was suggested.
    /// </summary>
    public bool NameOrFolderChanged =>
        NameBox.Text != _originalDefaultName || FolderBox.Text != _originalDefaultFolder;

    public SaveNameDialog(string title, string promptText, string defaultName, string defaultFolder, string extension)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = promptText;
        // Callers may pass "json" or ".json"; both become ".json".
        _extension = extension.StartsWith(".") ? extension : "." + extension;
        // Kept for NameOrFolderChanged, which compares raw box text, so even added spaces count as
        // a change.
        _originalDefaultName = defaultName;
        _originalDefaultFolder = defaultFolder;

        NameBox.Text = defaultName;
        FolderBox.Text = defaultFolder;
        UpdatePreview();

        NameBox.TextChanged += (_, _) => UpdatePreview();

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            // The caret goes to the end so the suggested name can be extended rather than retyped.
            NameBox.CaretIndex = NameBox.Text.Length;
        };
    }

    private void UpdatePreview()
    {
        // Same sanitising as Save_Click, so the preview shows the exact saved name; a blank or
        // all-space name shows the prompt instead.
        string name = SanitizeFileName(NameBox.Text.Trim());
        FullPathPreview.Text = string.IsNullOrEmpty(name)
            ? "Enter a name above."
            : $"Will save as: {Path.Combine(FolderBox.Text, name + _extension)}";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // A folder that does not exist is passed as an empty SelectedPath.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder (local or network drive)",
            UseDescriptionForTitle = true,
            RootFolder = Environment.SpecialFolder.MyComputer,
            SelectedPath = Directory.Exists(FolderBox.Text) ? FolderBox.Text : ""
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            FolderBox.Text = Path.GetFullPath(dialog.SelectedPath);
            UpdatePreview();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = SanitizeFileName(NameBox.Text.Trim());
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show(this, "Enter a name before saving.", "Name required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!Directory.Exists(FolderBox.Text))
        {
            MessageBox.Show(this, "Choose a valid save location first.", "Location required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // For example, name "Test:1" with extension "json" gives "Test_1.json" inside the chosen
        // folder.
        ResultPath = Path.Combine(FolderBox.Text, name + _extension);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static string SanitizeFileName(string name)
    {
        // Each character invalid in a file name, path separators included, becomes '_', so "a/b"
        // becomes "a_b".
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
