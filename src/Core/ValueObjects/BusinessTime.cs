namespace Core.ValueObjects;

/// <summary>
/// The business's own calendar: days start at midnight in its time zone, while stored
/// instants are UTC.
/// </summary>
public static class BusinessTime
{
    private static TimeZoneInfo _zone = TimeZoneInfo.Utc;

    /// <summary>Set once by the start, from <see cref="RegionalOptions.TimeZoneId"/>.</summary>
    public static string TimeZoneId
    {
        get => _zone.Id;
        set => _zone = TimeZoneInfo.FindSystemTimeZoneById(value);
    }

    public static TimeSpan UtcOffset => _zone.GetUtcOffset(DateTime.UtcNow);

    public static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _zone).Date;

    public static DateTime StartOfDayUtc(DateTime date)
        => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified), _zone);
}

/// <summary>
/// The "Regional" configuration section.
/// </summary>
public class RegionalOptions
{
    public string TimeZoneId { get; set; } = "UTC";
    public string CurrencySymbol { get; set; } = string.Empty;
}
