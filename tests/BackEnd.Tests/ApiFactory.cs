/*
 * Hosts the real program in memory, pointed at a database with a random name, and hands out
 * HttpClients signed in with a bearer token. A test class that takes it as a class fixture gets
 * one factory, so all of that class's tests share one database, and DisposeAsync drops it.
 * HttpJson adds send helpers that assert the status and return the parsed JSON, so tests can chain
 * calls without checking each response.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Infrastructure.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

/// <summary>
/// The real program on a MariaDB database of its own, dropped when the test class ends.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string ProviderEmail = "provider@example.com";
    public const string Password = "Passw0rd!";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. The first 12 keep each factory's
    /// database name apart from the others.
    /// </summary>
    private readonly string _database = "backend_test_" + Guid.NewGuid().ToString("N")[..12];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Server=localhost;Database={_database};User=backend;Password=backend");
        builder.UseSetting("Jwt:Key", "a test signing key of at least thirty-two bytes");
        // LoginAsync signs in with these same values, so the program must set up the provider
        // account from them.
        builder.UseSetting("SuperAdmin:Email", ProviderEmail);
        builder.UseSetting("SuperAdmin:Password", Password);
        // A zone away from UTC, so business days and UTC days differ.
        builder.UseSetting("Regional:TimeZoneId", "Asia/Kolkata");
    }

    public async Task<HttpClient> LoginAsync(string email, string password = Password)
    {
        // A new client on each call keeps tokens from different users from mixing on one client.
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { email, password });
        response.EnsureSuccessStatusCode();
        // The JWT comes back in the "token" property. Set as the default Authorization header, it
        // goes with every later request on this client.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The provider's account, after it has given the company seats and number prefixes.
    /// </summary>
    public async Task<HttpClient> ProviderAsync()
    {
        var client = await LoginAsync(ProviderEmail);
        // Gives 100 seats for creating users and the prefixes that contract and service numbers
        // begin with. It runs on every call, so repeated calls put the same values again.
        await client.PutJsonAsync("/api/settings", new { maxUsersAllowed = 100, contractPrefix = "CT-", servicePrefix = "SV-" });
        return client;
    }

    /// <summary>A new active user in the given role, made by the provider.</summary>
    public async Task<JsonElement> CreateUserAsync(string role, bool isActive = true)
    {
        var provider = await ProviderAsync();
        // The Guid makes each email unique, so repeated calls against one database never collide.
        var email = $"{role}.{Guid.NewGuid():N}@example.com".ToLowerInvariant();
        // The first name is the role and the last name is "User", which is why ServiceTests
        // expects a technician to be listed as "Technician User".
        return await provider.PostJsonAsync("/api/users", new { email, firstName = role, lastName = "User", role, isActive, password = Password });
    }

    public override async ValueTask DisposeAsync()
    {
        // The context comes from a fresh scope of the app's container, and the database is dropped
        // before base.DisposeAsync tears that container down.
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureDeletedAsync();
        await base.DisposeAsync();
    }
}

public static class HttpJson
{
    /// <summary>Sends and expects success; the answer's JSON, if any.</summary>
    public static async Task<JsonElement> SendJsonAsync(this HttpClient client, HttpMethod method, string url, object? body = null)
    {
        // Content is attached only when a body is given, so GET and DELETE go without one.
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty reply gives a default JsonElement instead of failing to parse.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    public static Task<JsonElement> GetJsonAsync(this HttpClient client, string url) => client.SendJsonAsync(HttpMethod.Get, url);
    public static Task<JsonElement> PostJsonAsync(this HttpClient client, string url, object body) => client.SendJsonAsync(HttpMethod.Post, url, body);
    public static Task<JsonElement> PutJsonAsync(this HttpClient client, string url, object body) => client.SendJsonAsync(HttpMethod.Put, url, body);

    /// <summary>Sends and expects the given refusal; its message.</summary>
    public static async Task<string> RefusedAsync(this HttpClient client, HttpMethod method, string url, object? body = null, int status = 400)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // Only the exact status passes, so a success fails here too. The raw text is returned so
        // tests can look for words in the refusal message.
        Assert.True(status == (int)response.StatusCode, $"{method} {url}: expected {status}, got {(int)response.StatusCode} {text}");
        return text;
    }
}
