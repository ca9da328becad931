/*
 * Drives the contracts API through the provider's client. It covers numbering, editing,
 * serial-number clashes and deletion, then status filters and the summary against the business
 * day, then paging and sort fallbacks, then the product report. Dates come from
 * BusinessTime.Today, which the factory's time zone sets apart from the UTC day. All tests share
 * one database, so counts are either scoped to a fresh customer or measured as a difference
 * between two readings.
 */
using System.Text.Json;
using Core.ValueObjects;

namespace BackEnd.Tests;

public class ContractTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public ContractTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task ContractIsNumberedListedEditedAndDeleted()
    {
        var client = await _factory.ProviderAsync();
        var today = BusinessTime.Today;
        // A nested customer in place of a customerId creates the customer with the contract. The
        // reply's customerId is used afterwards.
        var created = await client.PostJsonAsync("/api/contracts", new
        {
            customer = new { name = "Job Ltd" }, serialNo = "SN-JOB", startDate = today.AddDays(-1), endDate = today.AddDays(100), price = 100, quantity = 2
        });
        var id = created.GetProperty("id").GetInt32();
        var customerId = created.GetProperty("customerId").GetInt32();
        // The number is the provider's "CT-" prefix plus the id padded to five digits; for
        // example, id 42 gives "CT-00042".
        Assert.Equal($"CT-{id:D5}", created.GetProperty("contractNo").GetString());

        var service = await client.PostJsonAsync("/api/services", new { customerId, contractId = id, statusId = 1 });
        var page = await client.GetJsonAsync($"/api/contracts?customerId={customerId}");
        // serviceCounts is keyed by the contract id as a string and counts the one service just
        // linked to it.
        Assert.Equal(1, page.GetProperty("serviceCounts").GetProperty(id.ToString()).GetInt32());
        Assert.Equal("Job Ltd", (await client.GetJsonAsync($"/api/customers/{customerId}/contracts"))[0].GetProperty("customer").GetProperty("name").GetString());

        // An edit may keep its own serial number, but not take another contract's.
        await client.PutJsonAsync($"/api/contracts/{id}", new { customerId, serialNo = "SN-JOB", startDate = today, endDate = today.AddDays(10), price = 150 });
        var read = await client.GetJsonAsync($"/api/contracts/{id}");
        // The price changed to 150 while the number stayed the same, even though the edit sent no
        // contract number.
        Assert.Equal((150m, $"CT-{id:D5}"), (read.GetProperty("price").GetDecimal(), read.GetProperty("contractNo").GetString()));
        // A new contract may not reuse "SN-JOB".
        await client.RefusedAsync(HttpMethod.Post, "/api/contracts", new { customerId, serialNo = "SN-JOB", startDate = today, endDate = today });
        var other = (await client.PostJsonAsync("/api/contracts", new { customerId, serialNo = "SN-OTHER", startDate = today, endDate = today })).GetProperty("id").GetInt32();
        await client.RefusedAsync(HttpMethod.Put, $"/api/contracts/{other}", new { customerId, serialNo = "SN-JOB", startDate = today, endDate = today });

        // A contract with a linked service cannot be deleted. Once the service is removed, the
        // delete succeeds and the contract answers 404.
        Assert.Contains("has services", await client.RefusedAsync(HttpMethod.Delete, $"/api/contracts/{id}"));
        await client.SendJsonAsync(HttpMethod.Delete, $"/api/services/{service.GetProperty("id").GetInt32()}");
        await client.SendJsonAsync(HttpMethod.Delete, $"/api/contracts/{id}");
        await client.RefusedAsync(HttpMethod.Get, $"/api/contracts/{id}", status: 404);
    }

    [Fact]
    public async Task StatusWindowsAndSummaryFollowTheBusinessDay()
    {
        var client = await _factory.ProviderAsync();
        // The summary is read before and after, so contracts left by other tests cancel out of the
        // comparison.
        var before = await client.GetJsonAsync("/api/contracts/summary");
        var d = BusinessTime.Today;
        var customerId = 0;
        foreach (var (name, start, end) in new[]
        {
            ("long", d.AddDays(-10), d.AddDays(60)),
            ("ends in 30", d.AddDays(-10), d.AddDays(30)),
            ("ends in 31", d.AddDays(-10), d.AddDays(31)),
            ("ends today", d.AddDays(-10), d),
            ("ended", d.AddDays(-40), d.AddDays(-1)),
            ("starts tomorrow", d.AddDays(1), d.AddDays(20))
        })
        {
            // The first pass has customerId 0 and a nested customer, which creates "Windows Ltd".
            // Later passes reuse the returned id and send customer as null.
            var customer = customerId == 0 ? new { name = "Windows Ltd" } : null;
            var created = await client.PostJsonAsync("/api/contracts", new { customerId, customer, description = name, startDate = start, endDate = end, remainingPayment = 10 });
            customerId = created.GetProperty("customerId").GetInt32();
        }

        // Results are sorted by end date, earliest first.
        async Task<string[]> WithStatus(string status) => (await client.GetJsonAsync($"/api/contracts?customerId={customerId}&status={status}&sortField=enddate"))
            .GetProperty("items").EnumerateArray().Select(x => x.GetProperty("description").GetString()!).ToArray();
        // Active means started by today and ending today or later. So "ends today" counts, while
        // "ended" and "starts tomorrow" do not.
        Assert.Equal(new[] { "ends today", "ends in 30", "ends in 31", "long" }, await WithStatus("active"));
        // "%20Expiring%20" decodes to " Expiring ", so the status is trimmed and matched
        // regardless of case. Expiring takes ends within 30 days counting the 30th: "ends in 30"
        // is in and "ends in 31" is out.
        Assert.Equal(new[] { "ends today", "ends in 30" }, await WithStatus("%20Expiring%20"));
        Assert.Equal(new[] { "ended" }, await WithStatus("expired"));
        Assert.Equal(new[] { "starts tomorrow" }, await WithStatus("upcoming"));
        // An unknown status applies no filter and returns all six contracts.
        Assert.Equal(6, (await WithStatus("anything")).Length);

        var after = await client.GetJsonAsync("/api/contracts/summary");
        int Added(string name) => after.GetProperty(name).GetInt32() - before.GetProperty(name).GetInt32();
        Assert.Equal((4, 2, 1, 1), (Added("active"), Added("expiring"), Added("expired"), Added("upcoming")));
        // Each of the six contracts carries 10 of remaining payment, so the total rises by 60
        // whatever their status.
        Assert.Equal(60m, after.GetProperty("remainingPayment").GetDecimal() - before.GetProperty("remainingPayment").GetDecimal());
    }

    [Fact]
    public async Task PagingAndSortFallBackToNewestFirst()
    {
        var client = await _factory.ProviderAsync();
        // NewCustomerAsync leaves its own contract, which reads back with price 0, so this
        // customer ends up with three contracts: 0, 30 and 10.
        var customerId = await NewCustomerAsync(client, "Paging Ltd");
        foreach (var price in new[] { 30, 10 })
            await client.PostJsonAsync("/api/contracts", new { customerId, price, remainingPayment = price == 10 ? 5 : 0, startDate = "2026-01-01", endDate = "2026-12-31" });

        async Task<int[]> Prices(string query) => (await client.GetJsonAsync($"/api/contracts?customerId={customerId}&{query}"))
            .GetProperty("items").EnumerateArray().Select(x => (int)x.GetProperty("price").GetDecimal()).ToArray();
        // Page number 0 and an unknown sort field still give the first page, newest first: 10
        // (created last), then 30.
        var first = await client.GetJsonAsync($"/api/contracts?customerId={customerId}&pageSize=2&pageNumber=0&sortField=bogus");
        Assert.Equal(3, first.GetProperty("totalCount").GetInt32());
        Assert.Equal(new[] { 10, 30 }, first.GetProperty("items").EnumerateArray().Select(x => (int)x.GetProperty("price").GetDecimal()));
        // Page 2 at size 2 holds only the third contract, the helper's one with price 0.
        Assert.Equal(new[] { 0 }, await Prices("pageSize=2&pageNumber=2"));
        // A page size of 0 still returns all three. The sort field is matched regardless of case
        // and defaults to ascending.
        Assert.Equal(new[] { 0, 10, 30 }, await Prices("pageSize=0&sortField=Price"));
        Assert.Equal(new[] { 30, 10, 0 }, await Prices("sortField=price&isDescending=true"));
        // Only the contract priced 10 has a remaining payment. The false value applies no filter,
        // so all three contracts come back, not just the two with nothing owed.
        Assert.Equal(new[] { 10 }, await Prices("hasRemainingPayment=true"));
        Assert.Equal(3, (await Prices("hasRemainingPayment=false")).Length);
    }

    [Fact]
    public async Task ProductReportKeepsProductsWithOnlyContractsOrOnlyServices()
    {
        var client = await _factory.ProviderAsync();
        var today = BusinessTime.Today;
        var contracted = (await client.PostJsonAsync("/api/masters/product-service-items", new { name = "Contracted only", isActive = true })).GetProperty("id").GetInt32();
        var serviced = (await client.PostJsonAsync("/api/masters/product-service-items", new { name = "Serviced only", isActive = true })).GetProperty("id").GetInt32();
        var customerId = await NewCustomerAsync(client, "Report Ltd");
        // Starts today, inside the report's window of five days ago to today.
        await client.PostJsonAsync("/api/contracts", new { customerId, productServiceItemId = contracted, startDate = today, endDate = today.AddDays(9), price = 100, quantity = 3 });
        // Starts before the report's window, so it is left out.
        await client.PostJsonAsync("/api/contracts", new { customerId, productServiceItemId = contracted, startDate = today.AddDays(-30), endDate = today, price = 7 });
        await client.PostJsonAsync("/api/services", new { customerId, productServiceItemId = serviced, statusId = 1, serviceCharge = 10 });
        // Status 1 is Open and status 4 is Closed, as the other tests show, so this product has
        // one open and one closed service, with charges of 10 + 15 = 25.
        await client.PostJsonAsync("/api/services", new { customerId, productServiceItemId = serviced, statusId = 4, serviceCharge = 15 });

        var rows = (await client.GetJsonAsync($"/api/reports/products?from={today.AddDays(-5):yyyy-MM-dd}&to={today:yyyy-MM-dd}")).EnumerateArray().ToList();
        var contractRow = rows.Single(x => x.GetProperty("productName").GetString() == "Contracted only");
        // The contract value is 100, the price, not the price times the quantity of 3. The
        // contract that began 30 days ago is not counted.
        Assert.Equal((1, 1, 3, 100m, 0), (contractRow.GetProperty("totalContracts").GetInt32(), contractRow.GetProperty("activeContracts").GetInt32(),
            contractRow.GetProperty("totalQuantity").GetInt32(), contractRow.GetProperty("contractValue").GetDecimal(), contractRow.GetProperty("totalServices").GetInt32()));
        var serviceRow = rows.Single(x => x.GetProperty("productName").GetString() == "Serviced only");
        Assert.Equal((0, 2, 1, 1, 25m), (serviceRow.GetProperty("totalContracts").GetInt32(), serviceRow.GetProperty("totalServices").GetInt32(),
            serviceRow.GetProperty("openServices").GetInt32(), serviceRow.GetProperty("closedServices").GetInt32(), serviceRow.GetProperty("serviceCharges").GetDecimal()));
        // Rows without a product come last.
        Assert.Equal(JsonValueKind.Null, rows[^1].GetProperty("productServiceItemId").ValueKind);
    }

    /// <summary>
    /// Makes a customer by posting a placeholder contract with a nested customer. That contract
    /// stays, so any count for the customer includes it.
    /// </summary>
    private static async Task<int> NewCustomerAsync(HttpClient client, string name)
        => (await client.PostJsonAsync("/api/contracts", new { customer = new { name }, startDate = "2026-01-01", endDate = "2026-01-02" })).GetProperty("customerId").GetInt32();
}
