/*
 * Drives the services API through the provider's client. It covers numbering, assignment to
 * technicians, closing, statistics, the timeline and deletion, then which users may be assigned,
 * then list filters. The last test rewrites creation times in the database, so it can check
 * creation-date filters against the business day in the factory's time zone.
 */
using Core.ValueObjects;
using Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class ServiceTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public ServiceTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task ServiceIsLoggedAssignedClosedCountedAndDeleted()
    {
        var client = await _factory.ProviderAsync();
        // Each test creates its own technician, so per-technician counts start from zero despite
        // the shared database.
        var technicianId = (await _factory.CreateUserAsync("Technician")).GetProperty("id").GetString();
        var created = await client.PostJsonAsync("/api/services", new { customer = new { name = "Service Ltd" }, statusId = 1, technicianId, reportedIssue = "Noise" });
        var id = created.GetProperty("id").GetInt32();
        var customerId = created.GetProperty("customerId").GetInt32();
        // The number is the "SV-" prefix plus the id padded to five digits.
        Assert.Equal($"SV-{id:D5}", created.GetProperty("serviceNo").GetString());

        var page = await client.GetJsonAsync($"/api/services?customerId={customerId}");
        // technicianNames is keyed by user id and joins the first and last names that
        // CreateUserAsync set.
        Assert.Equal("Technician User", page.GetProperty("technicianNames").GetProperty(technicianId!).GetString());
        Assert.Equal("Open", (await client.GetJsonAsync($"/api/services/{id}")).GetProperty("status").GetProperty("name").GetString());

        // The reply to the update is the updated service, with its number unchanged.
        var closed = await client.PutJsonAsync($"/api/services/{id}", new { customerId, statusId = 4, technicianId, closeDateTime = DateTime.UtcNow });
        Assert.Equal(($"SV-{id:D5}", 4), (closed.GetProperty("serviceNo").GetString(), closed.GetProperty("statusId").GetInt32()));
        var stats = await client.GetJsonAsync($"/api/services/stats?technicianId={technicianId}");
        Assert.Equal((1, 1), (stats.GetProperty("closed").GetInt32(), stats.GetProperty("technicianTotal").GetInt32()));
        Assert.Contains(stats.GetProperty("statuses").EnumerateArray(), x => x.GetProperty("statusName").GetString() == "Closed" && x.GetProperty("count").GetInt32() == 1);
        var yesterday = BusinessTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        // With both bounds set to yesterday, nothing is closed, since the service was created and
        // closed today.
        Assert.Equal(0, (await client.GetJsonAsync($"/api/services/stats?technicianId={technicianId}&from={yesterday}&to={yesterday}")).GetProperty("closed").GetInt32());

        await client.PostJsonAsync($"/api/services/{id}/timeline", new { note = "Part replaced" });
        Assert.Equal("Part replaced", (await client.GetJsonAsync($"/api/services/{id}/timeline"))[0].GetProperty("note").GetString());

        await client.SendJsonAsync(HttpMethod.Delete, $"/api/services/{id}");
        await client.RefusedAsync(HttpMethod.Get, $"/api/services/{id}", status: 404);
    }

    [Fact]
    public async Task OnlyAnActiveTechnicianCanBeAssigned()
    {
        var client = await _factory.ProviderAsync();
        var admin = (await _factory.CreateUserAsync("Admin")).GetProperty("id").GetString();
        // An inactive technician is created to check that assignment needs an active user, and the
        // Admin above that it needs the Technician role.
        var resting = (await _factory.CreateUserAsync("Technician", isActive: false)).GetProperty("id").GetString();
        var created = await client.PostJsonAsync("/api/services", new { customer = new { name = "Assign Ltd" }, statusId = 1 });
        var (id, customerId) = (created.GetProperty("id").GetInt32(), created.GetProperty("customerId").GetInt32());

        await client.RefusedAsync(HttpMethod.Post, "/api/services", new { customerId, statusId = 1, technicianId = admin });
        await client.RefusedAsync(HttpMethod.Put, $"/api/services/{id}", new { customerId, statusId = 1, technicianId = resting });
    }

    [Fact]
    public async Task FiltersSelectByStatusGroupAssignmentAndBusinessDayWindows()
    {
        var client = await _factory.ProviderAsync();
        var technicianId = (await _factory.CreateUserAsync("Technician")).GetProperty("id").GetString();
        var first = await client.PostJsonAsync("/api/services", new { customer = new { name = "Filter Ltd" }, statusId = 1, reportedIssue = "unassigned", plannedDate = "2026-03-10" });
        var customerId = first.GetProperty("customerId").GetInt32();
        var closed = await client.PostJsonAsync("/api/services", new { customerId, statusId = 4, technicianId, reportedIssue = "closed", plannedDate = "2026-03-12" });
        var assigned = await client.PostJsonAsync("/api/services", new { customerId, statusId = 2, technicianId, reportedIssue = "assigned" });

        // In Kolkata (UTC+5:30) the business day of 5 March runs from 18:30 UTC on the 4th.
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The creation times are written directly, which the API does not allow. The first is
            // exactly the start of 5 March in Kolkata, the closed one is a second earlier (still 4
            // March), and the assigned one is a second before 6 March begins.
            foreach (var (service, createdUtc) in new[] { (first, "2026-03-04T18:30:00"), (closed, "2026-03-04T18:29:59"), (assigned, "2026-03-05T18:29:59") })
            {
                var serviceId = service.GetProperty("id").GetInt32();
                await db.Services.Where(x => x.Id == serviceId).ExecuteUpdateAsync(x => x.SetProperty(s => s.CreatedDate, DateTime.Parse(createdUtc)));
            }
        }

        // Sorting by service number keeps creation order: unassigned, closed, assigned.
        async Task<string[]> Issues(string query) => (await client.GetJsonAsync($"/api/services?customerId={customerId}&sortField=serviceNo&{query}"))
            .GetProperty("items").EnumerateArray().Select(x => x.GetProperty("reportedIssue").GetString()!).ToArray();
        // Status 1 and status 2 both belong to the open group, and status 4 to the closed group.
        // The leading space in " Closed" is trimmed.
        Assert.Equal(new[] { "unassigned", "assigned" }, await Issues("statusGroup=open"));
        Assert.Equal(new[] { "closed" }, await Issues("statusGroup=%20Closed"));
        Assert.Equal(new[] { "unassigned" }, await Issues("unassigned=true"));
        // Asking for unassigned services and for a technician together applies both conditions, so
        // nothing matches.
        Assert.Empty(await Issues($"unassigned=true&technicianId={technicianId}"));
        Assert.Equal(new[] { "closed", "assigned" }, await Issues($"technicianId={technicianId}"));
        // The 5 March window runs from 18:30 UTC on the 4th, so it takes the first and the
        // assigned services. The closed one, a second earlier, falls on 4 March.
        Assert.Equal(new[] { "unassigned", "assigned" }, await Issues("createdFrom=2026-03-05&createdTo=2026-03-05"));
        Assert.Equal(new[] { "closed" }, await Issues("createdTo=2026-03-04"));
        // plannedTo includes 12 March. The assigned service has no planned date, so it is left
        // out.
        Assert.Equal(new[] { "unassigned", "closed" }, await Issues("plannedFrom=2026-03-10&plannedTo=2026-03-12"));
        // With only plannedFrom set there is no upper bound, and 10 March falls before 11 March.
        Assert.Equal(new[] { "closed" }, await Issues("plannedFrom=2026-03-11"));
    }
}
