/*
 * Supplies shared listing, lookup, create, update, delete and name-uniqueness operations for
 * master entities over one AppDbContext, and leaves each subclass to define what counts as in use.
 * Writes save at once through that context, so an entity read by GetByIdAsync stays tracked and
 * can be edited, then passed to UpdateAsync.
 */
using Core.Entities;
using Core.Interfaces;
using Core.Models;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories;

public abstract class MasterRepository<T> : IMasterRepository<T> where T : MasterEntity
{
    protected readonly AppDbContext Context;

    protected MasterRepository(AppDbContext context)
    {
        Context = context;
    }

    protected DbSet<T> Set => Context.Set<T>();

    public async Task<PagedList<T>> GetAllAsync(PagedQuery query, bool activeOnly)
    {
        // Listing reads without tracking, and filters are stacked before ordering, so the query
        // handed to paging is already filtered and sorted.
        IQueryable<T> set = Set.AsNoTracking();
        if (activeOnly)
        {
            set = set.Where(x => x.IsActive);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var search = query.Search.Trim();
            set = set.Where(x => x.Name.Contains(search));
        }

        // A missing or unknown sort field falls back to SortOrder then Name and ignores
        // IsDescending; matching ignores case, so "Name" sorts by name.
        set = (query.SortField ?? string.Empty).ToLowerInvariant() switch
        {
            "name" => query.IsDescending ? set.OrderByDescending(x => x.Name) : set.OrderBy(x => x.Name),
            "id" => query.IsDescending ? set.OrderByDescending(x => x.Id) : set.OrderBy(x => x.Id),
            _ => set.OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
        };

        return await set.ToPagedListAsync(query);
    }

    public async Task<T?> GetByIdAsync(int id)
    {
        return await Set.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<T?> GetByNameAsync(string name)
    {
        return await Set.FirstOrDefaultAsync(x => x.Name == name);
    }

    public async Task AddAsync(T entity)
    {
        Set.Add(entity);
        await Context.SaveChangesAsync();
    }

    public async Task UpdateAsync(T entity)
    {
        // A tracked entity is saved as it is; only a detached one is attached and marked modified
        // first.
        if (Context.Entry(entity).State == EntityState.Detached)
        {
            Set.Update(entity);
        }

        await Context.SaveChangesAsync();
    }

    public async Task DeleteAsync(T entity)
    {
        Set.Remove(entity);
        await Context.SaveChangesAsync();
    }

    public async Task<bool> ExistsByNameAsync(string name, int? excludeId = null)
    {
        // Passing excludeId lets an edit skip its own row, so renaming entity 5 checks only the
        // other ids.
        return await Set.AsNoTracking().AnyAsync(x => x.Name == name && (!excludeId.HasValue || x.Id != excludeId.Value));
    }

    public abstract Task<bool> IsInUseAsync(int id);
}
