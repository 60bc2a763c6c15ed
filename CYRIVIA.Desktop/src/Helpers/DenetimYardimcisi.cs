using System.Reflection;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>Labels of the operation log (IslemGunlugu) for records saved by the list and form screens.</summary>
public static class DenetimYardimcisi
{
    /// <summary>Entity namespace → the module name the log uses elsewhere.</summary>
    private static readonly Dictionary<string, string> Moduller = new(StringComparer.Ordinal)
    {
        ["Warehouse"] = "Depo",
        ["Finance"] = "Finans",
        ["Production"] = "Uretim",
        ["Sales"] = "Satis",
        ["Accounting"] = "Muhasebe",
        ["Integration"] = "eBelge",
        ["HR"] = "IK",
        ["MDM"] = "MDM",
        ["System"] = "Kimlik",
    };

    /// <summary>Properties that name a record, in the order they are tried.</summary>
    private static readonly string[] AdAlanlari =
        { "Code", "Name", "Number", "DocumentNumber", "OrderNumber", "InvoiceNumber", "Title", "CompanyName", "Description" };

    /// <summary>The module of an entity type, from the last part of its namespace.</summary>
    public static string ModulEtiketi(Type entityType)
    {
        var son = entityType.Namespace?.Split('.').LastOrDefault() ?? entityType.Name;
        return Moduller.TryGetValue(son, out var modul) ? modul : son;
    }

    /// <summary>A readable name of the record: its code, name or number, and its id.</summary>
    public static string KayitEtiketi(BaseEntity? entity)
    {
        if (entity == null) return "-";
        foreach (var alan in AdAlanlari)
        {
            var deger = entity.GetType().GetProperty(alan, BindingFlags.Public | BindingFlags.Instance)?.GetValue(entity) as string;
            if (!string.IsNullOrWhiteSpace(deger))
                return entity.Id > 0 ? $"{deger} (#{entity.Id})" : deger;
        }
        return $"#{entity.Id}";
    }
}
