/*
 * Defines the Entity Framework Core model: it exposes one set per entity type, and OnModelCreating
 * adds keys, indexes, relationships with their delete rules, and two seeded SyncSource rows. The
 * constructor takes its provider and connection entirely from the options passed in, so the
 * context holds no database settings of its own. Migrations are compared against this model, so
 * any change to an index, delete rule or seed value here shows up as a difference in the next
 * migration.
 */
using CYRIVIA.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public class CyriviaDbContext : DbContext
{
    public CyriviaDbContext(DbContextOptions<CyriviaDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression body over Set&lt;T&gt;(), so it is never null and each access
    /// returns the set this context tracks for that type.
    /// </summary>
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Partner> Partners => Set<Partner>();
    public DbSet<EmailLog> EmailLogs => Set<EmailLog>();
    public DbSet<SyncLog> SyncLogs => Set<SyncLog>();
    public DbSet<AzurePersonnelDetailData> AzurePersonnelDetailData => Set<AzurePersonnelDetailData>();
    public DbSet<AzureOrganizationalUnit> AzureOrganizationalUnits => Set<AzureOrganizationalUnit>();
    public DbSet<AzureGroup> AzureGroups => Set<AzureGroup>();
    public DbSet<AzureOrganization> AzureOrganizations => Set<AzureOrganization>();
    public DbSet<AzureGroupMember> AzureGroupMembers => Set<AzureGroupMember>();
    public DbSet<AzureCity> AzureCities => Set<AzureCity>();
    public DbSet<SyncSource> SyncSources => Set<SyncSource>();
    public DbSet<DashboardConfiguration> DashboardConfigurations => Set<DashboardConfiguration>();
    public DbSet<EmployeeCodeLog> EmployeeCodeLogs => Set<EmployeeCodeLog>();

    /// <summary>
    /// The seed rows at the end use fixed Ids and literal timestamps because HasData compares them
    /// with the last migration snapshot; a value computed at run time would differ on every build,
    /// and any edited value produces a migration that changes those rows.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Employee configuration
        modelBuilder.Entity<Employee>(entity =>
        {
            // Unique index: saving an Employee whose Code is already held by another row fails
            // with a database error at SaveChanges.
            entity.HasIndex(e => e.Code).IsUnique();
            // Non-unique lookup indexes, so many employees may share an AzureId or DirectManagerId
            // value.
            entity.HasIndex(e => e.AzureId);
            entity.HasIndex(e => e.DirectManagerId);
            // These three string columns are capped at 4000 characters in the schema, including
            // Code, which also carries the unique index above.
            entity.Property(e => e.Manager).HasMaxLength(4000);
            entity.Property(e => e.ProposedCode).HasMaxLength(4000);
            entity.Property(e => e.Code).HasMaxLength(4000);
        });

        // AzurePersonnelDetailData configuration
        modelBuilder.Entity<AzurePersonnelDetailData>(entity =>
        {
            // Only indexes are set for this entity; no relationships are configured on it here.
            entity.HasIndex(e => e.OrganizationalUnitId);
            entity.HasIndex(e => e.GroupId);
            entity.HasIndex(e => e.OrganizationId);
        });

        // AzureOrganizationalUnit configuration
        modelBuilder.Entity<AzureOrganizationalUnit>(entity =>
        {
            // The key is declared explicitly rather than left to naming convention.
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Name);
            entity.HasIndex(e => e.ParentId);
        });

        // AzureGroup configuration
        modelBuilder.Entity<AzureGroup>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Name);
        });

        // AzureOrganization configuration
        modelBuilder.Entity<AzureOrganization>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Name);
        });

        // AzureGroupMember configuration
        modelBuilder.Entity<AzureGroupMember>(entity =>
        {
            entity.HasKey(e => e.Id);
            // Group and Members are the two ends of one relationship, and Cascade means deleting
            // an AzureGroup also deletes every AzureGroupMember row with its GroupId.
            entity.HasOne(e => e.Group)
                .WithMany(g => g.Members)
                .HasForeignKey(e => e.GroupId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(e => e.GroupId);
        });

        // AzureCity configuration
        modelBuilder.Entity<AzureCity>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.Name);
        });

        // SyncSource configuration
        modelBuilder.Entity<SyncSource>(entity =>
        {
            entity.HasKey(e => e.Id);
            // WithMany() with no argument gives Partner no collection back to its sources;
            // deleting a Partner sets PartnerId to null on its SyncSources instead of deleting
            // them.
            entity.HasOne(e => e.Partner)
                .WithMany()
                .HasForeignKey(e => e.PartnerId)
                .OnDelete(DeleteBehavior.SetNull);
            // Restrict blocks deleting the entity referenced by CreatedBy while any SyncSource
            // still points to it; UpdatedBy below follows the same rule.
            entity.HasOne(e => e.CreatedByUser)
                .WithMany()
                .HasForeignKey(e => e.CreatedBy)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(e => e.UpdatedByUser)
                .WithMany()
                .HasForeignKey(e => e.UpdatedBy)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // DashboardConfiguration configuration
        modelBuilder.Entity<DashboardConfiguration>(entity =>
        {
            entity.HasKey(e => e.Id);
            // Unique index, so at most one DashboardConfiguration can exist for each DashboardType
            // value.
            entity.HasIndex(e => e.DashboardType).IsUnique();
            // Restrict stops deleting the creator referenced by CreatedBy while a configuration
            // still refers to it.
            entity.HasOne(e => e.CreatedByUser)
                .WithMany()
                .HasForeignKey(e => e.CreatedBy)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // EmployeeCodeLog configuration
        modelBuilder.Entity<EmployeeCodeLog>(entity =>
        {
            entity.HasKey(e => e.Id);
            // Two separate single-column indexes, one on EmployeeId and one on OperationDate.
            entity.HasIndex(e => e.EmployeeId);
            entity.HasIndex(e => e.OperationDate);
        });

        // Seed default sources
        modelBuilder.Entity<SyncSource>().HasData(
            new SyncSource
            {
                Id = new Guid("552f6bea-9b32-4da9-b1ed-022b2ff9f442"),
                Name = "Azure",
                SourceType = "Azure",
                IsActive = true,
                CreatedAt = new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4503),
                UpdatedAt = new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4506),
                BaseUrl = "https://login.microsoftonline.com",
                AuthenticationType = null, // Azure uses OAuth
                Description = "Microsoft Azure Active Directory for esnek çalışan"
            },
            new SyncSource
            {
                Id = new Guid("3266e3d0-86d7-42a2-92f1-4e9baf29ec34"),
                Name = "Service Trace",
                SourceType = "ServiceTrace",
                IsActive = true,
                CreatedAt = new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4547),
                UpdatedAt = new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4547),
                BaseUrl = "https://api.servicetrace.com",
                AuthenticationType = "ApiKey", // Default, can be changed to OAuth2
                Description = "Service Trace for personel detail information"
            }
        );
    }
}
