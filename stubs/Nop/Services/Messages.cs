// Stands in for nopCommerce's Nop.Services.Messages INotificationService and NotificationService (notifications kept in TempData for the layout).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Logging;

namespace Nop.Services.Messages;

/// <summary>
/// Notification type
/// </summary>
public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>
/// Notification
/// </summary>
public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

/// <summary>
/// Notification service interface
/// </summary>
public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    Task ErrorNotificationAsync(Exception exception, bool logException = true);
}

/// <summary>
/// Notifications kept in TempData until the layout shows them
/// </summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory,
    ILogger<NotificationService> logger) : INotificationService
{
    /// <summary>
    /// The TempData key of the notification list (a JSON array of NotifyData)
    /// </summary>
    public const string NotificationListKey = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory = tempDataDictionaryFactory;
    private readonly ILogger<NotificationService> _logger = logger;

    /// <summary>
    /// Reads (and so consumes) the notifications kept in the TempData
    /// </summary>
    public static IList<NotifyData> ReadNotifications(ITempDataDictionary tempData)
    {
        return tempData[NotificationListKey] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json)
            : new List<NotifyData>();
    }

    private void PrepareTempData(NotifyType type, string message, bool encode)
    {
        var context = _httpContextAccessor.HttpContext;
        if (context is null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(context);
        var messages = ReadNotifications(tempData);
        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[NotificationListKey] = JsonSerializer.Serialize(messages);
    }

    public void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

    public void WarningNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Warning, message, encode);

    public void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);

    public Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (exception is null)
            return Task.CompletedTask;

        if (logException)
            _logger.LogError(exception, "{Message}", exception.Message);

        ErrorNotification(exception.Message);

        return Task.CompletedTask;
    }
}
