using System.Collections.Generic;
using System.Threading.Tasks;
using MIROTIA.Core.Models;

namespace MIROTIA.Core.Interfaces;

public interface IHistoryService
{
    Task InitializeAsync();
    Task AddCleaningRecordAsync(CleanSummaryResult summary);
    Task<IReadOnlyList<CleaningHistoryRecord>> GetCleaningHistoryAsync(string? search = null, int limit = 200);
    Task ClearHistoryAsync();
}
