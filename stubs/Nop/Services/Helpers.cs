// Stands in for nopCommerce's Nop.Services.Helpers.IDateTimeHelper.
namespace Nop.Services.Helpers;

/// <summary>
/// Represents a datetime helper
/// </summary>
public interface IDateTimeHelper
{
    /// <summary>
    /// Converts the date and time to the current user date and time
    /// </summary>
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
}

/// <summary>
/// Date/time helper: the user's time zone is the server's local one
/// </summary>
public class DateTimeHelper : IDateTimeHelper
{
    public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        var utc = sourceDateTimeKind == DateTimeKind.Utc
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
            : DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();

        return Task.FromResult(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local));
    }
}
