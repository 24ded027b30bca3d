/*
 * Writes and reads the plugin's own GorgiasLog rows. LogAsync drops entries below the level that
 * the configured log mode keeps, trims each text field to its maximum length and stamps the row
 * with UTC time. SearchAsync adds each optional filter only when it has a value and returns pages
 * sorted newest first. Other methods give an order's action history, counts per order or customer,
 * and single, bulk or full deletes. DeleteOldRecordsAsync enforces the retention period from the
 * default-scope settings.
 */
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;
using MelveVo.Plugin.Misc.Gorgias.Domain;

namespace MelveVo.Plugin.Misc.Gorgias.Services;

/// <summary>
/// Each method is virtual, so a derived class can override a single operation.
/// </summary>
public class GorgiasLogService : IGorgiasLogService
{
    private readonly IRepository<GorgiasLog> _logRepository;
    private readonly ISettingService _settingService;

    public GorgiasLogService(IRepository<GorgiasLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    /// <summary>
    /// Lowest level the log mode keeps
    /// </summary>
    protected static GorgiasLogLevel GetMinimumLevel(IntegrationLogMode logMode)
    {
        // Modes other than the two named ones fall through to Success, so they keep the widest
        // range of levels.
        return logMode switch
        {
            IntegrationLogMode.ErrorsOnly => GorgiasLogLevel.Error,
            IntegrationLogMode.WarningsAndErrors => GorgiasLogLevel.Warning,
            _ => GorgiasLogLevel.Success
        };
    }

    public virtual async Task LogAsync(
        GorgiasSettings settings, int storeId,
        GorgiasLogType logType, GorgiasLogLevel logLevel,
        string message, string details = null,
        int customerId = 0, int orderId = 0, string agentEmail = null)
    {
        // When settings are null the filter is skipped and the entry is always written. Otherwise
        // the level must not sort below the mode's minimum in the enum's order.
        if (settings is not null && logLevel < GetMinimumLevel(settings.LogMode))
            return;

        // The false argument inserts the row without publishing an entity-inserted event. Message
        // is capped at 4000 characters, and the email and details fields use their GorgiasDefaults
        // limits.
        await _logRepository.InsertAsync(new GorgiasLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            CustomerId = customerId,
            OrderId = orderId,
            AgentEmail = CommonHelper.EnsureMaximumLength(agentEmail, GorgiasDefaults.MaxEmailLength),
            Message = CommonHelper.EnsureMaximumLength(message, 4000),
            Details = CommonHelper.EnsureMaximumLength(details, GorgiasDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual async Task<IPagedList<GorgiasLog>> SearchAsync(
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null,
        int? customerId = null, int? orderId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(x => x.CreatedOnUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(x => x.CreatedOnUtc < createdToUtc.Value);

        if (storeId.HasValue)
            query = query.Where(x => x.StoreId == storeId.Value);

        if (logTypeId.HasValue)
            query = query.Where(x => x.LogTypeId == logTypeId.Value);

        if (logLevelId.HasValue)
            query = query.Where(x => x.LogLevelId == logLevelId.Value);

        if (customerId.HasValue)
            query = query.Where(x => x.CustomerId == customerId.Value);

        if (orderId.HasValue)
            query = query.Where(x => x.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // The trimmed text has to appear in Message or in Details. Null checks keep rows with
            // a missing field from being tested on that field.
            query = query.Where(x => (x.Message != null && x.Message.Contains(text))
                || (x.Details != null && x.Details.Contains(text)));
        }

        // Id breaks ties between rows with the same timestamp, so the order stays stable from one
        // page to the next.
        return await query
            .OrderByDescending(x => x.CreatedOnUtc)
            .ThenByDescending(x => x.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<IList<GorgiasLog>> GetOrderActionsAsync(int orderId, int maxCount = 50)
    {
        // The enum is cast to int because the query filters on the stored LogTypeId column.
        var orderActionId = (int)GorgiasLogType.OrderAction;

        return await _logRepository.Table
            .Where(x => x.OrderId == orderId && x.LogTypeId == orderActionId)
            .OrderByDescending(x => x.CreatedOnUtc)
            .ThenByDescending(x => x.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(x => x.OrderId == orderId);
    }

    public virtual async Task<int> CountByCustomerAsync(int customerId)
    {
        return await _logRepository.Table.CountAsync(x => x.CustomerId == customerId);
    }

    public virtual async Task<GorgiasLog> GetByIdAsync(int id)
    {
        // An id of 0 returns null without querying the repository.
        if (id == 0)
            return null;

        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(GorgiasLog logItem)
    {
        ArgumentNullException.ThrowIfNull(logItem);

        await _logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        if (ids == null || ids.Length == 0)
            return;

        var idList = ids.ToList();
        // Deletes by predicate over the given ids in a single call. A null or empty array returns
        // earlier without deleting anything.
        await _logRepository.DeleteAsync(x => idList.Contains(x.Id));
    }

    public virtual async Task ClearAsync()
    {
        // The always-true predicate removes every log row in all stores.
        await _logRepository.DeleteAsync(x => true);
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        var settings = await _settingService.LoadSettingAsync<GorgiasSettings>();
        // A retention value of zero or less turns cleanup off.
        if (settings.LogRetentionDays <= 0)
            return;

        // With 30 retention days, each row created more than 30 days before the current UTC time
        // is deleted.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(x => x.CreatedOnUtc < olderThanUtc);
    }
}
