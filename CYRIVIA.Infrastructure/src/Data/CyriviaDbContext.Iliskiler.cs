using System.Reflection;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Relationships that the conventions can't work out alone: two navigations to one type, or a
/// navigation whose inverse has another name.
/// </summary>
public partial class CyriviaDbContext
{
    private static void IliskiEslemeleri(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BusinessPartner>().HasOne(b => b.PriceList).WithMany(p => p.Customers).HasForeignKey(b => b.PriceListId);
        modelBuilder.Entity<PriceList>().HasOne(p => p.CustomerOwner).WithMany().HasForeignKey(p => p.CustomerOwnerId);
        // Barkod defteri: tahsis SQL'i ON CONFLICT ("Barcode") ile yazar, bu yüzden barkod tekildir.
        modelBuilder.Entity<BarcodeAllocation>().HasIndex(b => b.Barcode).IsUnique();
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Quality.Certificate>(e =>
        {
            e.HasOne(c => c.SupplierCompany).WithMany().HasForeignKey(c => c.SupplierId);
            e.HasOne(c => c.CustomerCompany).WithMany().HasForeignKey(c => c.CustomerId);
        });
        BelirsizIliskiler(modelBuilder);
        // Departman yöneticisi ManagerEmployeeId üzerinden ayrı bir ilişkidir; bir departmanda çok personel olur.
        modelBuilder.Entity<Employee>().HasMany<Department>().WithOne(d => d.Manager).HasForeignKey(d => d.ManagerEmployeeId);
    }

    /// <summary>
    /// Every reference navigation X with a foreign key property XId is mapped on XId, before the
    /// explicit mappings (which may still change it). Its inverse is the one collection of the
    /// other type that points back, when the navigation bears the other type's name or is the
    /// only one; a lone reference back without a key of its own makes it one-to-one.
    /// </summary>
    private static void BelirsizIliskiler(ModelBuilder modelBuilder)
    {
        var varliklar = modelBuilder.Model.GetEntityTypes()
            .Where(e => !e.IsOwned() && !e.HasSharedClrType)
            .GroupBy(e => e.ClrType).ToDictionary(g => g.Key, g => g.First());
        const BindingFlags Genel = BindingFlags.Public | BindingFlags.Instance;
        foreach (var (tip, varlik) in varliklar.ToList())
        {
            var referanslar = tip.GetProperties(Genel)
                .Where(p => varliklar.ContainsKey(p.PropertyType) && p.CanWrite && tip.GetProperty(p.Name + "Id") != null)
                .ToList();
            foreach (var nav in referanslar)
            {
                if (varlik.IsIgnored(nav.Name)) continue;
                var hedef = nav.PropertyType;
                var koleksiyonlar = hedef.GetProperties(Genel)
                    .Where(p => p.PropertyType.IsGenericType
                        && p.PropertyType.GetGenericArguments()[0] == tip
                        && typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType))
                    .ToList();
                var geriReferanslar = hedef.GetProperties(Genel)
                    .Where(p => p.PropertyType == tip && hedef.GetProperty(p.Name + "Id") == null)
                    .ToList();
                var ayniHedef = referanslar.Count(r => r.PropertyType == hedef);
                var fk = nav.Name + "Id";
                if (ayniHedef == 1 && koleksiyonlar.Count == 0 && geriReferanslar.Count == 1)
                {
                    modelBuilder.Entity(tip).HasOne(hedef, nav.Name).WithOne(geriReferanslar[0].Name).HasForeignKey(tip, fk);
                    continue;
                }
                var ters = koleksiyonlar.Count == 1 && (ayniHedef == 1 || nav.Name == hedef.Name) ? koleksiyonlar[0].Name
                    : koleksiyonlar.FirstOrDefault(k => k.Name.Contains(nav.Name))?.Name;
                modelBuilder.Entity(tip).HasOne(hedef, nav.Name).WithMany(ters).HasForeignKey(fk);
            }
        }
    }
}
