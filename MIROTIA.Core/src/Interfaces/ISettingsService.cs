/*
 * Holds the current settings, loads, saves or resets them asynchronously, and raises an event
 * carrying a settings instance.
 */
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface ISettingsService
{
    MirotiaSettings Current { get; }

    event System.EventHandler<MirotiaSettings>? SettingsChanged;

    Task LoadAsync();
    Task SaveAsync(MirotiaSettings settings);
    Task ResetToDefaultsAsync();
}
