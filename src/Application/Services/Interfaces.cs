/*
 * Declares the application services for settings, announcements, user management, user lookups and
 * the current caller, each registered per request in Program. The routes pass their DTOs straight
 * through and answer with what these calls return.
 */
using Application.DTOs;

namespace Application.Services;

public interface IAppSettingService
{
    Task<AppSettingDto> GetAsync();
    Task<AppSettingDto> UpdateAsync(AppSettingDto dto);
    Task UpdateLogoAsync(byte[] content, string contentType);
    Task RemoveLogoAsync();
    /// <summary>
    /// Null means no logo is stored, and the logo route then answers 404.
    /// </summary>
    Task<(byte[] Content, string ContentType)?> GetLogoAsync();
    Task<EffectiveAppSettingsDto> GetEffectiveAsync();
}

public interface ISystemAnnouncementService
{
    Task<IReadOnlyList<SystemAnnouncementDto>> GetAllAsync();
    Task<IReadOnlyList<SystemAnnouncementDto>> GetActiveAsync();
    Task<SystemAnnouncementDto> CreateAsync(SystemAnnouncementDto dto);
    Task UpdateAsync(int id, SystemAnnouncementDto dto);
    Task DeleteAsync(int id);
}

public interface ISystemUserService
{
    Task<IReadOnlyList<SystemUserDto>> GetAllAsync();
    Task<SystemUserDto> GetByIdAsync(string id);
    Task<SystemUserDto> CreateAsync(SaveSystemUserDto dto);
    Task<SystemUserDto> UpdateAsync(string id, SaveSystemUserDto dto);
    Task DeleteAsync(string id);
}

public interface IUserDirectory
{
    /// <summary>
    /// Maps user ids to display names; the job list uses it to label the technicians on a page.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetNamesAsync(IEnumerable<string> userIds);
    /// <summary>
    /// Checked on every job create and edit that names a technician; false makes the request fail
    /// with 400.
    /// </summary>
    Task<bool> IsActiveTechnicianAsync(string userId);
    Task<IReadOnlyList<UserOptionDto>> GetActiveTechniciansAsync();
}

/// <summary>
/// The signed-in caller of the current request.
/// </summary>
public interface ICurrentUserService
{
    string? UserId { get; }
    Task<string?> GetUserNameAsync();
    bool IsInRole(string role);
}
