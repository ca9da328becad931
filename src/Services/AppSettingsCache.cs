using Core.Entities;
using Core.Interfaces;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Infrastructure.Services;

/// <summary>
/// Caches the company settings for a few minutes, so reading them does not cost a
/// database round trip each time.
/// </summary>
public class AppSettingsCache : IAppSettingsCache
{
    /// <summary>
    /// Key shared by GetAsync and Invalidate; both must use the same string.
    /// </summary>
    private const string CacheKey = "lite.appSettings";

    // Expiring entries fall out on their own, so a change made directly in the database
    // still takes effect within five minutes even though nothing calls Invalidate.
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly AppDbContext _dbContext;
    private readonly IMemoryCache _cache;

    public AppSettingsCache(AppDbContext dbContext, IMemoryCache cache)
    {
        _dbContext = dbContext;
        _cache = cache;
    }

    public async Task<AppSetting> GetAsync(CancellationToken cancellationToken = default)
    {
        // A cached null is treated as a miss, so a null entry never short-circuits the lookup.
        if (_cache.TryGetValue(CacheKey, out AppSetting? cached) && cached is not null)
        {
            return cached;
        }

        // Detached copy: the result is cached, so it must not be tracked or shared.
        var settings = await _dbContext.AppSettings
            .AsNoTracking()
            .Where(x => x.Id == 1)
            .Select(x => new AppSetting
            {
                Id = x.Id,
                CompanyName = x.CompanyName,
                CompanyAddress = x.CompanyAddress,
                CompanyPhone = x.CompanyPhone,
                CompanyEmail = x.CompanyEmail,
                LogoContentType = x.LogoContentType,
                MaxUsersAllowed = x.MaxUsersAllowed,
                TechnicianRoleEnabled = x.TechnicianRoleEnabled,
                ContractPrefix = x.ContractPrefix,
                ServicePrefix = x.ServicePrefix,
                SubscriptionStartDate = x.SubscriptionStartDate,
                SubscriptionEndDate = x.SubscriptionEndDate,
                IsDemoMode = x.IsDemoMode,
                DemoStartDate = x.DemoStartDate,
                DemoDurationDays = x.DemoDurationDays,
                ModifiedBy = x.ModifiedBy,
                ModifiedDate = x.ModifiedDate
            })
            .FirstOrDefaultAsync(cancellationToken) ?? new AppSetting();

        // A missing row is cached as a blank AppSetting too, so it keeps answering for up to five
        // minutes before the database is checked again.
        _cache.Set(CacheKey, settings, Lifetime);
        return settings;
    }

    /// <summary>
    /// Only removes this process's entry; the next GetAsync reloads from the database.
    /// </summary>
    public void Invalidate() => _cache.Remove(CacheKey);
}
