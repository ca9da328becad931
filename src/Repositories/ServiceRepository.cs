/*
 * Reads and writes Service rows through AppDbContext: filtered, sorted, paged lists, single
 * lookups and per-status counts. GetPagedAsync builds on WithDetails, adds optional AND-ed filters
 * and an ordering, then hands the query to ToPagedListAsync for counting and paging. Reads are
 * untracked unless GetByIdAsync asks for tracking, which UpdateAsync depends on.
 */
using Core.Entities;
using Core.Interfaces;
using Core.Models;
using Core.ValueObjects;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories
{
    internal static class QueryableExtensions
    {
        public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, PagedQuery paging)
        {
            // Counted before Skip/Take, so TotalCount is every row matching the filters, not the
            // page length.
            var totalCount = await query.CountAsync();
            // A PageSize of zero or less turns paging off and returns all matching rows.
            if (paging.PageSize > 0)
            {
                // PageNumber zero or negative means page 1; PageSize 20 with PageNumber 3 skips 40
                // rows and takes 20.
                var page = paging.PageNumber <= 0 ? 1 : paging.PageNumber;
                query = query.Skip((page - 1) * paging.PageSize).Take(paging.PageSize);
            }
            return new PagedList<T> { Items = await query.ToListAsync(), TotalCount = totalCount };
        }
    }

    public class ServiceRepository : IServiceRepository
    {
        /// <summary>
        /// The one status id treated as closed, by the open/closed group filter and by
        /// CountClosedBetweenAsync.
        /// </summary>
        internal const int ClosedStatusId = 4;

        private readonly AppDbContext _context;
        public ServiceRepository(AppDbContext context) { _context = context; }

        /// <summary>
        /// Shared base for list and single reads, loading the related customer, contract, item,
        /// types, area and status in one query.
        /// </summary>
        private IQueryable<Service> WithDetails(bool tracking = false)
        {
            IQueryable<Service> query = _context.Services
                .Include(x => x.Customer)
                .Include(x => x.Contract)
                .Include(x => x.ProductServiceItem)
                .Include(x => x.ServiceType)
                .Include(x => x.IssueType)
                .Include(x => x.Area)
                .Include(x => x.Status);

            // Untracked by default; pass tracking true when the loaded entity will be changed and
            // saved.
            return tracking ? query : query.AsNoTracking();
        }

        public async Task<PagedList<Service>> GetPagedAsync(ServiceQuery query)
        {
            IQueryable<Service> q = WithDetails();

            // The trimmed text is a substring match on any of several columns, with nullable
            // navigations and columns null-checked first.
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                var search = query.Search.Trim();
                q = q.Where(x =>
                    x.ServiceNo.Contains(search) ||
                    x.Customer.Name.Contains(search) ||
                    (x.Contract != null && x.Contract.ContractNo.Contains(search)) ||
                    (x.Contract != null && x.Contract.SerialNo != null && x.Contract.SerialNo.Contains(search)) ||
                    (x.ContactPerson != null && x.ContactPerson.Contains(search)) ||
                    (x.ContactNumber != null && x.ContactNumber.Contains(search)) ||
                    (x.ProductServiceItem != null && x.ProductServiceItem.Name.Contains(search)) ||
                    (x.ReportedIssue != null && x.ReportedIssue.Contains(search)));
            }

            if (query.CustomerId.HasValue) q = q.Where(x => x.CustomerId == query.CustomerId);
            if (query.ContractId.HasValue) q = q.Where(x => x.ContractId == query.ContractId);
            if (query.StatusId.HasValue) q = q.Where(x => x.StatusId == query.StatusId);
            if (query.ServiceTypeId.HasValue) q = q.Where(x => x.ServiceTypeId == query.ServiceTypeId);
            if (query.IssueTypeId.HasValue) q = q.Where(x => x.IssueTypeId == query.IssueTypeId);
            if (query.ProductServiceItemId.HasValue) q = q.Where(x => x.ProductServiceItemId == query.ProductServiceItemId);
            if (query.AreaId.HasValue) q = q.Where(x => x.AreaId == query.AreaId);
            if (!string.IsNullOrWhiteSpace(query.TechnicianId)) q = q.Where(x => x.TechnicianId == query.TechnicianId);
            // Only an explicit true applies this; together with a TechnicianId filter it leaves no
            // rows.
            if (query.Unassigned == true) q = q.Where(x => x.TechnicianId == null);

            // Status group (open / closed).
            q = (query.StatusGroup ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "open" => q.Where(x => x.StatusId != ClosedStatusId),
                "closed" => q.Where(x => x.StatusId == ClosedStatusId),
                _ => q,
            };

            // Date windows.
            if (query.CreatedFrom.HasValue)
            {
                var fromUtc = BusinessTime.StartOfDayUtc(query.CreatedFrom.Value);
                q = q.Where(x => x.CreatedDate >= fromUtc);
            }
            if (query.CreatedTo.HasValue)
            {
                // Exclusive bound at the start of the following day, so a CreatedTo anywhere on
                // day D keeps all of D; the lower bound above is inclusive.
                var toUtc = BusinessTime.StartOfDayUtc(query.CreatedTo.Value.Date.AddDays(1));
                q = q.Where(x => x.CreatedDate < toUtc);
            }
            // Planned bounds use only the input's date part, inclusive at both ends, without
            // BusinessTime.
            if (query.PlannedFrom.HasValue) q = q.Where(x => x.PlannedDate >= query.PlannedFrom.Value.Date);
            if (query.PlannedTo.HasValue) q = q.Where(x => x.PlannedDate <= query.PlannedTo.Value.Date);

            var descending = query.IsDescending;
            // Matched case-insensitively; serviceno and createddate both order by Id, and an empty
            // or unknown field gives Id descending whatever IsDescending says.
            q = (query.SortField ?? string.Empty).ToLowerInvariant() switch
            {
                "serviceno" or "createddate" => descending ? q.OrderByDescending(x => x.Id) : q.OrderBy(x => x.Id),
                "customername" => descending ? q.OrderByDescending(x => x.Customer.Name) : q.OrderBy(x => x.Customer.Name),
                "planneddate" => descending ? q.OrderByDescending(x => x.PlannedDate) : q.OrderBy(x => x.PlannedDate),
                "statusname" => descending ? q.OrderByDescending(x => x.Status.Name) : q.OrderBy(x => x.Status.Name),
                "closedatetime" => descending ? q.OrderByDescending(x => x.CloseDateTime) : q.OrderBy(x => x.CloseDateTime),
                _ => q.OrderByDescending(x => x.Id),
            };

            return await q.ToPagedListAsync(query);
        }

        public async Task<Service?> GetByIdAsync(int id, bool tracking = false) =>
            await WithDetails(tracking).FirstOrDefaultAsync(x => x.Id == id);

        /// <summary>
        /// Saving here also commits any other pending changes on the same context.
        /// </summary>
        public async Task AddAsync(Service entity)
        {
            _context.Services.Add(entity);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Writes only changes to entities this context already tracks, such as one from
        /// GetByIdAsync with tracking true; the argument itself is not attached.
        /// </summary>
        public async Task UpdateAsync(Service entity) => await _context.SaveChangesAsync();

        public async Task DeleteAsync(Service entity)
        {
            _context.Services.Remove(entity);
            await _context.SaveChangesAsync();
        }

        public async Task<IReadOnlyList<StatusCount>> GetStatusCountsAsync(string? technicianId = null)
        {
            IQueryable<Service> q = _context.Services.AsNoTracking();
            if (!string.IsNullOrWhiteSpace(technicianId))
                q = q.Where(x => x.TechnicianId == technicianId);

            // One grouped query yields a StatusId-to-count map; unused statuses are absent from
            // it.
            var counts = await q
                .GroupBy(x => x.StatusId)
                .Select(g => new { StatusId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.StatusId, x => x.Count);

            var statuses = await _context.M_ServiceStatuses.AsNoTracking()
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();

            // Active statuses always appear, with Count 0 when unused; an inactive one appears
            // only if services still use it, and counts for ids missing from the status table are
            // dropped.
            return statuses
                .Where(x => x.IsActive || counts.ContainsKey(x.Id))
                .Select(x => new StatusCount
                {
                    StatusId = x.Id,
                    StatusName = x.Name,
                    ColorCode = x.ColorCode,
                    Count = counts.GetValueOrDefault(x.Id)
                })
                .ToList();
        }

        /// <summary>
        /// Counts closed services with CloseDateTime in the half-open window from fromUtc up to but
        /// excluding toUtc.
        /// </summary>
        public Task<int> CountClosedBetweenAsync(DateTime fromUtc, DateTime toUtc, string? technicianId = null)
        {
            IQueryable<Service> q = _context.Services.AsNoTracking()
                .Where(x => x.StatusId == ClosedStatusId && x.CloseDateTime >= fromUtc && x.CloseDateTime < toUtc);
            if (!string.IsNullOrWhiteSpace(technicianId))
                q = q.Where(x => x.TechnicianId == technicianId);
            return q.CountAsync();
        }

        public Task<int> CountForTechnicianAsync(string technicianId) =>
            _context.Services.CountAsync(x => x.TechnicianId == technicianId);
    }
}
