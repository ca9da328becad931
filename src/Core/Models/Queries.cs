/*
 * Holds the models for paged list requests and the rows of the product and status reports.
 * Program's FromQuery fills the query models from the query string, so key names match regardless
 * of case. Any member the request leaves out keeps its default: null for the filters, and 0 or
 * false for the paging members. The report rows are returned as they come from the repositories.
 */
namespace Core.Models;

public class PagedQuery
{
    public string? Search { get; set; }
    public string? SortField { get; set; }
    public bool IsDescending { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}

public class PagedList<T>
{
    public IReadOnlyList<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
}

public class ContractQuery : PagedQuery
{
    public int? CustomerId { get; set; }
    public int? ContractTypeId { get; set; }
    public int? PeriodSpanId { get; set; }
    public int? ProductServiceItemId { get; set; }
    public int? AreaId { get; set; }
    public DateTime? StartFrom { get; set; }
    public DateTime? StartTo { get; set; }
    public DateTime? EndFrom { get; set; }
    public DateTime? EndTo { get; set; }
    public bool? HasRemainingPayment { get; set; }
    /// <summary>active, expiring, expired or upcoming.</summary>
    public string? Status { get; set; }
}

public class ServiceQuery : PagedQuery
{
    public int? CustomerId { get; set; }
    public int? ContractId { get; set; }
    public int? StatusId { get; set; }
    public int? ServiceTypeId { get; set; }
    public int? IssueTypeId { get; set; }
    public int? ProductServiceItemId { get; set; }
    public int? AreaId { get; set; }
    public string? TechnicianId { get; set; }
    /// <summary>
    /// Absent leaves null, while a query value of true or false sets it.
    /// </summary>
    public bool? Unassigned { get; set; }
    /// <summary>open or closed.</summary>
    public string? StatusGroup { get; set; }
    public DateTime? CreatedFrom { get; set; }
    public DateTime? CreatedTo { get; set; }
    public DateTime? PlannedFrom { get; set; }
    public DateTime? PlannedTo { get; set; }
}

/// <summary>
/// One row per product; ProductServiceItemId is nullable, like Contract.ProductServiceItemId.
/// </summary>
public class ProductReportRow
{
    public int? ProductServiceItemId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int TotalContracts { get; set; }
    public int ActiveContracts { get; set; }
    public int ExpiredContracts { get; set; }
    public int TotalQuantity { get; set; }
    public decimal ContractValue { get; set; }
    public decimal RemainingPayment { get; set; }
    public int TotalServices { get; set; }
    public int OpenServices { get; set; }
    public int ClosedServices { get; set; }
    public decimal ServiceCharges { get; set; }
}

/// <summary>
/// One status with its name, colour and count, as returned by the job statistics route.
/// </summary>
public class StatusCount
{
    public int StatusId { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public string? ColorCode { get; set; }
    public int Count { get; set; }
}
