using System.ComponentModel;
using System.Windows;
using MIROTIA.App.ViewModels;
using MIROTIA.Core.Interfaces;

namespace MIROTIA.App.Views;

public partial class MainWindow : Window
{
    private readonly ISettingsService _settings;
    private readonly System.Windows.Forms.NotifyIcon _tray = new() { Icon = System.Drawing.SystemIcons.Application, Text = "MIROTIA" };
    // Set by the tray menu's Exit, so CloseToTray does not swallow that close.
    private bool _exiting;

    public MainWindow(MainViewModel viewModel, ISettingsService settings)
    {
        InitializeComponent();
        DataContext = viewModel;
        _settings = settings;

        _tray.MouseClick += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
            _tray.Visible = false;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        };
        _tray.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { _exiting = true; Close(); });
        Closed += (_, _) => _tray.Dispose();
    }

    // Settings are read at the moment of the event, so a saved change takes effect at once.
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && _settings.Current.MinimizeToTray) HideToTray();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_exiting || !_settings.Current.CloseToTray) return;
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        Hide();
        _tray.Visible = true;
    }
}
