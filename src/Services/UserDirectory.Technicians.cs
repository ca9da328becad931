using Infrastructure.Authentication;
using Infrastructure.Identity;

namespace Infrastructure.Services;

public partial class UserDirectory
{
    /// <summary>
    /// Active users in the Technician role.
    /// </summary>
    private IQueryable<AppUser> TechniciansQuery()
        => _dbContext.Users.Where(user => user.IsActive &&
            _dbContext.UserRoles.Any(userRole => userRole.UserId == user.Id &&
                _dbContext.Roles.Any(role => role.Id == userRole.RoleId && role.Name == ApplicationRoles.Technician)));
}
