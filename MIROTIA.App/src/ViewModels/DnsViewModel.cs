/*
 * A view model for a DNS settings screen, where every command goes through one IDnsService. Each
 * command sets IsBusy, awaits a single service call, and copies the outcome into StatusMessage,
 * OutputLog or a bound collection. IsBusy is cleared in a finally block even when the service
 * throws. The apply and reset commands rerun RefreshAsync after a successful change so that
 * ActiveAdapters shows the adapters' new servers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;

namespace MIROTIA.App.ViewModels;

public partial class DnsViewModel : ObservableObject
{
    private readonly IDnsService _dns;

    [ObservableProperty] private string _primaryIp = string.Empty;
    [ObservableProperty] private string _secondaryIp = string.Empty;
    /// <summary>
    /// This starting hostname is what TestLookupAsync queries until the user types another one.
    /// </summary>
    [ObservableProperty] private string _lookupHostname = "google.com";
    [ObservableProperty] private string _outputLog = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Bound to the UI, this is true for the duration of any command.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    public ObservableCollection<DnsPresetItem> Presets { get; } = new();
    public ObservableCollection<DnsAdapterStatus> ActiveAdapters { get; } = new();
    public ObservableCollection<DnsPingResult> PingResults { get; } = new();

    public DnsViewModel(IDnsService dns)
    {
        _dns = dns;
        // Presets are read once, at construction, and are not reloaded later.
        foreach (var p in _dns.GetPresets()) 
            Presets.Add(p);
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var current = await _dns.GetCurrentDnsAsync();
            // The list is cleared only after the service returns, so if GetCurrentDnsAsync throws,
            // the previous rows stay visible.
            ActiveAdapters.Clear();
            foreach (var a in current) 
                ActiveAdapters.Add(a);
            
            if (ActiveAdapters.Count == 0)
            {
                // Placeholder row so the list is never empty when no adapter reports servers.
                ActiveAdapters.Add(new DnsAdapterStatus { AdapterName = "Active Adapters", Servers = "Automatic (DHCP) or no adapters detected" });
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ApplyPresetAsync(string presetId)
    {
        IsBusy = true;
        try
        {
            // The preset id comes from the command parameter and is passed on unchanged; the
            // service decides whether it is known.
            var (success, message) = await _dns.ApplyPresetAsync(presetId);
            StatusMessage = message;
            // Both status and log take the service message, whether or not the call succeeded.
            OutputLog = message;
            // Refresh only on success, since the adapter list is unchanged otherwise.
            if (success)
                await RefreshAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ApplyCustomAsync()
    {
        IsBusy = true;
        try
        {
            // The text fields are passed as typed, empty strings included, and any checking is
            // left to the service.
            var (success, message) = await _dns.ApplyCustomDnsAsync(PrimaryIp, SecondaryIp);
            StatusMessage = message;
            OutputLog = message;
            if (success)
                await RefreshAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ResetDnsAsync()
    {
        IsBusy = true;
        try
        {
            var (success, message) = await _dns.ResetDnsAsync();
            StatusMessage = message;
            OutputLog = message;
            // Reset and apply share one pattern: on success RefreshAsync runs, which sets and
            // clears IsBusy itself before this finally clears it again.
            if (success)
                await RefreshAsync();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task FlushCacheAsync()
    {
        IsBusy = true;
        try
        {
            var (success, output) = await _dns.FlushDnsCacheAsync();
            // The status text follows the result; the service output goes to the log.
            StatusMessage = success ? "DNS cache flushed." : "DNS cache flush failed.";
            OutputLog = output;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PingAllAsync()
    {
        IsBusy = true;
        try
        {
            // Pings every preset in one call and receives all results together.
            var results = await _dns.PingPresetsAsync();
            // Cleared only after the benchmark returns, so the previous results stay visible while
            // it runs.
            PingResults.Clear();
            foreach (var r in results) 
                PingResults.Add(r);
            // This message is set only after all results are copied into PingResults.
            StatusMessage = "DNS ping benchmark completed.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task TestLookupAsync()
    {
        IsBusy = true;
        try
        {
            var (success, output) = await _dns.TestLookupAsync(LookupHostname);
            // The raw nslookup output replaces the previous log contents.
            OutputLog = output;
            // Reported as completed even when the lookup fails; the details are in OutputLog.
            StatusMessage = $"nslookup completed for {LookupHostname}.";
        }
        finally { IsBusy = false; }
    }
}
