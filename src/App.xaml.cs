/*
 * Builds the WPF application, sets MainWindow.xaml as its first window, and runs its message loop.
 */
using System;
using System.Windows;

namespace ConnectIVRTester;

public class App : Application
{
    public void InitializeComponent() => StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);

    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
