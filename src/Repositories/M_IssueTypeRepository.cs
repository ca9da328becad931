/*
 * Reports an issue type as in use when any service row carries its id.
 */
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories;

public class M_IssueTypeRepository : MasterRepository<M_IssueType>
{
    public M_IssueTypeRepository(AppDbContext context) : base(context)
    {
    }

    public override Task<bool> IsInUseAsync(int id)
    {
        return Context.Services.AnyAsync(x => x.IssueTypeId == id);
    }
}
