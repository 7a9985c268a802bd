/*
 * Gives a view system information and repair actions, all carried out through the tools service
 * held in _tools. The info strings show "Loading..." until RefreshInfoAsync fills them, and the
 * commands pass user actions to the same service. Each entry in the fixed QuickUtilities list
 * carries a script and a window flag that RunQuickUtilityAsync hands to the service.
 * UtilityFeedback is shared by the quick utilities and the update policy command, so whichever
 * finishes last sets the text. Restore point progress goes to its own RestorePointStatus.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class ToolsViewModel : ObservableObject
{
    private readonly ISystemToolsService _tools;

    /// <summary>
    /// These placeholders stay until RefreshInfoAsync runs, since the constructor loads nothing.
    /// </summary>
    [ObservableProperty]
    private string _networkSummary = "Loading...";

    [ObservableProperty]
    private string _windowsUpdateStatus = "Loading...";

    /// <summary>
    /// Unlike its neighbours, this starts as a mode value rather than a placeholder, until the
    /// service reports the real mode.
    /// </summary>
    [ObservableProperty]
    private string _updatePolicyMode = "default";

    [ObservableProperty]
    private string _diskHardwareInfo = "Loading...";

    [ObservableProperty]
    private string _windowsVersionInfo = "Loading...";

    [ObservableProperty]
    private string _restorePointStatus = string.Empty;

    [ObservableProperty]
    private string _utilityFeedback = string.Empty;

    /// <summary>
    /// Script is what runs, while CommandBadge is only display text; for the service and repair
    /// entries the two differ. Only the sfc and dism entries set RunInWindow.
    /// </summary>
    public ObservableCollection<QuickUtilityItem> QuickUtilities { get; } =
    [
        new QuickUtilityItem
        {
            Id = "flush-dns",
            Name = "Flush DNS Cache",
            CommandBadge = "ipconfig /flushdns",
            Description = "Clear the Windows DNS resolver cache.",
            ButtonLabel = "Flush",
            Script = "ipconfig /flushdns"
        },
        new QuickUtilityItem
        {
            Id = "release-ip",
            Name = "Release IP",
            CommandBadge = "ipconfig /release",
            Description = "Release current DHCP IP address.",
            ButtonLabel = "Release",
            Script = "ipconfig /release"
        },
        new QuickUtilityItem
        {
            Id = "renew-ip",
            Name = "Renew IP",
            CommandBadge = "ipconfig /renew",
            Description = "Request a fresh IP address from DHCP.",
            ButtonLabel = "Renew",
            Script = "ipconfig /renew"
        },
        new QuickUtilityItem
        {
            Id = "fix-bluetooth",
            Name = "Restart Bluetooth Service",
            CommandBadge = "bthserv",
            Description = "Restart Bluetooth service to fix pairing drops.",
            ButtonLabel = "Restart",
            Script = "Stop-Service -Name 'bthserv' -Force -ErrorAction SilentlyContinue; Start-Service -Name 'bthserv' -ErrorAction SilentlyContinue"
        },
        new QuickUtilityItem
        {
            Id = "restart-audio",
            Name = "Restart Audio Service",
            CommandBadge = "Audiosrv",
            Description = "Restart Windows Audio service to restore sound.",
            ButtonLabel = "Restart",
            Script = "Stop-Service -Name 'Audiosrv' -Force -ErrorAction SilentlyContinue; Start-Service -Name 'Audiosrv' -ErrorAction SilentlyContinue"
        },
        new QuickUtilityItem
        {
            Id = "net-reset",
            Name = "Network Stack Reset",
            CommandBadge = "netsh winsock reset",
            Description = "Reset Winsock catalog and TCP/IP stack.",
            ButtonLabel = "Reset",
            Script = "netsh winsock reset; netsh int ip reset; Write-Output 'Network reset done. Restart recommended.'"
        },
        new QuickUtilityItem
        {
            Id = "sfc",
            Name = "System File Checker",
            CommandBadge = "sfc /scannow",
            Description = "Scan and repair protected Windows system files.",
            ButtonLabel = "Repair",
            RunInWindow = true,
            Script = "sfc /scannow; Write-Host 'SFC completed.'"
        },
        new QuickUtilityItem
        {
            Id = "dism",
            Name = "DISM Health Restore",
            CommandBadge = "dism /restorehealth",
            Description = "Repair the Windows component store image.",
            ButtonLabel = "Repair",
            RunInWindow = true,
            Script = "dism /online /cleanup-image /restorehealth; Write-Host 'DISM completed.'"
        }
    ];

    public ToolsViewModel(ISystemToolsService tools)
    {
        _tools = tools;
    }

    [RelayCommand]
    public async Task RefreshInfoAsync()
    {
        // The calls are awaited one after another, so a refresh takes the sum of their times. If
        // one throws, the properties after it keep their previous values.
        NetworkSummary = await _tools.GetNetworkSummaryAsync();
        WindowsUpdateStatus = await _tools.GetWindowsUpdateStatusAsync();
        UpdatePolicyMode = await _tools.GetWindowsUpdatePolicyModeAsync();
        DiskHardwareInfo = await _tools.GetDiskHardwareInfoAsync();
        WindowsVersionInfo = await _tools.GetWindowsVersionDetailsAsync();
    }

    [RelayCommand]
    private async Task ApplyUpdatePolicyAsync(string mode)
    {
        // On success the service's message is dropped and a text naming the requested mode is
        // shown instead; on failure the service's message is shown as is.
        var (success, message) = await _tools.SetWindowsUpdatePolicyModeAsync(mode);
        UtilityFeedback = success
            ? $"Windows Update policy set to '{mode}'."
            : message;

        // Both values are read back whether or not the change succeeded, so the view shows the
        // state the service reports rather than the mode that was asked for.
        WindowsUpdateStatus = await _tools.GetWindowsUpdateStatusAsync();
        UpdatePolicyMode = await _tools.GetWindowsUpdatePolicyModeAsync();
    }

    [RelayCommand]
    private async Task RunQuickUtilityAsync(QuickUtilityItem? item)
    {
        // With no item bound, the command returns without touching UtilityFeedback.
        if (item is null)
        {
            return;
        }

        // Set before the await so the text shows progress while the script runs; the next
        // assignment replaces it with the outcome.
        UtilityFeedback = $"Running {item.Name}...";
        var (success, message) = await _tools.RunPowerShellUtilityAsync(item.Script, item.RunInWindow);
        UtilityFeedback = success ? $"{item.Name}: {message}" : $"{item.Name} error: {message}";
    }

    /// <summary>
    /// This and the three launch commands below return nothing and set no status text.
    /// </summary>
    [RelayCommand]
    private void RunDiskCleanup()
    {
        _tools.LaunchDiskCleanup();
    }

    [RelayCommand]
    private void RunSystemInfo()
    {
        _tools.LaunchSystemInformation();
    }

    [RelayCommand]
    private void RunCheckDisk()
    {
        _tools.LaunchCheckDiskPrompt();
    }

    [RelayCommand]
    private void OpenRestoreUi()
    {
        _tools.LaunchRestorePointsUi();
    }

    [RelayCommand]
    private async Task CreateRestorePointAsync()
    {
        RestorePointStatus = "Creating restore point...";
        // With the yyyyMMdd_HHmm format, two points made in the same minute get the same
        // description, for example MIROTIA_20240105_0930.
        var description = $"MIROTIA_{DateTime.Now:yyyyMMdd_HHmm}";
        // The success flag is discarded, and the service's message is shown whether creation
        // worked or failed.
        var (_, message) = await _tools.TryCreateRestorePointAsync(description);
        RestorePointStatus = message;
    }
}
