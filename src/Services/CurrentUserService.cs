using System.Security.Claims;
using Application.Services;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Services;

/// <summary>
/// Reads the signed-in caller from the current HTTP request's user.
/// The audit name is the person's full name for readability; falls back to
/// email and then to "System" when the name is unavailable.
/// </summary>
public class CurrentUserService : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly AppDbContext _dbContext;
    private string? _cachedName;

    public CurrentUserService(
        IHttpContextAccessor httpContextAccessor,
        AppDbContext dbContext)
    {
        _httpContextAccessor = httpContextAccessor;
        _dbContext = dbContext;
    }

    private ClaimsPrincipal? Principal => _httpContextAccessor.HttpContext?.User;

    public string? UserId => Principal?.Identity?.IsAuthenticated == true
        ? Principal.FindFirstValue(ClaimTypes.NameIdentifier)
        : null;

    public async Task<string?> GetUserNameAsync()
    {
        // The name is cached for this instance's lifetime, so the first result, including
        // "System", is reused for every later call.
        if (_cachedName is not null) return _cachedName;

        var userId = UserId;
        // Unauthenticated callers and callers without a name-identifier claim are both recorded as
        // "System".
        if (string.IsNullOrWhiteSpace(userId))
            return _cachedName = "System";

        var person = await _dbContext.Users.AsNoTracking()
            .Where(x => x.Id == userId)
            .Select(x => new { x.FirstName, x.LastName, x.Email })
            .FirstOrDefaultAsync();

        // Null name parts interpolate as empty, so a missing first name still gives "Smith", not "
        // Smith".
        var full = $"{person?.FirstName} {person?.LastName}".Trim();

        // An unknown user id or a user with no name or email also falls back to "System".
        return _cachedName = !string.IsNullOrWhiteSpace(full)
            ? full
            : person?.Email ?? "System";
    }

    public bool IsInRole(string role) => Principal?.IsInRole(role) ?? false;
}
