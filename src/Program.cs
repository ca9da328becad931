/*
 * Builds and runs the whole web API. It reads configuration and registers the database, Identity,
 * JWT bearer sign-in and the per-request repositories and services. At start it applies migrations
 * and seeds the provider's account before serving. Every route sits under the /api group, which
 * demands a signed-in caller unless a route opts out. Handlers throw ValidationException or
 * NotFoundException, and one middleware turns those into 400 or 404 answers. Contracts and jobs
 * are inserted first and then numbered from their new id in a second save.
 */
using System.Security.Claims;
using System.Text;
using Application.DTOs;
using Application.Exceptions;
using Application.Mapping;
using Application.Services;
using Core.Entities;
using Core.Interfaces;
using Core.Models;
using Core.ValueObjects;
using Infrastructure.Authentication;
using Infrastructure.Identity;
using Infrastructure.Persistence;
using Infrastructure.Repositories;
using Infrastructure.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var services = builder.Services;
// Never committed: the README passes it as Jwt__Key.
var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:Key"] ?? throw new InvalidOperationException("Jwt:Key is not set.")));

// The connection string is named Default, and the server version is given as MariaDB 10.11 rather
// than detected.
services.AddDbContext<AppDbContext>(options => options.UseMySql(config.GetConnectionString("Default"), new MariaDbServerVersion(new Version(10, 11))));
// Identity core adds only the user and role managers and the EF stores, with no cookie sign-in;
// callers prove who they are with the bearer tokens issued by the login route.
services.AddIdentityCore<AppUser>().AddRoles<IdentityRole>().AddEntityFrameworkStores<AppDbContext>().AddDefaultTokenProviders();
// JWT bearer is the default scheme. Tokens must carry a valid signature from the same key that
// login signs with. Issuer and audience are not checked, so login sets neither, and the handler's
// default lifetime check rejects tokens past their expiry.
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options => options.TokenValidationParameters = new()
{
    IssuerSigningKey = signingKey,
    ValidateIssuer = false,
    ValidateAudience = false
});
services.AddAuthorization();
services.AddMemoryCache();
services.AddHttpContextAccessor();
services.AddAutoMapper(typeof(MappingProfile));
// Binds the Regional section to RegionalOptions; the time zone from it is copied into BusinessTime
// after the build.
services.Configure<RegionalOptions>(config.GetSection("Regional"));
services.AddScoped<IContractRepository, ContractRepository>();
services.AddScoped<IServiceRepository, ServiceRepository>();
services.AddScoped<IServiceTimelineRepository, ServiceTimelineRepository>();
services.AddScoped<IMasterRepository<M_Area>, M_AreaRepository>();
services.AddScoped<IMasterRepository<M_ContractType>, M_ContractTypeRepository>();
services.AddScoped<IMasterRepository<M_PeriodSpan>, M_PeriodSpanRepository>();
services.AddScoped<IMasterRepository<M_IssueType>, M_IssueTypeRepository>();
services.AddScoped<IMasterRepository<M_ProductServiceItem>, M_ProductServiceItemRepository>();
services.AddScoped<IMasterRepository<M_ServiceType>, M_ServiceTypeRepository>();
services.AddScoped<IAppSettingsCache, AppSettingsCache>();
services.AddScoped<IAppSettingService, AppSettingService>();
services.AddScoped<ISystemAnnouncementService, SystemAnnouncementService>();
services.AddScoped<ISystemUserService, SystemUserService>();
services.AddScoped<IUserDirectory, UserDirectory>();
services.AddScoped<ICurrentUserService, CurrentUserService>();

var app = builder.Build();
// Must run before the first request, since handlers read BusinessTime.Today. An id the system does
// not know makes FindSystemTimeZoneById throw, which stops the start. Without a Regional section,
// the option's default of UTC applies.
BusinessTime.TimeZoneId = app.Services.GetRequiredService<IOptions<RegionalOptions>>().Value.TimeZoneId;

