/*
 * Adds names, job title, an active flag and timestamps to the Identity user; login refuses
 * inactive users and updates LastLoginAt.
 */
using Microsoft.AspNetCore.Identity;

namespace Infrastructure.Identity;

public class AppUser : IdentityUser
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Designation { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? LastLoginAt { get; set; }
}
