/*
 * Declares the data access the routes call for contracts, jobs, job timelines, the lookup lists
 * and the cached settings row. Paged reads take a query model and give back one page of items with
 * a count. The edit routes load an entity with tracking, copy the new values onto it and then call
 * the matching UpdateAsync.
 */
using Core.Entities;
using Core.Models;

namespace Core.Interfaces;

public interface IContractRepository
{
    /// <summary>
    /// today is the business date, passed in by the caller rather than read here.
    /// </summary>
    Task<PagedList<Contract>> GetPagedAsync(ContractQuery query, DateTime today);
    Task<Contract?> GetByIdAsync(int id, bool tracking = false);
    Task<IReadOnlyList<Contract>> GetByCustomerAsync(int customerId);
    Task AddAsync(Contract entity);
    Task UpdateAsync(Contract entity);
    Task DeleteAsync(Contract entity);
    /// <summary>
    /// excludeId leaves one contract out of the check, so an edited contract may keep its own
    /// serial.
    /// </summary>
    Task<bool> SerialNoExistsAsync(string serialNo, int? excludeId = null);
    Task<bool> HasServicesAsync(int id);
    Task<IReadOnlyDictionary<int, int>> GetServiceCountsAsync(IEnumerable<int> contractIds);
    Task<(int Active, int Expiring, int Expired, int Upcoming, decimal RemainingPayment)> GetSummaryAsync(DateTime today);
    Task<IReadOnlyList<ProductReportRow>> GetProductReportAsync(DateTime? from, DateTime? to, DateTime today);
}

public interface IServiceRepository
{
    Task<PagedList<Service>> GetPagedAsync(ServiceQuery query);
    Task<Service?> GetByIdAsync(int id, bool tracking = false);
    Task AddAsync(Service entity);
    Task UpdateAsync(Service entity);
    Task DeleteAsync(Service entity);
    Task<IReadOnlyList<StatusCount>> GetStatusCountsAsync(string? technicianId = null);
    Task<int> CountClosedBetweenAsync(DateTime fromUtc, DateTime toUtc, string? technicianId = null);
    Task<int> CountForTechnicianAsync(string technicianId);
}

public interface IServiceTimelineRepository
{
    /// <summary>
    /// Only stages the entry; it is written by a later save, which the timeline route triggers
    /// through the job's UpdateAsync.
    /// </summary>
    void Add(ServiceTimeline entry);
    Task<IReadOnlyList<ServiceTimeline>> GetByServiceAsync(int serviceId);
}

public interface IMasterRepository<T> where T : MasterEntity
{
    Task<PagedList<T>> GetAllAsync(PagedQuery query, bool activeOnly);
    Task<T?> GetByIdAsync(int id);
    Task<T?> GetByNameAsync(string name);
    Task AddAsync(T entity);
    Task UpdateAsync(T entity);
    Task DeleteAsync(T entity);
    Task<bool> ExistsByNameAsync(string name, int? excludeId = null);
    /// <summary>
    /// True makes the delete route refuse that entry with 400.
    /// </summary>
    Task<bool> IsInUseAsync(int id);
}

public interface IAppSettingsCache
{
    /// <summary>
    /// The numbering routes read the contract and job prefixes from this row.
    /// </summary>
    Task<AppSetting> GetAsync(CancellationToken cancellationToken = default);
    void Invalidate();
}
