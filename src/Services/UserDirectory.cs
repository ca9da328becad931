/*
 * Reads users from the database and turns first name, last name and email into display names,
 * returned as an id-to-name map or as a name-sorted list of technicians. The two technician
 * methods share the TechniciansQuery filter.
 */
using Application.DTOs;
using Application.Services;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Services;

public partial class UserDirectory : IUserDirectory
{
    private readonly AppDbContext _dbContext;

    public UserDirectory(AppDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetNamesAsync(IEnumerable<string> userIds)
    {
        // Repeated ids are dropped before they become the query's Contains list, and an empty
        // input returns an empty map without a database call.
        var ids = userIds.Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<string, string>();

        var rows = await _dbContext.Users.AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.FirstName, x.LastName, x.Email })
            .ToListAsync();

        // Ids with no matching user are left out of the map rather than mapped to a blank name.
        return rows.ToDictionary(x => x.Id, x => DisplayName(x.FirstName, x.LastName, x.Email));
    }

    public async Task<bool> IsActiveTechnicianAsync(string userId)
        => await TechniciansQuery().AnyAsync(x => x.Id == userId);

    public async Task<IReadOnlyList<UserOptionDto>> GetActiveTechniciansAsync()
    {
        var rows = await TechniciansQuery()
            .Select(x => new { x.Id, x.FirstName, x.LastName, x.Email })
            .ToListAsync();

        // Sorting is done in memory because the name is built by DisplayName in C#.
        return rows
            .Select(x => new UserOptionDto
            {
                Id = x.Id,
                Name = DisplayName(x.FirstName, x.LastName, x.Email)
            })
            .OrderBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// The first and last names are joined and trimmed, so ("Ana", null, e) gives "Ana". When both
    /// are blank the email is used, and an empty string when the email is null too.
    /// </summary>
    internal static string DisplayName(string? firstName, string? lastName, string? email)
    {
        var full = (firstName + " " + lastName).Trim();
        return string.IsNullOrWhiteSpace(full) ? email ?? string.Empty : full;
    }
}
