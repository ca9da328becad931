/*
 * Holds a customer and the contract that links it to optional lookup entries such as area, type,
 * period and product, along with dates, price, quantity and outstanding payment.
 */
namespace Core.Entities;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? AreaId { get; set; }
}

public class Contract
{
    public int Id { get; set; }
    /// <summary>
    /// Empty until the insert gives an id; Program then sets it from ContractPrefix and that id.
    /// </summary>
    public string ContractNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    /// <summary>
    /// Required: null! only silences the nullable warning until EF loads the customer.
    /// </summary>
    public Customer Customer { get; set; } = null!;
    public int? AreaId { get; set; }
    public M_Area? Area { get; set; }
    public int? ContractTypeId { get; set; }
    public M_ContractType? ContractType { get; set; }
    public int? PeriodSpanId { get; set; }
    public M_PeriodSpan? PeriodSpan { get; set; }
    public int? ProductServiceItemId { get; set; }
    public M_ProductServiceItem? ProductServiceItem { get; set; }
    /// <summary>
    /// Free text, but Program refuses a non-blank serial already used by another contract.
    /// </summary>
    public string? SerialNo { get; set; }
    public string? ContactPerson { get; set; }
    public string? ContactNumber { get; set; }
    public string? Description { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal Price { get; set; }
    public decimal RemainingPayment { get; set; }
    public int Quantity { get; set; }
}
