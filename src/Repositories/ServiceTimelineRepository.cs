/*
 * Stages and reads timeline entries for services.
 */
using Core.Entities;
using Core.Interfaces;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories
{
    public class ServiceTimelineRepository : IServiceTimelineRepository
    {
        private readonly AppDbContext _context;
        public ServiceTimelineRepository(AppDbContext context) { _context = context; }

        /// <summary>
        /// Only stages the entry; the next SaveChangesAsync on the same context writes it.
        /// </summary>
        public void Add(ServiceTimeline entry) => _context.ServiceTimelines.Add(entry);

        /// <summary>
        /// Untracked, oldest first, with Id breaking ties between equal CreatedDate values.
        /// </summary>
        public async Task<IReadOnlyList<ServiceTimeline>> GetByServiceAsync(int serviceId) =>
            await _context.ServiceTimelines.AsNoTracking()
                .Where(x => x.ServiceId == serviceId)
                .OrderBy(x => x.CreatedDate).ThenBy(x => x.Id)
                .ToListAsync();
    }
}
