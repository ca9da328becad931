/*
 * Manages announcement records: a full list for managing them, a filtered list of those visible
 * now, and create, edit and delete. Create and update both pass the incoming DTO through Apply,
 * which validates it and normalizes it onto the entity before saving. Results are turned into DTOs
 * with the injected mapper. Dates are compared against UTC now.
 */
using Application.DTOs;
using Application.Exceptions;
using Application.Services;
using AutoMapper;
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Services;

/// <summary>
/// System-wide announcements: each one is a single record that is shown while it is
/// active, published and not yet expired.
/// </summary>
public class SystemAnnouncementService : ISystemAnnouncementService
{
    /// <summary>
    /// These are the only Type values stored. Apply maps anything else to "General".
    /// </summary>
    private static readonly string[] Types = { "Update", "Subscription", "General" };

    private readonly AppDbContext _dbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IMapper _mapper;

    public SystemAnnouncementService(AppDbContext dbContext, ICurrentUserService currentUser, IMapper mapper)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
        _mapper = mapper;
    }

    public async Task<IReadOnlyList<SystemAnnouncementDto>> GetAllAsync()
    {
        // Inactive announcements are included so they can still be managed.
        var items = await _dbContext.SystemAnnouncements.AsNoTracking()
            .OrderByDescending(x => x.PublishedDate)
            .ToListAsync();
        return _mapper.Map<List<SystemAnnouncementDto>>(items);
    }

    public async Task<IReadOnlyList<SystemAnnouncementDto>> GetActiveAsync()
    {
        // Now is taken once in UTC. An announcement is visible only if its published date is now
        // or earlier and its expiry is later than now. One published for tomorrow stays hidden
        // until then, and one whose expiry equals now is already hidden.
        var now = DateTime.UtcNow;
        var items = await _dbContext.SystemAnnouncements.AsNoTracking()
            .Where(x => x.IsActive && x.PublishedDate <= now && (x.ExpiryDate == null || x.ExpiryDate > now))
            .OrderByDescending(x => x.PublishedDate)
            .ToListAsync();
        return _mapper.Map<List<SystemAnnouncementDto>>(items);
    }

    public async Task<SystemAnnouncementDto> CreateAsync(SystemAnnouncementDto dto)
    {
        // CreatedBy and CreatedDate are set only here. UpdateAsync and Apply leave them untouched.
        var entity = new SystemAnnouncement
        {
            CreatedBy = await _currentUser.GetUserNameAsync(),
            CreatedDate = DateTime.UtcNow
        };
        // Apply may throw before Add, in which case nothing is added or saved.
        Apply(dto, entity);
        _dbContext.SystemAnnouncements.Add(entity);
        await _dbContext.SaveChangesAsync();
        // Mapped after saving, so values set on insert, such as a generated key, are included in
        // the result.
        return _mapper.Map<SystemAnnouncementDto>(entity);
    }

    public async Task UpdateAsync(int id, SystemAnnouncementDto dto)
    {
        // An unknown id throws before any change is made.
        var entity = await _dbContext.SystemAnnouncements.FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new NotFoundException("Announcement not found.");
        Apply(dto, entity);
        await _dbContext.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        var entity = await _dbContext.SystemAnnouncements.FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new NotFoundException("Announcement not found.");
        // Deletes the row for good. Setting IsActive to false instead keeps it in GetAllAsync and
        // out of GetActiveAsync.
        _dbContext.SystemAnnouncements.Remove(entity);
        await _dbContext.SaveChangesAsync();
    }

    private static void Apply(SystemAnnouncementDto dto, SystemAnnouncement entity)
    {
        // Null, empty or whitespace-only text in either field is rejected before the entity is
        // touched.
        if (string.IsNullOrWhiteSpace(dto.Title) || string.IsNullOrWhiteSpace(dto.Body))
        {
            throw new ValidationException("Title and message are required.");
        }

        entity.Title = dto.Title.Trim();
        entity.Body = dto.Body.Trim();
        // Matched without regard to case and stored with the list's spelling, so "update" becomes
        // "Update", while null or any unknown value becomes "General".
        entity.Type = Types.FirstOrDefault(x => string.Equals(x, dto.Type, StringComparison.OrdinalIgnoreCase)) ?? "General";
        // An unset (default) date means publish now. Any other date, past or future, is kept as
        // given, which lets an announcement be scheduled.
        entity.PublishedDate = dto.PublishedDate == default ? DateTime.UtcNow : dto.PublishedDate;
        entity.ExpiryDate = dto.ExpiryDate;
        entity.IsActive = dto.IsActive;
    }
}