using (var scope = app.Services.CreateScope())
{
    // Applies outstanding migrations before the seed below, which needs the Identity tables to
    // exist.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.Migrate();

    // The software provider's account, made once from configuration; nothing is committed for it.
    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
    // Seeds only when both settings are non-empty and no user has that email yet, so later starts
    // skip it.
    if (config["SuperAdmin:Email"] is { Length: > 0 } email && config["SuperAdmin:Password"] is { Length: > 0 } password &&
        await userManager.FindByEmailAsync(email) is null)
    {
        var user = new AppUser { Email = email, UserName = email, EmailConfirmed = true, FirstName = ApplicationRoles.SuperAdmin, IsActive = true, CreatedOnUtc = DateTime.UtcNow };
        var result = await userManager.CreateAsync(user, password);
        // The role is added only after the user was created. Any failed result stops the start,
        // with Identity's error descriptions joined by spaces. A user made here stays even when
        // the role step fails, and because the email lookup then finds it, this block does not run
        // for that user again.
        if (result.Succeeded) result = await userManager.AddToRoleAsync(user, ApplicationRoles.SuperAdmin);
        if (!result.Succeeded) throw new InvalidOperationException(string.Join(" ", result.Errors.Select(error => error.Description)));
    }
}

// Registered ahead of the endpoints, so it wraps every handler. Only the two application
// exceptions become a JSON body with an error member: 404 for NotFoundException and 400 for
// ValidationException. Any other exception passes on unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception ex) when (ex is ValidationException or NotFoundException)
    {
        context.Response.StatusCode = ex is NotFoundException ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { error = ex.Message });
    }
});

// Every route added to this group requires an authenticated caller; AllowAnonymous on a route
// lifts that, and RequireAuthorization with a role narrows it.
var api = app.MapGroup("/api").RequireAuthorization();

// A missing user, an inactive one and a wrong password all get the same 401, and the password is
// checked only for an active user.
api.MapPost("/auth/login", async (LoginRequest login, UserManager<AppUser> userManager) =>
{
    var user = await userManager.FindByEmailAsync(login.Email);
    if (user is null || !user.IsActive || !await userManager.CheckPasswordAsync(user, login.Password))
        return Results.Unauthorized();

    // The last-login time is saved before the token is built, so it records each successful
    // sign-in.
    user.LastLoginAt = DateTime.UtcNow;
    await userManager.UpdateAsync(user);
    // The user id goes into NameIdentifier, and the email, or the id when there is none, goes into
    // Name. Each Identity role becomes one Role claim, which RequireRole checks on later requests.
    var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id), new(ClaimTypes.Name, user.Email ?? user.Id) };
    claims.AddRange((await userManager.GetRolesAsync(user)).Select(role => new Claim(ClaimTypes.Role, role)));
    // Signed with HMAC-SHA256 using the configured key; the token expires 12 hours after issue and
    // is returned as JSON with a token member.
    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity(claims),
        Expires = DateTime.UtcNow.AddHours(12),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)
    });
    return Results.Ok(new { token });
}).AllowAnonymous();

// Any signed-in caller may read the full settings.
api.MapGet("/settings", (IAppSettingService settings) => settings.GetAsync());
// Carries the seat limit and the subscription, so only the provider may change it.
api.MapPut("/settings", (AppSettingDto dto, IAppSettingService settings) => settings.UpdateAsync(dto))
    .RequireAuthorization(policy => policy.RequireRole(ApplicationRoles.SuperAdmin));
// Open without sign-in, so screens can show the name, logo flag, expiry and regional values before
// login.
api.MapGet("/settings/effective", (IAppSettingService settings) => settings.GetEffectiveAsync()).AllowAnonymous();
// Answers the stored bytes with their stored content type, or 404 when GetLogoAsync returns null.
api.MapGet("/settings/logo", async (IAppSettingService settings) =>
    await settings.GetLogoAsync() is { } logo ? Results.File(logo.Content, logo.ContentType) : Results.NotFound()).AllowAnonymous();
// The raw request body is the image and is read whole into memory; a request without a
// Content-Type header passes an empty string as the type.
api.MapPut("/settings/logo", async (HttpRequest request, IAppSettingService settings) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    await settings.UpdateLogoAsync(body.ToArray(), request.ContentType ?? string.Empty);
});
api.MapDelete("/settings/logo", (IAppSettingService settings) => settings.RemoveLogoAsync());

api.MapGet("/users", (ISystemUserService users) => users.GetAllAsync());
// Routing ranks the literal segment above the {id} pattern, so /users/technicians reaches the
// directory and not a user lookup by that id.
api.MapGet("/users/technicians", (IUserDirectory directory) => directory.GetActiveTechniciansAsync());
api.MapGet("/users/{id}", (string id, ISystemUserService users) => users.GetByIdAsync(id));
api.MapPost("/users", (SaveSystemUserDto dto, ISystemUserService users) => users.CreateAsync(dto));
api.MapPut("/users/{id}", (string id, SaveSystemUserDto dto, ISystemUserService users) => users.UpdateAsync(id, dto));
api.MapDelete("/users/{id}", (string id, ISystemUserService users) => users.DeleteAsync(id));

