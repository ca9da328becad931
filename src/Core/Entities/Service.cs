/*
 * Defines a service job and its history entries. A job belongs to a customer and may point at a
 * contract, lookup entries, a status and an assigned technician. Its number, creation time and
 * timeline entry times are filled in by the API rather than by the caller.
 */
namespace Core.Entities;

public class Service
{
    public int Id { get; set; }
    /// <summary>
    /// Set after the insert from ServicePrefix and the new id, and kept unchanged on edits.
    /// </summary>
    public string ServiceNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public int? ContractId { get; set; }
    public Contract? Contract { get; set; }
    public int? ProductServiceItemId { get; set; }
    public M_ProductServiceItem? ProductServiceItem { get; set; }
    public int? ServiceTypeId { get; set; }
    public M_ServiceType? ServiceType { get; set; }
    public int? IssueTypeId { get; set; }
    public M_IssueType? IssueType { get; set; }
    public int? AreaId { get; set; }
    public M_Area? Area { get; set; }
    public int StatusId { get; set; }
    /// <summary>
    /// Every job needs a status; null! only silences the nullable warning until EF loads it.
    /// </summary>
    public M_ServiceStatus Status { get; set; } = null!;
    /// <summary>An AspNetUsers id; null while the job is unassigned.</summary>
    public string? TechnicianId { get; set; }
    public string? ContactPerson { get; set; }
    public string? ContactNumber { get; set; }
    public string? ReportedIssue { get; set; }
    /// <summary>UTC.</summary>
    public DateTime CreatedDate { get; set; }
    public DateTime? PlannedDate { get; set; }
    public DateTime? CloseDateTime { get; set; }
    public decimal? ServiceCharge { get; set; }
}

/// <summary>
/// One line in a job's history.
/// </summary>
public class ServiceTimeline
{
    public int Id { get; set; }
    public int ServiceId { get; set; }
    /// <summary>
    /// Set to UTC now by the route that adds the entry, whatever the body says.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    public string Note { get; set; } = string.Empty;
}
