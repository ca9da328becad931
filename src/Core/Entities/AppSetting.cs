/*
 * Defines the single settings row and the announcement entity. AppSetting keeps the company
 * details, logo, seat limit, number prefixes and the subscription or demo window. It works out its
 * expiry from either the demo fields or the subscription fields instead of storing one.
 */
namespace Core.Entities;

/// <summary>
/// The company settings; only row 1 is used.
/// </summary>
public class AppSetting
{
    public int Id { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyAddress { get; set; }
    public string? CompanyPhone { get; set; }
    public string? CompanyEmail { get; set; }
    /// <summary>
    /// Logo bytes and their content type are stored together, and the logo route serves the bytes
    /// under that type.
    /// </summary>
    public byte[]? LogoImage { get; set; }
    public string? LogoContentType { get; set; }
    public int MaxUsersAllowed { get; set; }
    public bool TechnicianRoleEnabled { get; set; }
    /// <summary>
    /// Prefixed to the zero-padded row id when a contract or job is numbered; null adds nothing.
    /// </summary>
    public string? ContractPrefix { get; set; }
    public string? ServicePrefix { get; set; }
    public DateTime? SubscriptionStartDate { get; set; }
    public DateTime? SubscriptionEndDate { get; set; }
    public bool IsDemoMode { get; set; }
    public DateTime? DemoStartDate { get; set; }
    public int? DemoDurationDays { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// A demo ends its length in days after it starts (none while either is missing); otherwise
    /// the subscription's end date applies.
    /// </summary>
    public DateTime? GetEffectiveExpiryDate()
    {
        if (IsDemoMode)
            return DemoStartDate is null || DemoDurationDays is null ? null : DemoStartDate.Value.AddDays(DemoDurationDays.Value);

        return SubscriptionEndDate;
    }
}

public class SystemAnnouncement
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public DateTime PublishedDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
}
