using Infrastructure.Authentication;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Services;

public partial class SystemUserService
{
    /// <summary>
    /// The seats in use: active users holding Admin or Technician, each counted once. SuperAdmin
    /// takes none.
    /// </summary>
    public static Task<int> CountActiveUsersAsync(AppDbContext dbContext)
        => dbContext.Users.CountAsync(user => user.IsActive &&
            dbContext.UserRoles.Any(userRole => userRole.UserId == user.Id &&
                dbContext.Roles.Any(role => role.Id == userRole.RoleId &&
                    (role.Name == ApplicationRoles.Admin || role.Name == ApplicationRoles.Technician))));
}
