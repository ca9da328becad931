/*
 * Manages Admin and Technician logins through ASP.NET Core Identity's UserManager, with direct EF
 * Core queries on the role and service tables. Reading, updating and deleting a single user first
 * goes through GetManagedUserAsync, which hides SuperAdmin accounts and users without an internal
 * role behind the same NotFoundException as a missing id. Creating an active user or reactivating
 * one checks a seat limit from cached settings against the number of active users. EnsureSucceeded
 * turns failed Identity results into ValidationException, so callers see one exception type for
 * both input and Identity errors.
 */
using Application.DTOs;
using Application.Exceptions;
using Application.Services;
using Core.Interfaces;
using Infrastructure.Authentication;
using Infrastructure.Identity;
using Infrastructure.Persistence;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Services;

public partial class SystemUserService : ISystemUserService
{
    private readonly UserManager<AppUser> _userManager;
    private readonly AppDbContext _dbContext;
    private readonly IAppSettingsCache _settingsCache;
    private readonly ICurrentUserService _currentUser;

    public SystemUserService(UserManager<AppUser> userManager, AppDbContext dbContext, IAppSettingsCache settingsCache, ICurrentUserService currentUser)
    {
        _userManager = userManager;
        _dbContext = dbContext;
        _settingsCache = settingsCache;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<SystemUserDto>> GetAllAsync()
    {
        // The join yields one row per user-role pair, so a user holding both Admin and Technician
        // comes back twice; grouping by Id below collapses these, and Admin wins if any row has
        // it.
        var users = await (from user in _userManager.Users
                           join userRole in _dbContext.UserRoles on user.Id equals userRole.UserId
                           join role in _dbContext.Roles on userRole.RoleId equals role.Id
                           where role.Name == ApplicationRoles.Admin || role.Name == ApplicationRoles.Technician
                           select new
                           {
                               user,
                               RoleName = role.Name
                           }).ToListAsync();

        // Grouping, role choice and sorting run in memory after ToListAsync.
        return users
            .GroupBy(x => x.user.Id)
            .Select(g => ToDto(g.First().user, g.Any(x => x.RoleName == ApplicationRoles.Admin) ? ApplicationRoles.Admin : ApplicationRoles.Technician))
            .OrderBy(x => x.Role)
            .ThenBy(x => x.FirstName)
            .ToList();
    }

    public async Task<SystemUserDto> GetByIdAsync(string id)
    {
        var (user, role) = await GetManagedUserAsync(id);
        return ToDto(user, role);
    }

    public async Task<SystemUserDto> CreateAsync(SaveSystemUserDto dto)
    {
        var role = NormalizeRole(dto.Role);

        // The password is required only here; in UpdateAsync an empty password means the current
        // one is kept.
        if (string.IsNullOrWhiteSpace(dto.Password))
        {
            throw new ValidationException("Password is required for a new user.");
        }

        // Inactive users take no seat, so they can be created even when the limit is reached.
        if (dto.IsActive)
        {
            await EnsureSeatAvailableAsync();
        }

        // The trimmed, lower-cased email serves as both Email and UserName, and it is marked
        // confirmed at once.
        var email = dto.Email.Trim().ToLowerInvariant();
        if (await _userManager.FindByEmailAsync(email) is not null)
        {
            throw new ValidationException("A user with this email already exists.");
        }

        var user = new AppUser
        {
            Email = email,
            UserName = email,
            EmailConfirmed = true,
            FirstName = dto.FirstName.Trim(),
            LastName = dto.LastName?.Trim() ?? string.Empty,
            PhoneNumber = string.IsNullOrWhiteSpace(dto.PhoneNumber) ? null : dto.PhoneNumber.Trim(),
            Designation = string.IsNullOrWhiteSpace(dto.Designation) ? null : dto.Designation.Trim(),
            IsActive = dto.IsActive,
            CreatedOnUtc = DateTime.UtcNow
        };

        EnsureSucceeded(await _userManager.CreateAsync(user, dto.Password));
        EnsureSucceeded(await _userManager.AddToRoleAsync(user, role));

        return ToDto(user, role);
    }

    public async Task<SystemUserDto> UpdateAsync(string id, SaveSystemUserDto dto)
    {
        var (user, currentRole) = await GetManagedUserAsync(id);
        var role = NormalizeRole(dto.Role);

        // The caller cannot lock themselves out: editing one's own record must keep it active and
        // keep the Admin role.
        if (string.Equals(id, _currentUser.UserId, StringComparison.Ordinal) &&
            (!dto.IsActive || role != ApplicationRoles.Admin))
        {
            throw new ValidationException("You cannot deactivate yourself or remove your own Admin role.");
        }

        // The seat check runs only on an inactive-to-active change, so editing a user who is
        // already active does not count them a second time.
        if (!user.IsActive && dto.IsActive)
        {
            await EnsureSeatAvailableAsync();
        }

        var email = dto.Email.Trim().ToLowerInvariant();
        // Because the new email is already lower-cased, a stored address that differs only in case
        // is left untouched.
        if (!string.Equals(email, user.Email, StringComparison.OrdinalIgnoreCase))
        {
            var existing = await _userManager.FindByEmailAsync(email);
            // The Id comparison lets the lookup find the user's own record without treating it as
            // a duplicate.
            if (existing is not null && existing.Id != user.Id)
            {
                throw new ValidationException("A user with this email already exists.");
            }

            EnsureSucceeded(await _userManager.SetEmailAsync(user, email));
            EnsureSucceeded(await _userManager.SetUserNameAsync(user, email));
            // SetEmailAsync clears the confirmed flag, so it is set again and then saved by the
            // UpdateAsync call below.
            user.EmailConfirmed = true;
        }

        user.FirstName = dto.FirstName.Trim();
        user.LastName = dto.LastName?.Trim() ?? string.Empty;
        user.PhoneNumber = string.IsNullOrWhiteSpace(dto.PhoneNumber) ? null : dto.PhoneNumber.Trim();
        user.Designation = string.IsNullOrWhiteSpace(dto.Designation) ? null : dto.Designation.Trim();
        user.IsActive = dto.IsActive;

        EnsureSucceeded(await _userManager.UpdateAsync(user));

        // A role change is a remove followed by an add, which leaves the user with exactly the new
        // internal role.
        if (role != currentRole)
        {
            EnsureSucceeded(await _userManager.RemoveFromRoleAsync(user, currentRole));
            EnsureSucceeded(await _userManager.AddToRoleAsync(user, role));
        }

        if (!string.IsNullOrWhiteSpace(dto.Password))
        {
            // A reset token lets an administrator set a new password without knowing the old one.
            var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
            EnsureSucceeded(await _userManager.ResetPasswordAsync(user, resetToken, dto.Password));
        }

        return ToDto(user, role);
    }

    public async Task DeleteAsync(string id)
    {
        var (user, _) = await GetManagedUserAsync(id);

        if (string.Equals(id, _currentUser.UserId, StringComparison.Ordinal))
        {
            throw new ValidationException("You cannot delete your own login.");
        }

        // A user referenced as technician by any service record cannot be deleted and can only be
        // deactivated.
        if (await _dbContext.Services.AnyAsync(x => x.TechnicianId == id))
        {
            throw new ValidationException("This user has services assigned and cannot be deleted. Deactivate the user instead.");
        }

        EnsureSucceeded(await _userManager.DeleteAsync(user));
    }

    private async Task EnsureSeatAvailableAsync()
    {
        var settings = await _settingsCache.GetAsync();
        var activeUsers = await CountActiveUsersAsync(_dbContext);
        // With MaxUsersAllowed at 5 and 5 active users, 5 >= 5 holds and the new seat is refused.
        if (activeUsers >= settings.MaxUsersAllowed)
        {
            throw new ValidationException($"User limit reached ({settings.MaxUsersAllowed} active users allowed). Please contact your software provider to add more users.");
        }
    }

    private async Task<(AppUser User, string Role)> GetManagedUserAsync(string id)
    {
        // Admin takes priority over Technician when a user has both, matching the choice made in
        // GetAllAsync.
        var user = await _userManager.FindByIdAsync(id) ?? throw new NotFoundException("User not found.");
        var roles = await _userManager.GetRolesAsync(user);

        if (roles.Contains(ApplicationRoles.SuperAdmin))
        {
            throw new NotFoundException("User not found.");
        }

        if (roles.Contains(ApplicationRoles.Admin))
        {
            return (user, ApplicationRoles.Admin);
        }

        if (roles.Contains(ApplicationRoles.Technician))
        {
            return (user, ApplicationRoles.Technician);
        }

        throw new NotFoundException("User not found.");
    }

    private static string NormalizeRole(string role)
    {
        // The role is trimmed and compared without regard to case, and the spelling stored in
        // ApplicationRoles.Internal is returned, so " admin " becomes that stored form; a null or
        // unknown role throws.
        return ApplicationRoles.Internal.FirstOrDefault(x => string.Equals(x, role?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ValidationException("Role must be Admin or Technician.");
    }

    private static void EnsureSucceeded(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // All Identity error descriptions are joined with spaces into one message.
            throw new ValidationException(string.Join(" ", result.Errors.Select(error => error.Description)));
        }
    }

    /// <summary>
    /// A null Email is mapped to an empty string in the DTO.
    /// </summary>
    private static SystemUserDto ToDto(AppUser user, string role) => new()
    {
        Id = user.Id,
        Email = user.Email ?? string.Empty,
        FirstName = user.FirstName,
        LastName = user.LastName,
        PhoneNumber = user.PhoneNumber,
        Designation = user.Designation,
        Role = role,
        IsActive = user.IsActive,
        CreatedOnUtc = user.CreatedOnUtc,
        LastLoginAt = user.LastLoginAt
    };
}
