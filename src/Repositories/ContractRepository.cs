/*
 * Reads and writes contracts through the EF Core context and builds listing, summary and
 * per-product reports over contracts and their services. Reads start from WithDetails, which loads
 * the related customer, area, type, period and product item and turns change tracking off unless
 * asked. GetPagedAsync layers optional filters, the shared ApplyStatus date rules and a sort onto
 * that query before paging it. The write methods save at once, and UpdateAsync relies on the
 * entity already being tracked by the same context.
 */
using Infrastructure.Persistence;
using Core.Entities;
using Core.Interfaces;
using Core.Models;
using Core.ValueObjects;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Repositories
{
    public class ContractRepository : IContractRepository
    {
        private readonly AppDbContext _context;

        public ContractRepository(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Shared base for detail reads; pass tracking true only when the caller will change the
        /// returned entity and then call UpdateAsync, since no-tracking results are not saved by
        /// SaveChangesAsync.
        /// </summary>
        private IQueryable<Contract> WithDetails(bool tracking = false)
        {
            var query = _context.Contracts
                .Include(x => x.Customer)
                .Include(x => x.Area)
                .Include(x => x.ContractType)
                .Include(x => x.PeriodSpan)
                .Include(x => x.ProductServiceItem)
                .AsQueryable();

            return tracking ? query : query.AsNoTracking();
        }

        /// <summary>
        /// Every filter is optional and is added only when its value is present, so an empty query
        /// returns all contracts in the default order.
        /// </summary>
        public async Task<PagedList<Contract>> GetPagedAsync(ContractQuery query, DateTime today)
        {
            var items = WithDetails();

            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                // The trimmed text is matched as a substring against several fields, and a
                // contract is kept if any one of them matches; the nullable fields are checked for
                // null before Contains.
                var value = query.Search.Trim();
                items = items.Where(x =>
                    x.ContractNo.Contains(value) ||
                    x.Customer.Name.Contains(value) ||
                    (x.SerialNo != null && x.SerialNo.Contains(value)) ||
                    (x.ContactPerson != null && x.ContactPerson.Contains(value)) ||
                    (x.ContactNumber != null && x.ContactNumber.Contains(value)) ||
                    (x.ProductServiceItem != null && x.ProductServiceItem.Name.Contains(value)) ||
                    (x.Description != null && x.Description.Contains(value)));
            }

            if (query.CustomerId.HasValue)
                items = items.Where(x => x.CustomerId == query.CustomerId);

            if (query.ContractTypeId.HasValue)
                items = items.Where(x => x.ContractTypeId == query.ContractTypeId);

            if (query.PeriodSpanId.HasValue)
                items = items.Where(x => x.PeriodSpanId == query.PeriodSpanId);

            if (query.ProductServiceItemId.HasValue)
                items = items.Where(x => x.ProductServiceItemId == query.ProductServiceItemId);

            if (query.AreaId.HasValue)
                items = items.Where(x => x.AreaId == query.AreaId);

            // The four date bounds are inclusive and use only the date part of the given value, so
            // a bound of 5 March 14:30 compares against 5 March at midnight.
            if (query.StartFrom.HasValue)
                items = items.Where(x => x.StartDate >= query.StartFrom.Value.Date);

            if (query.StartTo.HasValue)
                items = items.Where(x => x.StartDate <= query.StartTo.Value.Date);

            if (query.EndFrom.HasValue)
                items = items.Where(x => x.EndDate >= query.EndFrom.Value.Date);

            if (query.EndTo.HasValue)
                items = items.Where(x => x.EndDate <= query.EndTo.Value.Date);

            // Only true applies this filter; false and null both leave contracts with no remaining
            // payment in the result.
            if (query.HasRemainingPayment == true)
                items = items.Where(x => x.RemainingPayment > 0);

            items = ApplyStatus(items, query.Status, today);

            var descending = query.IsDescending;

            // Sort names are matched case-insensitively, and an unknown or missing name falls back
            // to newest Id first, ignoring IsDescending.
            items = (query.SortField ?? string.Empty).ToLowerInvariant() switch
            {
                "contractno" => descending ? items.OrderByDescending(x => x.ContractNo) : items.OrderBy(x => x.ContractNo),
                "customername" => descending ? items.OrderByDescending(x => x.Customer.Name) : items.OrderBy(x => x.Customer.Name),
                "startdate" => descending ? items.OrderByDescending(x => x.StartDate) : items.OrderBy(x => x.StartDate),
                "enddate" => descending ? items.OrderByDescending(x => x.EndDate) : items.OrderBy(x => x.EndDate),
                "price" => descending ? items.OrderByDescending(x => x.Price) : items.OrderBy(x => x.Price),
                "remainingpayment" => descending ? items.OrderByDescending(x => x.RemainingPayment) : items.OrderBy(x => x.RemainingPayment),
                "productservicitemname" or "productserviceitemname" => descending
                    ? items.OrderByDescending(x => x.ProductServiceItem.Name)
                    : items.OrderBy(x => x.ProductServiceItem.Name),
                _ => items.OrderByDescending(x => x.Id)
            };

            // Filtering, sorting and paging stay in one query, so the paging helper receives the
            // fully ordered IQueryable together with the query's paging values.
            return await items.ToPagedListAsync(query);
        }

        /// <summary>
        /// Status windows, with today 10 Jan and expiringLimit 9 Feb: active has started and ends
        /// on or after 10 Jan; expiring is the subset of active ending by 9 Feb inclusive; expired
        /// ended before 10 Jan; upcoming starts after 10 Jan. Any other status returns items
        /// unchanged. Public and static so GetSummaryAsync counts with the same rules.
        /// </summary>
        public static IQueryable<Contract> ApplyStatus(IQueryable<Contract> items, string? status, DateTime today)
        {
            var day = today.Date;
            var expiringLimit = day.AddDays(30);
            var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();

            return normalized switch
            {
                "active" => items.Where(x => x.StartDate <= day && x.EndDate >= day),
                "expiring" => items.Where(x => x.StartDate <= day && x.EndDate >= day && x.EndDate <= expiringLimit),
                "expired" => items.Where(x => x.EndDate < day),
                "upcoming" => items.Where(x => x.StartDate > day),
                _ => items
            };
        }

        /// <summary>
        /// Returns null when no contract has this id.
        /// </summary>
        public async Task<Contract?> GetByIdAsync(int id, bool tracking = false)
            => await WithDetails(tracking).FirstOrDefaultAsync(x => x.Id == id);

        public async Task<IReadOnlyList<Contract>> GetByCustomerAsync(int customerId)
            => await WithDetails().Where(x => x.CustomerId == customerId).OrderByDescending(x => x.EndDate).ToListAsync();

        public async Task AddAsync(Contract entity)
        {
            _context.Contracts.Add(entity);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Adds nothing to the context; the entity must come from this context with tracking, for
        /// example GetByIdAsync(id, true), or its changes are not written.
        /// </summary>
        public async Task UpdateAsync(Contract entity)
        {
            await _context.SaveChangesAsync();
        }

        public async Task DeleteAsync(Contract entity)
        {
            _context.Contracts.Remove(entity);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// excludeId lets an edit skip the contract being edited, so keeping its own serial number
        /// is not reported as a duplicate.
        /// </summary>
        public async Task<bool> SerialNoExistsAsync(string serialNo, int? excludeId = null)
            => await _context.Contracts.AsNoTracking()
                .AnyAsync(x => x.SerialNo == serialNo && (!excludeId.HasValue || x.Id != excludeId.Value));

        public Task<bool> HasServicesAsync(int id)
            => _context.Services.AnyAsync(x => x.ContractId == id);

        /// <summary>
        /// Duplicate ids are removed first, and an empty list returns an empty dictionary without a
        /// database query. Contracts with no services are absent from the result rather than mapped
        /// to zero.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, int>> GetServiceCountsAsync(IEnumerable<int> contractIds)
        {
            var ids = contractIds.Distinct().ToList();
            if (ids.Count == 0) return new Dictionary<int, int>();

            return await _context.Services.AsNoTracking()
                .Where(x => x.ContractId.HasValue && ids.Contains(x.ContractId.Value))
                .GroupBy(x => x.ContractId!.Value)
                .Select(x => new
                {
                    ContractId = x.Key,
                    Total = x.Count()
                })
                .ToDictionaryAsync(x => x.ContractId, x => x.Total);
        }

        /// <summary>
        /// Runs five queries one after another on the same context. Expiring contracts are also
        /// counted as active, so the four counts can add up to more than the number of contracts.
        /// </summary>
        public async Task<(int Active, int Expiring, int Expired, int Upcoming, decimal RemainingPayment)> GetSummaryAsync(DateTime today)
        {
            var contracts = _context.Contracts.AsNoTracking();

            return (
                await ApplyStatus(contracts, "active", today).CountAsync(),
                await ApplyStatus(contracts, "expiring", today).CountAsync(),
                await ApplyStatus(contracts, "expired", today).CountAsync(),
                await ApplyStatus(contracts, "upcoming", today).CountAsync(),
                await contracts.SumAsync(x => (decimal?)x.RemainingPayment) ?? 0m
            );
        }

        /// <summary>
        /// Merges contract totals and service totals per product item into one row for each item id
        /// found on either side.
        /// </summary>
        public async Task<IReadOnlyList<ProductReportRow>> GetProductReportAsync(DateTime? from, DateTime? to, DateTime today)
        {
            var day = today.Date;
            var contracts = _context.Contracts.AsNoTracking();
            // Contracts are filtered by start date against the bounds exactly as given, time part
            // included.
            if (from.HasValue) contracts = contracts.Where(x => x.StartDate >= from.Value);
            if (to.HasValue) contracts = contracts.Where(x => x.StartDate <= to.Value);

            var contractRows = await contracts.GroupBy(x => x.ProductServiceItemId).Select(g => new
            {
                ItemId = g.Key,
                Total = g.Count(),
                Active = g.Count(x => x.StartDate <= day && x.EndDate >= day),
                Expired = g.Count(x => x.EndDate < day),
                Quantity = g.Sum(x => x.Quantity),
                Value = g.Sum(x => x.Price),
                Remaining = g.Sum(x => x.RemainingPayment)
            }).ToListAsync();

            var services = _context.Services.AsNoTracking();
            if (from.HasValue)
            {
                // Services are filtered by creation time in UTC, so both local-day bounds are
                // turned into UTC instants; the end bound uses the start of the next day with a
                // strict less-than, so a to of 31 March keeps services created anywhere on 31
                // March.
                var fromUtc = BusinessTime.StartOfDayUtc(from.Value);
                services = services.Where(x => x.CreatedDate >= fromUtc);
            }
            if (to.HasValue)
            {
                var toUtc = BusinessTime.StartOfDayUtc(to.Value.AddDays(1));
                services = services.Where(x => x.CreatedDate < toUtc);
            }

            var serviceRows = await services.GroupBy(x => x.ProductServiceItemId).Select(g => new
            {
                ItemId = g.Key,
                Total = g.Count(),
                Open = g.Count(x => x.StatusId != ServiceRepository.ClosedStatusId),
                Closed = g.Count(x => x.StatusId == ServiceRepository.ClosedStatusId),
                Charges = g.Sum(x => x.ServiceCharge ?? 0)
            }).ToListAsync();

            // All product item names are loaded in one query and looked up in memory below.
            var names = await _context.M_ProductServiceItems.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);

            // Contract and service rows are joined in memory by item id; a side with no row for an
            // item contributes zeros. A null item id becomes the row named Not specified, which
            // the ordering puts after all named items, which are sorted by name.
            return contractRows.Select(x => x.ItemId).Union(serviceRows.Select(x => x.ItemId)).Distinct().Select(itemId =>
            {
                var contract = contractRows.FirstOrDefault(x => x.ItemId == itemId);
                var service = serviceRows.FirstOrDefault(x => x.ItemId == itemId);
                return new ProductReportRow
                {
                    ProductServiceItemId = itemId,
                    ProductName = itemId.HasValue && names.TryGetValue(itemId.Value, out var name) ? name : "Not specified",
                    TotalContracts = contract?.Total ?? 0,
                    ActiveContracts = contract?.Active ?? 0,
                    ExpiredContracts = contract?.Expired ?? 0,
                    TotalQuantity = contract?.Quantity ?? 0,
                    ContractValue = contract?.Value ?? 0,
                    RemainingPayment = contract?.Remaining ?? 0,
                    TotalServices = service?.Total ?? 0,
                    OpenServices = service?.Open ?? 0,
                    ClosedServices = service?.Closed ?? 0,
                    ServiceCharges = service?.Charges ?? 0
                };
            }).OrderBy(x => x.ProductServiceItemId == null ? 1 : 0).ThenBy(x => x.ProductName).ToList();
        }
    }
}
