/*
 * Reads, validates and saves the company settings row with Id 1, and builds the views other
 * screens read. Edits load the tracked row through GetRowAsync, change its fields, and then pass
 * it to StampAndSaveAsync, which records who saved it and when, writes it, and clears the cached
 * copy so that GetEffectiveAsync reloads it on its next read. GetLogoAsync reads only the two logo
 * columns. ToDtoAsync turns the row into the full editing view.
 */
using Application.DTOs;
using Application.Exceptions;
using Application.Services;
using Core.Entities;
using Core.Interfaces;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Core.ValueObjects;

namespace Infrastructure.Services;

/// <summary>
/// Reads and saves the shared company settings, which are kept in a single row. Screens
/// that only need the name, logo and expiry date read them through <see cref="GetEffectiveAsync"/>.
/// </summary>
public class AppSettingService : IAppSettingService
{
    /// <summary>
    /// 512 * 1024 = 524,288 bytes, which matches the 512 KB message below. A file of exactly that
    /// size is accepted.
    /// </summary>
    private const int MaxLogoBytes = 512 * 1024;

    /// <summary>
    /// Matched without regard to case, and the saved type is lowered, so "IMAGE/PNG" is accepted
    /// and stored as "image/png".
    /// </summary>
    private static readonly string[] AllowedLogoTypes =
    { "image/png", "image/jpeg", "image/svg+xml", "image/webp", "image/gif" };

    private readonly AppDbContext _dbContext;
    private readonly IAppSettingsCache _cache;
    private readonly ICurrentUserService _currentUser;
    private readonly RegionalOptions _regionalOptions;

    public AppSettingService(
        AppDbContext dbContext,
        IAppSettingsCache cache,
        ICurrentUserService currentUser,
        IOptions<RegionalOptions> regionalOptions)
    {
        _dbContext = dbContext;
        _cache = cache;
        _currentUser = currentUser;
        _regionalOptions = regionalOptions.Value;
    }

    public async Task<AppSettingDto> GetAsync()
    {
        // If the row does not exist yet, GetRowAsync adds an unsaved new one and nothing here
        // saves it, so the defaults are returned without being written.
        var settings = await GetRowAsync();
        return await ToDtoAsync(settings);
    }

    public async Task<AppSettingDto> UpdateAsync(AppSettingDto dto)
    {
        var settings = await GetRowAsync();

        // All checks run before any field is changed, so a rejected update leaves the tracked row
        // unchanged and nothing is saved.
        if (dto.IsDemoMode && (dto.DemoStartDate is null || dto.DemoDurationDays is null))
        {
            throw new ValidationException("Demo mode needs a demo start date and number of days.");
        }

        // This compares the full date-time values before the time part is dropped below. An end
        // earlier on the same day as the start is therefore rejected, even though both would be
        // stored as the same date.
        if (dto.SubscriptionStartDate is not null && dto.SubscriptionEndDate is not null && dto.SubscriptionEndDate < dto.SubscriptionStartDate)
        {
            throw new ValidationException("Subscription end date cannot be before the start date.");
        }

        // Both prefixes are trimmed before the check, so a prefix made only of spaces becomes
        // empty and is rejected.
        var contractPrefix = dto.ContractPrefix?.Trim();
        var servicePrefix = dto.ServicePrefix?.Trim();
        if (string.IsNullOrEmpty(contractPrefix) || string.IsNullOrEmpty(servicePrefix))
        {
            throw new ValidationException("Contract and Service number prefixes are required.");
        }

        settings.CompanyName = Clean(dto.CompanyName);
        settings.CompanyAddress = Clean(dto.CompanyAddress);
        settings.CompanyPhone = Clean(dto.CompanyPhone);
        settings.CompanyEmail = Clean(dto.CompanyEmail);
        // Zero and negative values are stored as 1.
        settings.MaxUsersAllowed = dto.MaxUsersAllowed < 1 ? 1 : dto.MaxUsersAllowed;
        settings.TechnicianRoleEnabled = dto.TechnicianRoleEnabled;
        settings.ContractPrefix = contractPrefix;
        settings.ServicePrefix = servicePrefix;
        settings.SubscriptionStartDate = dto.SubscriptionStartDate?.Date;
        settings.SubscriptionEndDate = dto.SubscriptionEndDate?.Date;
        settings.IsDemoMode = dto.IsDemoMode;
        // The demo date and length are stored as given, even when demo mode is off.
        settings.DemoStartDate = dto.DemoStartDate?.Date;
        settings.DemoDurationDays = dto.DemoDurationDays;

        // The DTO is built from the row after it has been saved, so ModifiedBy and ModifiedDate
        // show this save.
        await StampAndSaveAsync(settings);
        return await ToDtoAsync(settings);
    }

