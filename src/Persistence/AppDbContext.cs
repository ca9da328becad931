/*
 * Entity Framework context over the Identity tables, the business tables and the lookup lists. It
 * is registered per request in Program, where the MySQL provider is chosen. Its conventions set
 * how every decimal is stored.
 */
using Core.Entities;
using Infrastructure.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Infrastructure.Persistence;

/// <summary>
/// Deriving from IdentityDbContext with AppUser adds the user, role and claim tables that
/// UserManager works on.
/// </summary>
public class AppDbContext : IdentityDbContext<AppUser>
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Contract> Contracts => Set<Contract>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Service> Services => Set<Service>();
    public DbSet<ServiceTimeline> ServiceTimelines => Set<ServiceTimeline>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<SystemAnnouncement> SystemAnnouncements => Set<SystemAnnouncement>();
    public DbSet<M_Area> M_Areas => Set<M_Area>();
    public DbSet<M_ContractType> M_ContractTypes => Set<M_ContractType>();
    public DbSet<M_PeriodSpan> M_PeriodSpans => Set<M_PeriodSpan>();
    public DbSet<M_IssueType> M_IssueTypes => Set<M_IssueType>();
    public DbSet<M_ProductServiceItem> M_ProductServiceItems => Set<M_ProductServiceItem>();
    public DbSet<M_ServiceType> M_ServiceTypes => Set<M_ServiceType>();
    public DbSet<M_ServiceStatus> M_ServiceStatuses => Set<M_ServiceStatus>();

    // The migrations are written by hand and carry no model snapshot, so EF would always see
    // pending changes.
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

    /// <summary>
    /// Every decimal, such as Price, RemainingPayment and ServiceCharge, becomes a column of 18
    /// digits with 2 after the point. Values can therefore have at most 16 digits before the point.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
}
