// Stand-in for nopCommerce (Nop.Services.Messages): messages shown to the admin on the next page.
// They are kept in TempData under the key "nop.notifications" as a JSON array of
// {"type": "success" | "error", "message": "...", "encode": true | false}, in the order they were added,
// so a page shown after a redirect can display them (encode false: the message is HTML to show as is).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

/// <summary>One notification as kept in TempData</summary>
public partial record NotifyData(string Type, string Message, bool Encode);

public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
    /// <summary>Logs the exception and shows its message as an error</summary>
    Task ErrorNotificationAsync(Exception exception, bool logException = true);
}

public partial class NotificationService : INotificationService
{
    public const string TEMP_DATA_KEY = "nop.notifications";

    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ILogger logger, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    /// <summary>Notifications kept in the TempData (read without removing them)</summary>
    public static List<NotifyData> Read(ITempDataDictionary tempData)
        => tempData.Peek(TEMP_DATA_KEY) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json, _jsonOptions) ?? new() : new();

    protected virtual void PrepareTempData(string type, string message, bool encode)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(httpContext);
        var messages = Read(tempData);
        messages.Add(new NotifyData(type, message, encode));
        tempData[TEMP_DATA_KEY] = JsonSerializer.Serialize(messages, _jsonOptions);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData("success", message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => PrepareTempData("error", message, encode);

    public virtual async Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (exception is null)
            return;

        if (logException)
            await _logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }
}
