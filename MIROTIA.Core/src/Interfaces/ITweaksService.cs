/*
 * Loads tweak items, applies or reverts them one at a time with a success flag and message, and
 * saves the states of a set of tweaks.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface ITweaksService
{
    Task<IReadOnlyList<TweakItem>> LoadTweaksAsync(CancellationToken ct = default);
    Task<(bool Ok, string Message)> ApplyTweakAsync(TweakItem tweak, CancellationToken ct = default);
    Task<(bool Ok, string Message)> UnapplyTweakAsync(TweakItem tweak, CancellationToken ct = default);
    Task SaveStatesAsync(IEnumerable<TweakItem> tweaks, CancellationToken ct = default);
}
