/*
 * Answers whether an area is still referenced, checking customers, then contracts, then services,
 * and stopping at the first table with a match.
 */
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories;

public class M_AreaRepository : MasterRepository<M_Area>
{
    public M_AreaRepository(AppDbContext context) : base(context)
    {
    }

    public override async Task<bool> IsInUseAsync(int id)
    {
        var used = await Context.Customers.AnyAsync(x => x.AreaId == id);
        // Each later query runs only while nothing has matched yet.
        if (!used)
        {
            used = await Context.Contracts.AnyAsync(x => x.AreaId == id);
        }

        if (!used)
        {
            used = await Context.Services.AnyAsync(x => x.AreaId == id);
        }

        return used;
    }
}
