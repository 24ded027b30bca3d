/*
 * Defines writing, querying and deleting integration log entries. LogAsync receives the plugin
 * settings together with the store, type, level and message. Its details and agent email default
 * to null, and its customer and order ids default to 0.
 */
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

public interface IGorgiasLogService
{
    Task LogAsync(
        GorgiasSettings settings, int storeId,
        GorgiasLogType logType, GorgiasLogLevel logLevel,
        string message, string details = null,
        int customerId = 0, int orderId = 0, string agentEmail = null);

    /// <summary>
    /// Every filter is optional; by default the first page is requested with a page size of
    /// int.MaxValue.
    /// </summary>
    Task<IPagedList<GorgiasLog>> SearchAsync(
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null,
        int? customerId = null, int? orderId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    Task<IList<GorgiasLog>> GetOrderActionsAsync(int orderId, int maxCount = 50);

    Task<int> CountByOrderAsync(int orderId);

    Task<int> CountByCustomerAsync(int customerId);

    Task<GorgiasLog> GetByIdAsync(int id);

    Task DeleteAsync(GorgiasLog logItem);

    Task DeleteAsync(int[] ids);

    Task ClearAsync();

    Task DeleteOldRecordsAsync();
}
