/*
 * Carries company settings and announcements between the API and its callers. AppSettingDto is the
 * full read and write shape used by the settings routes, and EffectiveAppSettingsDto is the
 * smaller one open to every caller. SystemAnnouncementDto is mapped to and from the announcement
 * entity by MappingProfile.
 */
namespace Application.DTOs;

/// <summary>
/// Unlike AppSetting, it holds no logo bytes, only HasLogo. It also adds UsersInUse and
/// EffectiveExpiryDate, which the entity has no column for. The logo itself travels through its own
/// routes.
/// </summary>
public class AppSettingDto
{
    public string? CompanyName { get; set; }
    public string? CompanyAddress { get; set; }
    public string? CompanyPhone { get; set; }
    public string? CompanyEmail { get; set; }
    public bool HasLogo { get; set; }
    public int MaxUsersAllowed { get; set; }
    public int UsersInUse { get; set; }
    public bool TechnicianRoleEnabled { get; set; }
    public string? ContractPrefix { get; set; }
    public string? ServicePrefix { get; set; }
    public DateTime? SubscriptionStartDate { get; set; }
    public DateTime? SubscriptionEndDate { get; set; }
    public bool IsDemoMode { get; set; }
    public DateTime? DemoStartDate { get; set; }
    public int? DemoDurationDays { get; set; }
    public DateTime? EffectiveExpiryDate { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
}

/// <summary>
/// What every screen may read, signed in or not.
/// </summary>
public class EffectiveAppSettingsDto
{
    public string? CompanyName { get; set; }
    public bool HasLogo { get; set; }
    public bool TechnicianRoleEnabled { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? DaysLeft { get; set; }
    public bool IsDemoMode { get; set; }
    public string TimeZoneId { get; set; } = string.Empty;
    public TimeSpan UtcOffset { get; set; }
    public string CurrencySymbol { get; set; } = string.Empty;
}

public class SystemAnnouncementDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? Type { get; set; }
    public DateTime PublishedDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
}
