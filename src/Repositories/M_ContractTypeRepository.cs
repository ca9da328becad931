/*
 * Two master-data repositories on MasterRepository, each overriding IsInUseAsync to report whether
 * any contract still references the given id.
 */
using Core.Entities;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories
{
    public class M_ContractTypeRepository : MasterRepository<M_ContractType>
    {
        public M_ContractTypeRepository(AppDbContext context) : base(context) { }

        /// <summary>
        /// True if at least one contract carries this type id; only existence is checked, not how
        /// many.
        /// </summary>
        public override Task<bool> IsInUseAsync(int id) =>
            Context.Contracts.AnyAsync(x => x.ContractTypeId == id);
    }

    public class M_PeriodSpanRepository : MasterRepository<M_PeriodSpan>
    {
        public M_PeriodSpanRepository(AppDbContext context) : base(context) { }

        public override Task<bool> IsInUseAsync(int id) =>
            Context.Contracts.AnyAsync(x => x.PeriodSpanId == id);
    }
}
