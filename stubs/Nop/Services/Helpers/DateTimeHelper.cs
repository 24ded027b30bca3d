// Stand-in for nopCommerce (Nop.Services.Helpers): time zones. The store's zone is DateTimeSettings'
// DefaultStoreTimeZoneId when set and known, else UTC; a customer's own zone is used when customers may set one.
using Nop.Core;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Helpers;

public partial interface IDateTimeHelper
{
    TimeZoneInfo DefaultStoreTimeZone { get; }
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

public partial class DateTimeHelper : IDateTimeHelper
{
    private readonly DateTimeSettings _dateTimeSettings;
    private readonly IWorkContext _workContext;

    public DateTimeHelper(DateTimeSettings dateTimeSettings, IWorkContext workContext)
    {
        _dateTimeSettings = dateTimeSettings;
        _workContext = workContext;
    }

    protected static TimeZoneInfo FindTimeZone(string id)
        => !string.IsNullOrEmpty(id) && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone) ? timeZone : null;

    /// <summary>
    /// An unset or unknown zone gives UTC in this stub; nopCommerce falls back to the server's
    /// local zone, TimeZoneInfo.Local.
    /// </summary>
    public virtual TimeZoneInfo DefaultStoreTimeZone => FindTimeZone(_dateTimeSettings.DefaultStoreTimeZoneId) ?? TimeZoneInfo.Utc;

    public virtual async Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
    {
        if (_dateTimeSettings.AllowCustomersToSetTimeZone && FindTimeZone((await _workContext.GetCurrentCustomerAsync())?.TimeZoneId) is { } customerZone)
            return customerZone;

        return DefaultStoreTimeZone;
    }

    public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        var timeZone = await GetCurrentTimeZoneAsync();

        return sourceDateTimeKind == DateTimeKind.Utc
            ? TimeZoneInfo.ConvertTimeFromUtc(dt, timeZone)
            : TimeZoneInfo.ConvertTime(dt, timeZone);
    }

    public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (sourceTimeZone.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}
