/*
 * Runs the announcements API end to end through the provider's signed-in client. One test creates,
 * edits and deletes an announcement. The other posts five announcements that differ in activity,
 * publish date, expiry date and type, then compares the active list with the full list. The
 * HttpJson helpers fail the test on any unexpected status, so most calls need no checks of their
 * own.
 */
using System.Text.Json;

namespace BackEnd.Tests;

public class AnnouncementTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public AnnouncementTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task AnnouncementIsCreatedEditedAndDeleted()
    {
        var client = await _factory.ProviderAsync();
        // The title is sent with spaces around it. The assertion below expects it trimmed, and it
        // expects the creator to be the SuperAdmin account that ProviderAsync signs in as.
        var created = await client.PostJsonAsync("/api/announcements", new { title = " Maintenance ", body = "Tonight", type = "Update", isActive = true });
        var url = $"/api/announcements/{created.GetProperty("id").GetInt32()}";
        Assert.Equal(("Maintenance", "SuperAdmin"), (created.GetProperty("title").GetString(), created.GetProperty("createdBy").GetString()));

        await client.PutJsonAsync(url, new { title = "Maintenance moved", body = "Tomorrow", type = "Update", isActive = true });
        Assert.Contains((await client.GetJsonAsync("/api/announcements")).EnumerateArray(), x => x.GetProperty("title").GetString() == "Maintenance moved");

        await client.SendJsonAsync(HttpMethod.Delete, url);
        // Once the announcement is deleted, an update to the same id must answer 404 rather than
        // bring it back.
        await client.RefusedAsync(HttpMethod.Put, url, new { title = "Gone", body = "Gone", isActive = true }, status: 404);
    }

    [Fact]
    public async Task OnlyActivePublishedUnexpiredAnnouncementsShowAndTypesAreSpelledAsListed()
    {
        var client = await _factory.ProviderAsync();
        var now = DateTime.UtcNow;
        await client.PostJsonAsync("/api/announcements", new { title = "open-ended", body = "b", type = "subscription", isActive = true });
        await client.PostJsonAsync("/api/announcements", new { title = "not yet", body = "b", isActive = true, publishedDate = now.AddDays(1) });
        await client.PostJsonAsync("/api/announcements", new { title = "expired", body = "b", isActive = true, publishedDate = now.AddDays(-2), expiryDate = now.AddHours(-1) });
        await client.PostJsonAsync("/api/announcements", new { title = "switched off", body = "b", isActive = false });
        await client.PostJsonAsync("/api/announcements", new { title = "until tomorrow", body = "b", type = "Unknown", isActive = true, expiryDate = now.AddDays(1) });

        // Only "open-ended" and "until tomorrow" pass the filter: "not yet" publishes tomorrow,
        // "expired" ended an hour ago and "switched off" is inactive. The expected types show that
        // "subscription" is matched regardless of case, and that the unknown type becomes
        // "General".
        var active = (await client.GetJsonAsync("/api/announcements/active")).EnumerateArray().ToDictionary(x => x.GetProperty("title").GetString()!, x => x.GetProperty("type").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["open-ended"] = "Subscription", ["until tomorrow"] = "General" }, active);
        // The unfiltered list holds all five announcements, including the inactive, future and
        // expired ones. Both tests share one database through the class fixture, so this count
        // relies on the other test deleting its announcement.
        Assert.Equal(5, (await client.GetJsonAsync("/api/announcements")).GetArrayLength());

        // A title of only whitespace is refused with RefusedAsync's default status of 400.
        await client.RefusedAsync(HttpMethod.Post, "/api/announcements", new { title = " ", body = "b", isActive = true });
    }
}