api.MapGet("/announcements", (ISystemAnnouncementService announcements) => announcements.GetAllAsync());
api.MapGet("/announcements/active", (ISystemAnnouncementService announcements) => announcements.GetActiveAsync());
api.MapPost("/announcements", (SystemAnnouncementDto dto, ISystemAnnouncementService announcements) => announcements.CreateAsync(dto));
// The :int constraint means a non-numeric id matches no route and answers 404 before any handler
// runs.
api.MapPut("/announcements/{id:int}", (int id, SystemAnnouncementDto dto, ISystemAnnouncementService announcements) => announcements.UpdateAsync(id, dto));
api.MapDelete("/announcements/{id:int}", (int id, ISystemAnnouncementService announcements) => announcements.DeleteAsync(id));

// Six lookup lists get the same set of routes, and each type relies on its IMasterRepository
// registration above.
MapMaster<M_Area>("areas");
MapMaster<M_ContractType>("contract-types");
MapMaster<M_PeriodSpan>("period-spans");
MapMaster<M_IssueType>("issue-types");
MapMaster<M_ProductServiceItem>("product-service-items");
MapMaster<M_ServiceType>("service-types");

api.MapGet("/contracts", async (HttpRequest request, IContractRepository contracts) =>
{
    // FromQuery binds the query string, and today's date in the business time zone is passed along
    // for the repository's date-based filtering.
    var page = await contracts.GetPagedAsync(FromQuery<ContractQuery>(request), BusinessTime.Today);
    // Service counts are looked up only for the contracts on this page, as a dictionary keyed by
    // contract id.
    return new { page.Items, page.TotalCount, ServiceCounts = await contracts.GetServiceCountsAsync(page.Items.Select(x => x.Id)) };
});
api.MapGet("/contracts/summary", async (IContractRepository contracts) =>
{
    var summary = await contracts.GetSummaryAsync(BusinessTime.Today);
    return new { summary.Active, summary.Expiring, summary.Expired, summary.Upcoming, summary.RemainingPayment };
});
// Found turns a missing row into a 404 with the message "Contract not found.".
api.MapGet("/contracts/{id:int}", async (int id, IContractRepository contracts) => Found(await contracts.GetByIdAsync(id), "Contract"));
api.MapGet("/customers/{id:int}/contracts", (int id, IContractRepository contracts) => contracts.GetByCustomerAsync(id));
// The number is built from the id, which exists only after the insert, so the contract is saved
// twice. For example, prefix CT and id 42 give CT00042, and a null prefix gives 00042. A serial
// already used by another contract is refused with 400 before anything is saved.
api.MapPost("/contracts", async (Contract contract, IContractRepository contracts, IAppSettingsCache settings) =>
{
    await EnsureSerialFreeAsync(contracts, contract.SerialNo, null);
    await contracts.AddAsync(contract);
    contract.ContractNo = Number((await settings.GetAsync()).ContractPrefix, contract.Id);
    await contracts.UpdateAsync(contract);
    return contract;
});
// The stored row is loaded with tracking so SetValues can copy the body's scalar values onto it.
// Id and ContractNo are forced from the route and the stored row first, so the body can change
// neither. The serial check leaves this contract out, so keeping its own serial passes, and a
// missing contract answers 404 before that check runs.
api.MapPut("/contracts/{id:int}", async (int id, Contract body, IContractRepository contracts, AppDbContext dbContext) =>
{
    var contract = Found(await contracts.GetByIdAsync(id, tracking: true), "Contract");
    await EnsureSerialFreeAsync(contracts, body.SerialNo, id);
    body.Id = id;
    body.ContractNo = contract.ContractNo;
    dbContext.Entry(contract).CurrentValues.SetValues(body);
    await contracts.UpdateAsync(contract);
    return contract;
});
// A missing contract gives 404 and one with jobs gives 400; only a contract with neither is
// deleted.
api.MapDelete("/contracts/{id:int}", async (int id, IContractRepository contracts) =>
{
    var contract = Found(await contracts.GetByIdAsync(id), "Contract");
    if (await contracts.HasServicesAsync(id))
        throw new ValidationException("This contract has services and cannot be deleted.");
    await contracts.DeleteAsync(contract);
});
// from and to come from the query string and may be absent; today's business date is passed
// alongside them.
api.MapGet("/reports/products", (DateTime? from, DateTime? to, IContractRepository contracts) =>
    contracts.GetProductReportAsync(from, to, BusinessTime.Today));

