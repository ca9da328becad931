/*
 * Shapes the user-management API. SystemUserDto is what lists and single reads return,
 * SaveSystemUserDto is the body for create and update, and UserOptionDto is the id and name pair
 * for pickers such as the active-technicians list.
 */
namespace Application.DTOs;

public class SystemUserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Designation { get; set; }
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>
/// Carries no id: the create route makes one, and the update route takes it from the URL.
/// </summary>
public class SaveSystemUserDto
{
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Designation { get; set; }
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>Required for a new user; blank on an edit keeps the current one.</summary>
    public string? Password { get; set; }
}

public class UserOptionDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
