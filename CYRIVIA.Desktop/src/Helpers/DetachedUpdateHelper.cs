using System.Threading.Tasks;
using CYRIVIA.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Bağlamdan kopmuş bir kopyanın değerlerini veritabanındaki izlenen kayda aktarır.
    /// </summary>
    public static class DetachedUpdateHelper
    {
        /// <summary>
        /// Kaydı Id ile yükler, kopyanın değerlerini üzerine yazar; RowVersion varsa eşzamanlılık
        /// denetimi için kopyanınkini özgün değer yapar. Kayıt yoksa null döner.
        /// </summary>
        public static async Task<TEntity?> YukleVeKopyalaAsync<TEntity>(DbContext ctx, TEntity kopya) where TEntity : BaseEntity
        {
            // The row is loaded as tracked, so SetValues below produces modified-property tracking
            // against database values.
            var mevcut = await ctx.Set<TEntity>().FirstOrDefaultAsync(e => e.Id == kopya.Id);
            if (mevcut == null)
            {
                // Null means the row was deleted or never existed; the caller decides how to
                // report it.
                return null;
            }

            var entry = ctx.Entry(mevcut);
            // Copies scalar properties by name; navigation properties are not copied.
            entry.CurrentValues.SetValues(kopya);

            // Skipped when the copy has no RowVersion or the model does not map one, leaving only
            // the database-loaded original.
            if (kopya is AuditableEntity auditable
                && auditable.RowVersion != null
                && entry.Metadata.FindProperty("RowVersion") != null)
            {
                // Setting the original value makes SaveChanges compare against the version the
                // user edited, so a change made meanwhile raises a concurrency exception instead
                // of being overwritten.
                entry.Property("RowVersion").OriginalValue = auditable.RowVersion;
            }

            return mevcut;
        }
    }
}
