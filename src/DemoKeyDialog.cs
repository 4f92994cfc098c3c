/*
 * Modal WPF dialog, built in code, that collects a demo key and closes with a true result only
 * when the typed key matches the expected pattern. The caller reads EnteredKey after ShowDialog
 * returns true.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ConnectIVRTester;

/// <summary>
/// Asks the user for a demo key.
/// </summary>
public class DemoKeyDialog : Window
{
    private readonly TextBox _keyBox;
    /// <summary>
    /// Normalises what is read, so "ds-abcd-2345-wxyz " comes back as "DS-ABCD-2345-WXYZ" and
    /// passes the check.
    /// </summary>
    public string EnteredKey => _keyBox.Text.Trim().ToUpperInvariant();

    public DemoKeyDialog(string? message = null)
    {
        Title = "Enter your demo key";
        Width = 460;
        // Only the width is fixed; the height follows the content, so a long message wraps instead
        // of being cut off.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var root = new StackPanel { Margin = new Thickness(16) };

        root.Children.Add(new TextBlock
        {
            Text = message ?? "Enter your demo key (it looks like DS-XXXX-XXXX-XXXX).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        _keyBox = new TextBox
        {
            Padding = new Thickness(4),
            FontSize = 14,
            FontFamily = new FontFamily("Consolas")
        };
        root.Children.Add(_keyBox);

        var hint = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        hint.Inlines.Add("Don't have a key? ");
        var link = new Hyperlink(new Run("Get a free demo key on our website"));
        link.Click += delegate
        {
            try { Process.Start(new ProcessStartInfo("https://www.product.example/#demo") { UseShellExecute = true }); }
            catch { /* no browser available - nothing useful to do here */ }
        };
        hint.Inlines.Add(link);
        hint.Inlines.Add(". It is shown on the page and emailed to you.");
        root.Children.Add(hint);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        // IsCancel lets Escape close the dialog with a false result.
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 4, 12, 4), IsCancel = true };
        buttons.Children.Add(cancel);

        // IsDefault makes Enter run the same validation as clicking OK.
        var ok = new Button { Content = "OK", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        ok.Click += delegate
        {
            // Each group is four characters from A–Z and 2–9, so a key containing 0 or 1 is
            // rejected.
            if (!Regex.IsMatch(EnteredKey, @"^DS-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}$"))
            {
                MessageBox.Show(this, "That doesn't look like a valid demo key. It should look like DS-XXXX-XXXX-XXXX.",
                    "Demo key", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returning keeps the dialog open with the typed text, so the user can correct it.
                return;
            }
            // Setting DialogResult closes a dialog opened with ShowDialog.
            DialogResult = true;
        };
        buttons.Children.Add(ok);

        root.Children.Add(buttons);
        Content = root;

        // Focus is set on Loaded so the user can start typing the key straight away.
        Loaded += delegate { _keyBox.Focus(); };
    }
}
