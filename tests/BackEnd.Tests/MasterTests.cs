/*
 * Runs the same create, search, sort, lookup, rename and delete checks against each master list
 * through one URL pattern. It then checks that duplicate names are refused and that entries still
 * referenced cannot be deleted. The loop depends on every kind taking the same body and answering
 * the same routes.
 */
namespace BackEnd.Tests;

public class MasterTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Each entry is the path segment after /api/masters/.
    /// </summary>
    private static readonly string[] Kinds = { "areas", "contract-types", "period-spans", "issue-types", "product-service-items", "service-types" };

    private readonly ApiFactory _factory;

    public MasterTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task EachMasterListIsKeptThroughOneMapping()
    {
        var client = await _factory.ProviderAsync();
        foreach (var kind in Kinds)
        {
            var url = $"/api/masters/{kind}";
            var id = (await client.PostJsonAsync(url, new { name = "First " + kind, isActive = true, sortOrder = 2 })).GetProperty("id").GetInt32();
            await client.PostJsonAsync(url, new { name = "Retired " + kind, isActive = false, sortOrder = 1 });

            // "first" finds "First areas", so the search ignores case, and activeOnly leaves out
            // the inactive entry.
            var active = await client.GetJsonAsync($"{url}?activeOnly=true&search=first");
            Assert.Equal(1, active.GetProperty("totalCount").GetInt32());
            // Without a sort field the list follows SortOrder.
            var all = await client.GetJsonAsync($"{url}?search={kind}");
            Assert.Equal(2, all.GetProperty("totalCount").GetInt32());
            // "Retired" has sortOrder 1 and "First" has 2, so "Retired" leads even though it was
            // created second.
            Assert.Equal("Retired " + kind, all.GetProperty("items")[0].GetProperty("name").GetString());
            // The lookup is by the whole name, which is sent with its space.
            Assert.Equal(id, (await client.GetJsonAsync($"{url}/by-name?name=First {kind}")).GetProperty("id").GetInt32());

            await client.PutJsonAsync($"{url}/{id}", new { name = "Renamed " + kind, isActive = true });
            Assert.Equal("Renamed " + kind, (await client.GetJsonAsync($"{url}/{id}")).GetProperty("name").GetString());
            await client.SendJsonAsync(HttpMethod.Delete, $"{url}/{id}");
            await client.RefusedAsync(HttpMethod.Get, $"{url}/{id}", status: 404);
        }
    }

    [Fact]
    public async Task DuplicateNamesAndEntriesInUseAreRefused()
    {
        var client = await _factory.ProviderAsync();
        var north = (await client.PostJsonAsync("/api/masters/areas", new { name = "North", isActive = true })).GetProperty("id").GetInt32();
        var south = (await client.PostJsonAsync("/api/masters/areas", new { name = "South", isActive = true })).GetProperty("id").GetInt32();

        await client.RefusedAsync(HttpMethod.Post, "/api/masters/areas", new { name = "North", isActive = true });
        // Renaming South to North clashes with the existing North and is refused.
        await client.RefusedAsync(HttpMethod.Put, $"/api/masters/areas/{south}", new { name = "North", isActive = true });
        // Keeping its own name is no duplicate.
        await client.PutJsonAsync($"/api/masters/areas/{north}", new { name = "North", isActive = false });

        // Only a customer uses South: the first of the area's checks already decides.
        await client.PostJsonAsync("/api/contracts", new { customer = new { name = "Southern Ltd", areaId = south }, startDate = "2026-01-01", endDate = "2026-12-31" });
        // The refusal message contains "in use".
        Assert.Contains("in use", await client.RefusedAsync(HttpMethod.Delete, $"/api/masters/areas/{south}"));

        var item = (await client.PostJsonAsync("/api/masters/product-service-items", new { name = "Pump", isActive = true })).GetProperty("id").GetInt32();
        await client.PostJsonAsync("/api/services", new { customer = new { name = "Pump user" }, statusId = 1, productServiceItemId = item });
        // A product used only by a service is refused too, so that reference is also checked.
        await client.RefusedAsync(HttpMethod.Delete, $"/api/masters/product-service-items/{item}");
    }
}
