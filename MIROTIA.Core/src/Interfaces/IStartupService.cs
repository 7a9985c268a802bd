/*
 * Lists startup entries and switches one on or off, returning a bool for the outcome; both calls
 * accept cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IStartupService
{
    Task<IReadOnlyList<StartupAppEntry>> GetStartupAppsAsync(CancellationToken ct = default);
    Task<bool> SetStartupEnabledAsync(StartupAppEntry entry, bool enabled, CancellationToken ct = default);
}
