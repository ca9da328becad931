/*
 * Integration tests for user management and sign-in over the HTTP API, all sharing one ApiFactory
 * per class, so users, settings and seat limits written by one test remain for the others. Users
 * are created through the factory or the API, and tests sign in as them to act with their role.
 * They cover listing, editing and deleting users, refused sign-ins, the limit on seats held by
 * active users, the guards against an Admin locking themselves out, the provider account being
 * hidden, and a technician with assigned services being protected from deletion.
 */
using System.Text.Json;
using Infrastructure.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class UserTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public UserTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task AdminSignsInAndManagesUsers()
    {
        var admin = await _factory.CreateUserAsync("Admin");
        var technician = await _factory.CreateUserAsync("Technician");
        // Signing in is what sets lastLoginAt, which is checked as non-null below.
        var client = await _factory.LoginAsync(admin.GetProperty("email").GetString()!);
        var adminId = admin.GetProperty("id").GetString();
        var technicianId = technician.GetProperty("id").GetString();

        Assert.NotEqual(JsonValueKind.Null, (await client.GetJsonAsync($"/api/users/{adminId}")).GetProperty("lastLoginAt").ValueKind);
        var ids = (await client.GetJsonAsync("/api/users")).EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();
        Assert.Contains(adminId, ids);
        Assert.Contains(technicianId, ids);
        var technicians = await client.GetJsonAsync("/api/users/technicians");
        Assert.Contains(technicians.EnumerateArray(), x => x.GetProperty("id").GetString() == technicianId && x.GetProperty("name").GetString() == "Technician User");

        var email = $"renamed.{Guid.NewGuid():N}@example.com";
        // The email is sent in upper case and the role in lower case with spaces; the response
        // shows the email in lower case and the role as "Admin". The password is changed too, and
        // the sign-in that follows proves the new one works.
        var updated = await client.PutJsonAsync($"/api/users/{technicianId}", new { email = email.ToUpperInvariant(), firstName = "Tess", role = " admin ", isActive = true, password = "N3w-Passw0rd!" });
        Assert.Equal(("Admin", email), (updated.GetProperty("role").GetString(), updated.GetProperty("email").GetString()));
        await _factory.LoginAsync(email, "N3w-Passw0rd!");

        await client.SendJsonAsync(HttpMethod.Delete, $"/api/users/{technicianId}");
        // Once deleted, the user can no longer be fetched and gives 404.
        await client.RefusedAsync(HttpMethod.Get, $"/api/users/{technicianId}", status: 404);
    }

    [Fact]
    public async Task LoginNeedsTheRightPasswordAndAnActiveUser()
    {
        var inactive = await _factory.CreateUserAsync("Admin", isActive: false);
        var anonymous = _factory.CreateClient();
        // A wrong password and an inactive account both give 401, and so does listing users with
        // no sign-in.
        await anonymous.RefusedAsync(HttpMethod.Post, "/api/auth/login", new { email = ApiFactory.ProviderEmail, password = "wrong" }, status: 401);
        await anonymous.RefusedAsync(HttpMethod.Post, "/api/auth/login", new { email = inactive.GetProperty("email").GetString(), password = ApiFactory.Password }, status: 401);
        await anonymous.RefusedAsync(HttpMethod.Get, "/api/users", status: 401);
    }

    [Fact]
    public async Task ActiveAdminsAndTechniciansTakeSeatsUpToTheLimit()
    {
        var provider = await _factory.ProviderAsync();
        // The limit is set to the seats already in use plus one, so exactly one seat is left free.
        var inUse = (await provider.GetJsonAsync("/api/settings")).GetProperty("usersInUse").GetInt32();
        await provider.PutJsonAsync("/api/settings", new { maxUsersAllowed = inUse + 1, contractPrefix = "CT-", servicePrefix = "SV-" });

        // The active technician takes the last free seat, so the next active Admin is refused.
        var last = await provider.PostJsonAsync("/api/users", NewUser("Technician", isActive: true));
        Assert.Contains("User limit reached", await provider.RefusedAsync(HttpMethod.Post, "/api/users", NewUser("Admin", isActive: true)));
        // Inactive users take no seat, until they are made active again.
        var waiting = await provider.PostJsonAsync("/api/users", NewUser("Admin", isActive: false));
        var waitingId = waiting.GetProperty("id").GetString();
        // Making the inactive user active would need a seat, so it is refused while none is free.
        await provider.RefusedAsync(HttpMethod.Put, $"/api/users/{waitingId}", NewUser("Admin", isActive: true));
        // Saving a user who already holds a seat needs none more.
        await provider.PutJsonAsync($"/api/users/{last.GetProperty("id").GetString()}", NewUser("Technician", isActive: false));
        await provider.PutJsonAsync($"/api/users/{waitingId}", NewUser("Admin", isActive: true));
        // The count of seats in use ends where it started plus one: the technician's seat was
        // freed and the waiting Admin took it.
        Assert.Equal(inUse + 1, (await provider.GetJsonAsync("/api/settings")).GetProperty("usersInUse").GetInt32());

        // The limit is raised again because the factory is shared, and a full limit would make
        // user creation fail in later tests of this class.
        await provider.PutJsonAsync("/api/settings", new { maxUsersAllowed = 100, contractPrefix = "CT-", servicePrefix = "SV-" });
    }

    [Fact]
    public async Task AdminCannotLockOutOrDeleteThemselves()
    {
        var admin = await _factory.CreateUserAsync("Admin");
        var email = admin.GetProperty("email").GetString()!;
        var url = $"/api/users/{admin.GetProperty("id").GetString()}";
        var client = await _factory.LoginAsync(email);

        // An Admin may not deactivate themselves, demote themselves to Technician, or delete
        // themselves; a plain rename that keeps them an active Admin is allowed.
        await client.RefusedAsync(HttpMethod.Put, url, new { email, firstName = "Admin", role = "Admin", isActive = false });
        await client.RefusedAsync(HttpMethod.Put, url, new { email, firstName = "Admin", role = "Technician", isActive = true });
        await client.RefusedAsync(HttpMethod.Delete, url);
        await client.PutJsonAsync(url, new { email, firstName = "Still", role = "Admin", isActive = true });
    }

    [Fact]
    public async Task TheProvidersAccountIsHidden()
    {
        var provider = await _factory.ProviderAsync();
        using var scope = _factory.Services.CreateScope();
        // The provider's id is read straight from the Identity store through a DI scope, because
        // the API never returns it.
        var providerId = (await scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>().FindByEmailAsync(ApiFactory.ProviderEmail))!.Id;

        // The provider is left out of the list, and fetching or deleting it gives 404 as if it did
        // not exist.
        Assert.DoesNotContain((await provider.GetJsonAsync("/api/users")).EnumerateArray(), x => x.GetProperty("id").GetString() == providerId);
        await provider.RefusedAsync(HttpMethod.Get, $"/api/users/{providerId}", status: 404);
        await provider.RefusedAsync(HttpMethod.Delete, $"/api/users/{providerId}", status: 404);
    }

    [Fact]
    public async Task TechnicianWithServicesCannotBeDeleted()
    {
        var provider = await _factory.ProviderAsync();
        var technicianId = (await _factory.CreateUserAsync("Technician")).GetProperty("id").GetString();
        // Creating a service assigned to the technician is what blocks the deletion below.
        await provider.PostJsonAsync("/api/services", new { customer = new { name = "Assigned Ltd" }, statusId = 1, technicianId });

        Assert.Contains("services assigned", await provider.RefusedAsync(HttpMethod.Delete, $"/api/users/{technicianId}"));
    }

    /// <summary>
    /// Each call makes a unique email from a new GUID in "N" format, so repeated calls never clash
    /// on email.
    /// </summary>
    private static object NewUser(string role, bool isActive)
        => new { email = $"seat.{Guid.NewGuid():N}@example.com", firstName = "Seat", role, isActive, password = ApiFactory.Password };
}
