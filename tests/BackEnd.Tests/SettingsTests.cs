/*
 * Integration tests for the settings HTTP API, run through clients from an ApiFactory that xUnit
 * shares across every test in this class, so settings saved by one test stay visible to the next.
 * The provider client writes settings and the logo, an Admin client shows what other roles may do,
 * and an unauthenticated client reads the public endpoints. They check how input is normalised,
 * which saves are refused, how the effective expiry date is derived, and that a logo can be
 * uploaded, served and deleted.
 */
using System.Net;
using System.Net.Http.Headers;
using Core.ValueObjects;

namespace BackEnd.Tests;

public class SettingsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public SettingsTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task SavedSettingsGiveTheEffectiveExpiryOfDemoOrSubscription()
    {
        // The provider is the account that may write settings; its saves are recorded under the
        // name SuperAdmin.
        var provider = await _factory.ProviderAsync();
        var today = BusinessTime.Today;
        // The padded company name is sent on purpose: the response must hold it trimmed to "Acme".
        var saved = await provider.PutJsonAsync("/api/settings", new
        {
            companyName = " Acme ", maxUsersAllowed = 5, contractPrefix = "CT-", servicePrefix = "SV-",
            subscriptionEndDate = today.AddDays(5), isDemoMode = true, demoStartDate = today.AddDays(-10), demoDurationDays = 30
        });
        Assert.Equal("Acme", saved.GetProperty("companyName").GetString());
        Assert.Equal("SuperAdmin", (await provider.GetJsonAsync("/api/settings")).GetProperty("modifiedBy").GetString());

        // Demo mode wins over the subscription; nobody needs to be signed in to read it.
        var anonymous = _factory.CreateClient();
        var effective = await anonymous.GetJsonAsync("/api/settings/effective");
        // With demo mode on, expiry is the demo start date plus the demo length: today - 10 + 30 =
        // today + 20. The subscription end date (today + 5) is ignored while demo mode is on.
        Assert.Equal(today.AddDays(20), effective.GetProperty("expiryDate").GetDateTime());
        Assert.Equal(20, effective.GetProperty("daysLeft").GetInt32());
        Assert.Equal("Asia/Kolkata", effective.GetProperty("timeZoneId").GetString());
        Assert.Equal("05:30:00", effective.GetProperty("utcOffset").GetString());

        // The same subscription end date is saved with demo mode off, so the effective expiry
        // falls back to it: today + 5, five days left.
        await provider.PutJsonAsync("/api/settings", new
        {
            maxUsersAllowed = 5, contractPrefix = "CT-", servicePrefix = "SV-", subscriptionEndDate = today.AddDays(5), isDemoMode = false
        });
        effective = await anonymous.GetJsonAsync("/api/settings/effective");
        Assert.Equal(today.AddDays(5), effective.GetProperty("expiryDate").GetDateTime());
        Assert.Equal(5, effective.GetProperty("daysLeft").GetInt32());
    }

    [Fact]
    public async Task SettingsRefuseBadInputAndAnyoneButTheProvider()
    {
        var provider = await _factory.ProviderAsync();
        // Refused because demo mode is on but no demo start date is given.
        await provider.RefusedAsync(HttpMethod.Put, "/api/settings", new { contractPrefix = "CT-", servicePrefix = "SV-", isDemoMode = true, demoDurationDays = 30 });
        // Refused because the subscription starts after it ends.
        await provider.RefusedAsync(HttpMethod.Put, "/api/settings", new
        {
            contractPrefix = "CT-", servicePrefix = "SV-", subscriptionStartDate = "2027-02-01", subscriptionEndDate = "2027-01-31"
        });
        // A prefix of only whitespace counts as missing.
        await provider.RefusedAsync(HttpMethod.Put, "/api/settings", new { contractPrefix = "  ", servicePrefix = "SV-" });

        // A seat limit of zero is saved as 1, not refused.
        var saved = await provider.PutJsonAsync("/api/settings", new { maxUsersAllowed = 0, contractPrefix = "CT-", servicePrefix = "SV-" });
        Assert.Equal(1, saved.GetProperty("maxUsersAllowed").GetInt32());

        // An Admin may read settings but gets 403 when saving them.
        var admin = await _factory.CreateUserAsync("Admin");
        var adminClient = await _factory.LoginAsync(admin.GetProperty("email").GetString()!);
        await adminClient.GetJsonAsync("/api/settings");
        await adminClient.RefusedAsync(HttpMethod.Put, "/api/settings", new { maxUsersAllowed = 99, contractPrefix = "CT-", servicePrefix = "SV-" }, status: 403);
    }

    [Fact]
    public async Task LogoIsCheckedStoredServedAndRemoved()
    {
        var provider = await _factory.ProviderAsync();
        // An empty body, a body one byte over 512 KiB, and a non-image type are each answered with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PutLogoAsync(provider, [], "image/png")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PutLogoAsync(provider, new byte[512 * 1024 + 1], "image/png")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PutLogoAsync(provider, [1, 2, 3], "text/plain")).StatusCode);

        // The media type is matched without regard to case, and the logo is then served back as
        // lower-case "image/png".
        Assert.Equal(HttpStatusCode.OK, (await PutLogoAsync(provider, [1, 2, 3], "IMAGE/PNG")).StatusCode);
        var anonymous = _factory.CreateClient();
        var logo = await anonymous.GetAsync("/api/settings/logo");
        Assert.Equal("image/png", logo.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 1, 2, 3 }, await logo.Content.ReadAsByteArrayAsync());
        Assert.True((await anonymous.GetJsonAsync("/api/settings/effective")).GetProperty("hasLogo").GetBoolean());

        // After the logo is deleted, reading it gives 404.
        await provider.SendJsonAsync(HttpMethod.Delete, "/api/settings/logo");
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/api/settings/logo")).StatusCode);
    }

    /// <summary>
    /// Sends the bytes as the raw request body with the given Content-Type and returns the response
    /// unchecked, so each caller asserts on the status itself.
    /// </summary>
    private static Task<HttpResponseMessage> PutLogoAsync(HttpClient client, byte[] content, string contentType)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        return client.PutAsync("/api/settings/logo", body);
    }
}
