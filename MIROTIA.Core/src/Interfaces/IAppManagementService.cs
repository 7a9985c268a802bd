using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IAppManagementService
{
    Task<IReadOnlyList<CatalogAppItem>> LoadCatalogAsync(CancellationToken ct = default);
    Task<bool> IsPackageManagerInstalledAsync(string manager, CancellationToken ct = default);
    Task<(bool Success, string Output)> InstallPackageManagerAsync(string manager, IProgress<string>? output = null, CancellationToken ct = default);
    Task<bool> RunCatalogBatchAsync(string action, IEnumerable<string> appIds, string source, IProgress<string>? output = null, CancellationToken ct = default);
    Task<IReadOnlyList<InstalledAppEntry>> GetInstalledAppsAsync(bool forceReload = false, CancellationToken ct = default);
    Task<(int Removed, int Failed, string Output)> UninstallInstalledAppsAsync(IEnumerable<InstalledAppEntry> apps, IProgress<string>? progress = null, CancellationToken ct = default);
}