    public async Task UpdateLogoAsync(byte[] content, string contentType)
    {
        if (content.Length == 0)
        {
            throw new ValidationException("Logo file is empty.");
        }
        if (content.Length > MaxLogoBytes)
        {
            throw new ValidationException("Logo must be 512 KB or smaller.");
        }
        if (!AllowedLogoTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase))
        {
            throw new ValidationException("Logo must be a PNG, JPG, SVG, WEBP or GIF image.");
        }

        // On first use this can create the settings row, with every other field left at its
        // default.
        var settings = await GetRowAsync();
        settings.LogoImage = content;
        settings.LogoContentType = contentType.ToLowerInvariant();
        await StampAndSaveAsync(settings);
    }

    public async Task RemoveLogoAsync()
    {
        var settings = await GetRowAsync();
        settings.LogoImage = null;
        settings.LogoContentType = null;
        await StampAndSaveAsync(settings);
    }

    public async Task<(byte[] Content, string ContentType)?> GetLogoAsync()
    {
        // Untracked projection, so the image bytes are loaded only here and not through the
        // tracked entity.
        var logo = await _dbContext.AppSettings
            .AsNoTracking()
            .Where(x => x.Id == 1)
            .Select(x => new { x.LogoImage, x.LogoContentType })
            .FirstOrDefaultAsync();

        // Returns null when there is no row, no bytes, or no content type, so callers get both
        // parts of the logo or nothing.
        if (logo?.LogoImage is null || logo.LogoImage.Length == 0 || string.IsNullOrWhiteSpace(logo.LogoContentType))
        {
            return null;
        }
        return (logo.LogoImage, logo.LogoContentType!);
    }

    public async Task<EffectiveAppSettingsDto> GetEffectiveAsync()
    {
        var settings = await _cache.GetAsync();
        var expiry = settings.GetEffectiveExpiryDate()?.Date;

        // HasLogo is based on the content type here, because the cached copy holds LogoContentType
        // but not the image bytes. ToDtoAsync checks the bytes instead.
        return new EffectiveAppSettingsDto
        {
            CompanyName = settings.CompanyName,
            HasLogo = !string.IsNullOrWhiteSpace(settings.LogoContentType),
            TechnicianRoleEnabled = settings.TechnicianRoleEnabled,
            ExpiryDate = expiry,
            DaysLeft = expiry is null ? null : (int)(expiry.Value - BusinessTime.Today).TotalDays,
            IsDemoMode = settings.IsDemoMode,
            TimeZoneId = BusinessTime.TimeZoneId,
            UtcOffset = BusinessTime.UtcOffset,
            CurrencySymbol = _regionalOptions.CurrencySymbol
        };
    }

    /// <summary>
    /// Returns a tracked entity. A newly created row is only written when StampAndSaveAsync calls
    /// SaveChangesAsync.
    /// </summary>
    private async Task<AppSetting> GetRowAsync()
    {
        var settings = await _dbContext.AppSettings.FirstOrDefaultAsync(x => x.Id == 1);
        if (settings is null)
        {
            settings = new AppSetting { Id = 1 };
            _dbContext.AppSettings.Add(settings);
        }
        return settings;
    }

    private async Task StampAndSaveAsync(AppSetting settings)
    {
        settings.ModifiedBy = await _currentUser.GetUserNameAsync();
        settings.ModifiedDate = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync();
        // The cache is cleared only after the save succeeds. If SaveChangesAsync throws, the
        // cached copy stays as it was, which matches the unchanged database.
        _cache.Invalidate();
    }

    private async Task<AppSettingDto> ToDtoAsync(AppSetting settings) => new()
    {
        CompanyName = settings.CompanyName,
        CompanyAddress = settings.CompanyAddress,
        CompanyPhone = settings.CompanyPhone,
        CompanyEmail = settings.CompanyEmail,
        HasLogo = settings.LogoImage is { Length: > 0 },
        MaxUsersAllowed = settings.MaxUsersAllowed,
        UsersInUse = await SystemUserService.CountActiveUsersAsync(_dbContext),
        TechnicianRoleEnabled = settings.TechnicianRoleEnabled,
        ContractPrefix = settings.ContractPrefix,
        ServicePrefix = settings.ServicePrefix,
        SubscriptionStartDate = settings.SubscriptionStartDate,
        SubscriptionEndDate = settings.SubscriptionEndDate,
        IsDemoMode = settings.IsDemoMode,
        DemoStartDate = settings.DemoStartDate,
        DemoDurationDays = settings.DemoDurationDays,
        EffectiveExpiryDate = settings.GetEffectiveExpiryDate(),
        ModifiedBy = settings.ModifiedBy,
        ModifiedDate = settings.ModifiedDate
    };

    /// <summary>
    /// "  abc  " becomes "abc", and null, empty or all-whitespace input becomes null.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
