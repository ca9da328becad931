/*
 * Decides whether a product or service item is still referenced, looking in contracts first and
 * services second.
 */
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories;

public class M_ProductServiceItemRepository : MasterRepository<M_ProductServiceItem>
{
    public M_ProductServiceItemRepository(AppDbContext context) : base(context)
    {
    }

    public override async Task<bool> IsInUseAsync(int id)
    {
        var used = await Context.Contracts.AnyAsync(x => x.ProductServiceItemId == id);
        // Services are queried only when no contract refers to the id.
        if (!used)
        {
            used = await Context.Services.AnyAsync(x => x.ProductServiceItemId == id);
        }

        return used;
    }
}
