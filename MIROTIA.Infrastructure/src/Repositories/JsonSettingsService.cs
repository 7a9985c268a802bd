/*
 * Persists MirotiaSettings as indented JSON, either at a caller-given path or at settings.json in
 * a MIROTIA folder under local application data. LoadAsync fills Current, falling back to saved
 * defaults. SaveAsync replaces Current, writes the file, then raises SettingsChanged.
 */
using System.Text.Json;
using MIROTIA.Core.Interfaces;
using MIROTIA.Core.Models;
namespace MIROTIA.Infrastructure.Repositories;
public sealed class JsonSettingsService : ISettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _options = new(){WriteIndented=true};
    public MirotiaSettings Current { get; private set; } = new();
    public event EventHandler<MirotiaSettings>? SettingsChanged;
    public JsonSettingsService(string? customSettingsPath=null)
    {
        // A custom path skips folder creation here; SaveAsync creates the parent folder before
        // each write.
        if(!string.IsNullOrWhiteSpace(customSettingsPath)){_path=customSettingsPath;return;}
        var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MIROTIA"); Directory.CreateDirectory(dir); _path=Path.Combine(dir,"settings.json");
    }
    /// <summary>
    /// Read or parse errors are swallowed, so a missing, corrupt or null file gets overwritten with
    /// defaults. A blank UpdateManifestUrl, or one containing YOUR-USER, takes the default URL only
    /// in memory.
    /// </summary>
    public async Task LoadAsync(){ try{ if(File.Exists(_path)){ var json=await File.ReadAllTextAsync(_path); var loaded=JsonSerializer.Deserialize<MirotiaSettings>(json,_options); if(loaded!=null){ if(string.IsNullOrWhiteSpace(loaded.UpdateManifestUrl) || loaded.UpdateManifestUrl.Contains("YOUR-USER", StringComparison.OrdinalIgnoreCase)) loaded.UpdateManifestUrl=new MirotiaSettings().UpdateManifestUrl; Current=loaded; return; } } }catch{} Current=new(); await SaveAsync(Current); }
    public async Task SaveAsync(MirotiaSettings settings){ Current=settings; Directory.CreateDirectory(Path.GetDirectoryName(_path)!); await File.WriteAllTextAsync(_path,JsonSerializer.Serialize(settings,_options)); SettingsChanged?.Invoke(this,Current); }
    public async Task ResetToDefaultsAsync()=>await SaveAsync(new());
}