api.MapGet("/services", async (HttpRequest request, IServiceRepository jobs, IUserDirectory directory) =>
{
    var page = await jobs.GetPagedAsync(FromQuery<ServiceQuery>(request));
    // Only assigned jobs on this page contribute ids, so names are looked up just for the
    // technicians shown.
    var technicianIds = page.Items.Where(x => x.TechnicianId != null).Select(x => x.TechnicianId!);
    return new { page.Items, page.TotalCount, TechnicianNames = await directory.GetNamesAsync(technicianIds) };
});
api.MapGet("/services/stats", async (string? technicianId, DateTime? from, DateTime? to, IServiceRepository jobs) =>
{
    // Closed jobs are counted over whole business days, from the start of "from" up to the
    // start of the day after "to".
    var fromUtc = BusinessTime.StartOfDayUtc(from ?? BusinessTime.Today);
    // With a zone of UTC+2 and both from and to set to the same day, fromUtc is 22:00 UTC on the
    // evening before and toUtc is 22:00 UTC on that day, which is one whole business day. When
    // both are absent, the range is today in the business zone.
    var toUtc = BusinessTime.StartOfDayUtc((to ?? BusinessTime.Today).AddDays(1));
    // TechnicianTotal is null unless a non-blank technician id is given, while the status counts
    // and the closed count take the id exactly as passed.
    return new
    {
        Statuses = await jobs.GetStatusCountsAsync(technicianId),
        Closed = await jobs.CountClosedBetweenAsync(fromUtc, toUtc, technicianId),
        TechnicianTotal = string.IsNullOrWhiteSpace(technicianId) ? (int?)null : await jobs.CountForTechnicianAsync(technicianId)
    };
});
api.MapGet("/services/{id:int}", async (int id, IServiceRepository jobs) => Found(await jobs.GetByIdAsync(id), "Service"));
// The technician is checked before anything is saved, and a null id leaves the job unassigned. The
// creation time is always set to UTC now here, overriding the body. The job number follows the
// same insert-then-number steps as contracts, using ServicePrefix.
api.MapPost("/services", async (Service service, IServiceRepository jobs, IUserDirectory directory, IAppSettingsCache settings) =>
{
    await EnsureTechnicianAsync(directory, service.TechnicianId);
    service.CreatedDate = DateTime.UtcNow;
    await jobs.AddAsync(service);
    service.ServiceNo = Number((await settings.GetAsync()).ServicePrefix, service.Id);
    await jobs.UpdateAsync(service);
    return service;
});
// As with contracts, the tracked row takes the body's values, but ServiceNo and CreatedDate are
// kept from the stored job, so an edit cannot change either. A missing job answers 404 before the
// technician check.
api.MapPut("/services/{id:int}", async (int id, Service body, IServiceRepository jobs, IUserDirectory directory, AppDbContext dbContext) =>
{
    var service = Found(await jobs.GetByIdAsync(id, tracking: true), "Service");
    await EnsureTechnicianAsync(directory, body.TechnicianId);
    body.Id = id;
    body.ServiceNo = service.ServiceNo;
    body.CreatedDate = service.CreatedDate;
    dbContext.Entry(service).CurrentValues.SetValues(body);
    await jobs.UpdateAsync(service);
    return service;
});
// The database removes the job's timeline rows through the cascade on their foreign key.
api.MapDelete("/services/{id:int}", async (int id, IServiceRepository jobs) =>
    await jobs.DeleteAsync(Found(await jobs.GetByIdAsync(id), "Service")));
api.MapGet("/services/{id:int}/timeline", (int id, IServiceTimelineRepository timeline) => timeline.GetByServiceAsync(id));
api.MapPost("/services/{id:int}/timeline", async (int id, ServiceTimeline entry, IServiceRepository jobs, IServiceTimelineRepository timeline) =>
{
    // Loading the job first gives a 404 for an unknown id before any entry is staged; the route id
    // and UTC now then overwrite whatever the body carries.
    var service = Found(await jobs.GetByIdAsync(id, tracking: true), "Service");
    entry.ServiceId = id;
    entry.CreatedDate = DateTime.UtcNow;
    // The timeline repository only stages the entry; the job's save writes it.
    timeline.Add(entry);
    await jobs.UpdateAsync(service);
    return entry;
});

