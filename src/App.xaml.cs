using Microsoft.UI.Xaml;

namespace GalnoNor.Optimizer;

public partial class App : Application
{
    /// <summary>
    /// The main window once launched; null before OnLaunched and in runs that show no window.
    /// </summary>
    public static MainWindow? CurrentWindow { get; private set; }

    public MainWindow? MainWindow => CurrentWindow;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        CurrentWindow = new MainWindow();
        CurrentWindow.Activate();
    }
}
