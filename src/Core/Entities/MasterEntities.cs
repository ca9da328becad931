/*
 * Defines the lookup lists behind the M_ tables. Each list is a subclass of one base, so
 * IMasterRepository and the shared routes in Program handle them alike.
 */
namespace Core.Entities;

/// <summary>
/// A lookup-list entry; the M_ tables all share these columns.
/// </summary>
public abstract class MasterEntity
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}

public class M_Area : MasterEntity { }

public class M_ContractType : MasterEntity { }

public class M_PeriodSpan : MasterEntity { }

public class M_IssueType : MasterEntity { }

public class M_ProductServiceItem : MasterEntity { }

public class M_ServiceType : MasterEntity { }

/// <summary>
/// The only list with an extra column; its colour is carried into StatusCount for job statistics.
/// </summary>
public class M_ServiceStatus : MasterEntity
{
    public string? ColorCode { get; set; }
}
