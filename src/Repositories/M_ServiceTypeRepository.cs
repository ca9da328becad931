/*
 * Treats a service type as in use when at least one service row carries its id.
 */
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories;

public class M_ServiceTypeRepository : MasterRepository<M_ServiceType>
{
    public M_ServiceTypeRepository(AppDbContext context) : base(context)
    {
    }

    public override Task<bool> IsInUseAsync(int id)
    {
        return Context.Services.AnyAsync(x => x.ServiceTypeId == id);
    }
}
