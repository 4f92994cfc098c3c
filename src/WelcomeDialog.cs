using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ConnectIVRTester;

/// <summary>
/// Says where to start, once per installation (guarded by a marker file in AppData, like
/// SampleDataSeeder).
/// </summary>
public class WelcomeDialog : Window
{
    private static string MarkerPath => Path.Combine(AppPaths.AppDataRoot, "welcome_shown.txt");

    public WelcomeDialog()
    {
        Title = "Welcome";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var root = new StackPanel { Margin = new Thickness(16) };

        root.Children.Add(new TextBlock
        {
            Text = "The Production environment already holds two sample scripts and a batch that runs them, " +
                   "calling the Test Number in your Phone Book.\n\n" +
                   "To place your first call, pick a script in the Script Selector, press Load Script, then press Dial.",
            TextWrapping = TextWrapping.Wrap
        });

        var ok = new Button
        {
            Content = "OK",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true
        };
        ok.Click += delegate { DialogResult = true; };
        root.Children.Add(ok);

        Content = root;
    }

    /// <summary>No-op once the marker exists; safe to call on every first render.</summary>
    public static void ShowOnce(Window owner)
    {
        if (File.Exists(MarkerPath)) return;

        new WelcomeDialog { Owner = owner }.ShowDialog();

        // A failure to write the marker only means the welcome shows again on the next start.
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataRoot);
            File.WriteAllText(MarkerPath, $"Welcome shown at {DateTime.Now}");
        }
        catch { }
    }
}
