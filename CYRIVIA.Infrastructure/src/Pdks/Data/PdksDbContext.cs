/*
 * Maps the four PDKS entity types to their own tables through EF Core. It exposes each as a DbSet
 * and adds unique and lookup indexes in OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Data;

public class PdksDbContext : DbContext
{
    public PdksDbContext(DbContextOptions<PdksDbContext> options) : base(options)
    {
    }

    public DbSet<PdksDevice> Devices => Set<PdksDevice>();
    public DbSet<PdksPersonnel> Personnel => Set<PdksPersonnel>();
    public DbSet<PdksAttendanceLog> AttendanceLogs => Set<PdksAttendanceLog>();
    public DbSet<PdksOfficialHoliday> OfficialHolidays => Set<PdksOfficialHoliday>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PdksDevice>(e =>
        {
            e.ToTable("Devices");
        });

        modelBuilder.Entity<PdksPersonnel>(e =>
        {
            e.ToTable("Personnel");
            // Unique, so saving a second personnel row with an EnrollId already in use fails.
            e.HasIndex(p => p.EnrollId).IsUnique();
            e.Ignore(p => p.FullName);
        });

        modelBuilder.Entity<PdksAttendanceLog>(e =>
        {
            e.ToTable("AttendanceLogs");
            e.HasIndex(a => a.EventTime);
            // These indexes lead with the person key, so a filter on one person plus a time range
            // can use them.
            e.HasIndex(a => new { a.EnrollId, a.EventTime });
            e.HasIndex(a => new { a.PersonnelId, a.EventTime });
            // Unique, so the same punch from the same device at the same instant is stored once.
            // The same EnrollId and time from another device is still allowed.
            e.HasIndex(a => new { a.DeviceId, a.EnrollId, a.EventTime }).IsUnique();
        });

        modelBuilder.Entity<PdksOfficialHoliday>(e =>
        {
            e.ToTable("OfficialHolidays");
            // Unique, so each date holds one holiday row, full or half day.
            e.HasIndex(h => h.Date).IsUnique();
        });
    }
}
