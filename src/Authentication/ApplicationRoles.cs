namespace Infrastructure.Authentication;

public static class ApplicationRoles
{
    public const string Admin = "Admin";
    public const string Technician = "Technician";
    /// <summary>The software provider's own account; it takes no seat and is never listed.</summary>
    public const string SuperAdmin = "SuperAdmin";

    /// <summary>The roles the customer manages; each active holder takes a seat.</summary>
    public static readonly string[] Internal = { Admin, Technician };
}