// Starts serving. The local functions below belong to the top-level program, so the calls above
// them can use them.
app.Run();

// Adds list, single, by-name, create, update and delete routes under /api/masters/{kind}; because
// the routes hang off the api group, they inherit its sign-in rule.
void MapMaster<T>(string kind) where T : MasterEntity
{
    var masters = api.MapGroup("/masters/" + kind);
    masters.MapGet("/", (HttpRequest request, bool? activeOnly, IMasterRepository<T> repository) =>
        repository.GetAllAsync(FromQuery<PagedQuery>(request), activeOnly == true));
    masters.MapGet("/{id:int}", async (int id, IMasterRepository<T> repository) => Found(await repository.GetByIdAsync(id), "Entry"));
    // The name comes from the query string, and no match answers 404.
    masters.MapGet("/by-name", async (string name, IMasterRepository<T> repository) => Found(await repository.GetByNameAsync(name), "Entry"));
    masters.MapPost("/", async (T entity, IMasterRepository<T> repository) =>
    {
        await EnsureNameFreeAsync(repository, entity.Name, null);
        await repository.AddAsync(entity);
        return entity;
    });
    // Only Name, IsActive and SortOrder are copied from the body, so the entry's id and any other
    // member keep their stored values. The name check leaves this entry out, so saving it under
    // its own name passes.
    masters.MapPut("/{id:int}", async (int id, T body, IMasterRepository<T> repository) =>
    {
        var entity = Found(await repository.GetByIdAsync(id), "Entry");
        await EnsureNameFreeAsync(repository, body.Name, id);
        entity.Name = body.Name;
        entity.IsActive = body.IsActive;
        entity.SortOrder = body.SortOrder;
        await repository.UpdateAsync(entity);
        return entity;
    });
    masters.MapDelete("/{id:int}", async (int id, IMasterRepository<T> repository) =>
    {
        var entity = Found(await repository.GetByIdAsync(id), "Entry");
        // An entry still in use is refused with 400 instead of being deleted.
        if (await repository.IsInUseAsync(id))
            throw new ValidationException("This entry is in use and cannot be deleted.");
        await repository.DeleteAsync(entity);
    });
}

// excludeId is null for a new entry and the entry's own id for an edit, so an entry never clashes
// with itself.
static async Task EnsureNameFreeAsync<T>(IMasterRepository<T> repository, string name, int? excludeId) where T : MasterEntity
{
    if (await repository.ExistsByNameAsync(name, excludeId))
        throw new ValidationException("An entry with this name already exists.");
}

// A null or blank serial skips the lookup, so any number of contracts may have no serial.
static async Task EnsureSerialFreeAsync(IContractRepository contracts, string? serialNo, int? excludeId)
{
    if (!string.IsNullOrWhiteSpace(serialNo) && await contracts.SerialNoExistsAsync(serialNo, excludeId))
        throw new ValidationException("A contract with this serial number already exists.");
}

// Only null means unassigned; an empty string is not null, so it goes to IsActiveTechnicianAsync
// like any other id.
static async Task EnsureTechnicianAsync(IUserDirectory directory, string? technicianId)
{
    if (technicianId is not null && !await directory.IsActiveTechnicianAsync(technicianId))
        throw new ValidationException("The technician must be an active user in the Technician role.");
}

// The query models' paging members are plain ints and bools, which minimal APIs would demand on
// every call; the configuration binder leaves out what is not given and ignores case.
static T FromQuery<T>(HttpRequest request) where T : new()
    => new ConfigurationBuilder().AddInMemoryCollection(request.Query.Select(x => KeyValuePair.Create(x.Key, (string?)x.Value.ToString())))
        .Build().Get<T>() ?? new T();

// Used for single-row reads and edits. For example, a null value with what set to "Service" throws
// NotFoundException("Service not found."), which the middleware answers as 404.
static T Found<T>(T? value, string what) where T : class => value ?? throw new NotFoundException($"{what} not found.");

// Contract and job numbers follow the row's id, so they sort in the order the rows were made.
static string Number(string? prefix, int id) => $"{prefix}{id:D5}";

/// <summary>
/// Bound from the JSON body of the login request.
/// </summary>
record LoginRequest(string Email, string Password);
