/*
 * Backs the logistics vehicle list page. It covers plated vehicles and plateless template
 * vehicles, and a bulk panel for editing m³, pallet and kg capacities. Listing, search, cloning
 * and validation hook into the generic list page base. The single-record save trims fields first,
 * then resolves the plate/template conflict through a dialog, then checks plate uniqueness, and
 * only then hands off to the base save. The bulk panel loads active vehicles into editable rows,
 * which report edits back through a callback. On save it validates and confirms the dirty rows,
 * writes them through a tracking context with one audit entry per vehicle, and reloads the list
 * and the counters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace CYRIVIA.Desktop.ViewModels.Logistics;

/// <summary>
/// Araçlar ViewModel — Lojistik
///
/// Plaka tanımları, plakasız şablon araçlar ve toplu kapasite (m³/palet/kg) düzenleme.
/// Sorgular AsNoTracking(); kayıt ve toplu kapasite yazımı tracking bağlamla yapılır.
/// </summary>
public partial class VehiclesViewModel : ModernListPageViewModel<Vehicle>
{
    // Durum sayaçları (kartlar)
    [ObservableProperty]
    private int _activeCount;

    /// <summary>
    /// Counts active refrigerated vehicles only; inactive refrigerated ones are not included.
    /// </summary>
    [ObservableProperty]
    private int _refrigeratedCount;

    [ObservableProperty]
    private int _inactiveCount;

    [ObservableProperty]
    private int _templateCount;

    /// <summary>
    /// Permission code checked by the base page to decide whether this page may be opened.
    /// </summary>
    public override string RequiredPermissionCode => "LOG.VEHICLES.VIEW";

    [ObservableProperty]
    private bool _isImporting;

    // ── Toplu Kapasite Panosu ───────────────────────────────────────────────
    // Tüm etkin araçlar listelenir; m³/palet/kg satır içinde düzenlenip tek
    // "Toplu Kaydet"le yazılır.
    [ObservableProperty]
    private bool _isBulkCapacityOpen;

    /// <summary>
    /// Replaced wholesale each time the panel opens, so rows never carry edits from an earlier
    /// session.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<VehicleCapacityRow> _bulkCapacityRows = new();

    /// <summary>
    /// Computed on each read, so it needs BulkCapacityDegistiBildir to raise change notifications
    /// whenever a row changes or the collection is replaced.
    /// </summary>
    public int BulkCapacityDirtyCount => BulkCapacityRows.Count(r => r.IsDirty);

    /// <summary>
    /// Counts rows whose own PlateLooksInvalid flag is set; the rule behind that flag lives on the
    /// row type.
    /// </summary>
    public int BulkCapacityInvalidPlateCount => BulkCapacityRows.Count(r => r.PlateLooksInvalid);

    public bool HasBulkCapacityInvalidPlates => BulkCapacityInvalidPlateCount > 0;

    [RelayCommand]
    private async Task OpenBulkCapacityAsync()
    {
        try
        {
            // Sets the busy flag before the query; the finally block clears it even when loading
            // fails.
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // Tüm ETKİN araçlar (şablonlar dahil), m³ kapasitesine göre azalan, sonra plakaya göre.
            var vehicles = await context.Vehicles
                .AsNoTracking()
                .Where(v => v.IsActive && !v.IsDeleted)
                .OrderByDescending(v => v.Capacity)
                .ThenBy(v => v.PlateNumber)
                .ToListAsync();

            // Each row is built from one vehicle and handed SatirDegisti as its change callback,
            // which lets edits made inside a row update the page-level counters.
            BulkCapacityRows = new ObservableCollection<VehicleCapacityRow>(
                vehicles.Select(v => new VehicleCapacityRow(v, SatirDegisti)));

            // The new collection means the computed counts are stale, so they are re-announced
            // before the panel is shown.
            BulkCapacityDegistiBildir();
            IsBulkCapacityOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"Kapasite listesi açılamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The row argument is ignored, because all three counters are recomputed over the whole
    /// collection anyway.
    /// </summary>
    private void SatirDegisti(VehicleCapacityRow _) => BulkCapacityDegistiBildir();

    private void BulkCapacityDegistiBildir()
    {
        OnPropertyChanged(nameof(BulkCapacityDirtyCount));
        OnPropertyChanged(nameof(BulkCapacityInvalidPlateCount));
        OnPropertyChanged(nameof(HasBulkCapacityInvalidPlates));
    }

    [RelayCommand]
    private void CloseBulkCapacity()
    {
        // Closing discards nothing explicitly; the edited rows are simply replaced the next time
        // the panel opens.
        IsBulkCapacityOpen = false;
        ClearError();
    }

    [RelayCommand]
    private async Task SaveBulkCapacityAsync()
    {
        ClearError();

        // Only edited rows are checked and written, so untouched vehicles keep their stored values
        // and get no audit entry.
        var degisenler = BulkCapacityRows.Where(r => r.IsDirty).ToList();
        if (degisenler.Count == 0)
        {
            SetError("Değişiklik yok — hiçbir kapasite alanı düzenlenmedi.");
            return;
        }

        // The `is < 0` pattern does not match null, so a cleared (empty) capacity is accepted;
        // only the first negative row is reported.
        var negatif = degisenler.FirstOrDefault(r =>
            (r.CapacityM3 is < 0) || (r.CapacityPallets is < 0) || (r.CapacityKg is < 0));
        if (negatif != null)
        {
            SetError($"{negatif.Etiket}: kapasite negatif olamaz.");
            return;
        }

        // Olağandışı değer onayı (m³ eşiği yok; palet>40; kg>40000).
        var fazla = degisenler.Where(r =>
            r.CapacityPallets > 40 || r.CapacityKg > 40000).ToList();
        if (fazla.Count > 0)
        {
            // At most six rows are listed, which keeps the dialog readable when many rows exceed
            // the limits.
            var ozet = string.Join("\n", fazla.Take(6).Select(r =>
                $"  · {r.Etiket}: " +
                (r.CapacityPallets > 40 ? $"{r.CapacityPallets} palet" : "") +
                (r.CapacityPallets > 40 && r.CapacityKg > 40000 ? " · " : "") +
                (r.CapacityKg > 40000 ? $"{r.CapacityKg:N0} kg" : "")));

            var yaniti = System.Windows.MessageBox.Show(
                $"Olağandışı yüksek kapasite girilmiş:\n\n{ozet}\n\nYine de kaydedilsin mi?",
                "Kapasite Doğrulama",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (yaniti != System.Windows.MessageBoxResult.Yes)
            {
                SetError("Kaydedilmedi — kapasite değerleri onaylanmadı.");
                return;
            }
        }

        // Dolu m³ kapasitesinin üzerine yazma onayı.
        var m3Degisen = degisenler
            .Where(r => r.OriginalM3 != null && r.CapacityM3 != r.OriginalM3)
            .ToList();
        if (m3Degisen.Count > 0)
        {
            var ozet = string.Join("\n", m3Degisen.Take(6).Select(r =>
                $"  · {r.Etiket}: {r.OriginalM3:N2} → {(r.CapacityM3.HasValue ? r.CapacityM3.Value.ToString("N2") : "BOŞ")} m³"));

            var yaniti = System.Windows.MessageBox.Show(
                $"Dolu olan m³ kapasitesi değiştiriliyor:\n\n{ozet}\n\n" +
                $"m³ bugün doluluk hesabının çalışan tek ölçüsü — üzerine yazmak planlamayı etkiler.\n\nDevam edilsin mi?",
                "m³ Kapasitesi Değişiyor",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (yaniti != System.Windows.MessageBoxResult.Yes)
            {
                SetError("Kaydedilmedi — m³ değişikliği onaylanmadı.");
                return;
            }
        }

        // The validation and confirmation steps run before this block, so the busy flag is only
        // set once the write actually starts.
        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            var idler = degisenler.Select(r => r.VehicleId).ToList();
            // This query is tracked (no AsNoTracking), so the property assignments below are
            // picked up by SaveChangesAsync.
            var araclar = await context.Vehicles.Where(v => idler.Contains(v.Id)).ToListAsync();

            // Counts only vehicles actually found in the database, so a row whose vehicle no
            // longer exists is not counted in the message.
            int yazilan = 0;
            foreach (var arac in araclar)
            {
                var satir = degisenler.FirstOrDefault(r => r.VehicleId == arac.Id);
                if (satir == null) continue;

                // Değişiklik özeti entity'ye uygulanmadan ÖNCE çıkarılır (önce/sonra değerleri).
                var ozet = satir.DegisiklikOzeti(arac);
                arac.Capacity = satir.CapacityM3;
                arac.CapacityPallets = satir.CapacityPallets;
                arac.CapacityKg = satir.CapacityKg;

                // The audit entry is added on the same context before SaveChangesAsync. Template
                // vehicles have no plate, so their type name is used as the label.
                context.Denetle("Lojistik", "Update", "Vehicles", arac.Id,
                    $"Kapasite güncellendi: {ozet}",
                    arac.IsTemplate ? $"ŞABLON: {arac.VehicleType}" : arac.PlateNumber,
                    "INFO");
                yazilan++;
            }

            // One SaveChangesAsync call writes every changed vehicle; an exception skips the
            // refresh and success message and goes to the catch below.
            await context.SaveChangesAsync();

            System.Windows.MessageBox.Show(
                $"{yazilan} aracın kapasitesi güncellendi.",
                "Toplu Kapasite",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // The list and the counter cards are reloaded afterwards, so they show the newly
            // written capacities.
            IsBulkCapacityOpen = false;
            await RefreshAsync();
            await LoadStatisticsAsync();

            SetSuccess($"{yazilan} aracın kapasitesi güncellendi.");
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message, which usually carries the database error
            // rather than the generic update-failure wrapper.
            SetError($"Kapasite kaydedilemedi: {ex.InnerException?.Message ?? ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    public VehiclesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Araçlar",
               "Araç plaka tanımları ve yönetimi", "Truck")
    {
        // Initial loading starts without being awaited, because a constructor cannot await; the
        // discard keeps the task from being flagged.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Kartların değerleri — tek sorgu, sayımlar bellekte yapılır.
    /// Soğutmalı ve şablon sayıları yalnızca etkin araçları kapsar.
    /// </summary>
    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // All vehicles are read once and counted in memory; active and inactive counts
            // together cover every loaded row.
            var tum = await context.Vehicles.AsNoTracking().ToListAsync();
            ActiveCount = tum.Count(v => v.IsActive);
            RefrigeratedCount = tum.Count(v => v.IsRefrigerated && v.IsActive);
            InactiveCount = tum.Count(v => !v.IsActive);
            TemplateCount = tum.Count(v => v.IsTemplate && v.IsActive);
        }
        catch (Exception ex)
        {
            SetError($"Araç istatistikleri yüklenemedi (kartlardaki sayılar güncel olmayabilir): {ex.Message}");
        }
    }

    protected override IQueryable<Vehicle> GetBaseQuery(CyriviaDbContext context)
    {
        // Read-only base query; edits in the form go through the base save rather than through
        // these tracked entities.
        return context.Vehicles.AsNoTracking();
    }

    protected override IQueryable<Vehicle> ApplySearchFilter(IQueryable<Vehicle> query, string searchText)
    {
        // Both sides are lowercased, so matching ignores case; null plate, trailer and type
        // columns are guarded before Contains.
        var arama = searchText.ToLower();
        return query.Where(v =>
            (v.PlateNumber != null && v.PlateNumber.ToLower().Contains(arama)) ||
            (v.TrailerPlate != null && v.TrailerPlate.ToLower().Contains(arama)) ||
            (v.VehicleType != null && v.VehicleType.ToLower().Contains(arama)));
    }

    protected override Expression<Func<Vehicle, object>> GetDefaultOrderExpression()
    {
        // Default sort is by plate, so plateless template vehicles group together at one end.
        return v => v.PlateNumber;
    }

    protected override Vehicle CreateNewEntity()
    {
        // A new vehicle starts active with an empty, non-null plate, which ValidateEntity and
        // SablonKarariniAl rely on when reading its length.
        return new Vehicle
        {
            PlateNumber = string.Empty,
            IsActive = true
        };
    }

    /// <summary>
    /// Düzenleme/Kopya için klon — Id/PlateNumber korunur
    /// (kopyada plaka DuplicateAsync'te boşaltılır).
    /// </summary>
    protected override Vehicle CloneEntity(Vehicle source)
    {
        // Identity, audit creation fields and the deleted flag are copied; modification fields are
        // not.
        return new Vehicle
        {
            Id = source.Id,
            PlateNumber = source.PlateNumber,
            TrailerPlate = source.TrailerPlate,
            VehicleType = source.VehicleType,
            Capacity = source.Capacity,
            CapacityPallets = source.CapacityPallets,
            CapacityKg = source.CapacityKg,
            IsRefrigerated = source.IsRefrigerated,
            IsExternal = source.IsExternal,
            IsTemplate = source.IsTemplate,
            Notes = source.Notes,
            IsActive = source.IsActive,
            IsDeleted = source.IsDeleted,
            CreatedDate = source.CreatedDate,
            CreatedBy = source.CreatedBy
        };
    }

    /// <summary>
    /// Kayıt öncesi zorunlu/uzunluk/negatif denetimi — hata kullanıcı mesajına düşer.
    /// Sınırlar: PlateNumber 20, VehicleType 50, Notes 500 karakter.
    ///
    /// Şablon araç plaka taşımaz ve "Araç Adı / Tipi" zorunludur;
    /// şablon olmayan araçta plaka zorunludur.
    /// </summary>
    protected override bool ValidateEntity(Vehicle entity)
    {
        // Null-safe trimmed copies are used only for checking; the entity itself is not changed
        // here.
        var plaka = (entity.PlateNumber ?? string.Empty).Trim();
        var arac = (entity.VehicleType ?? string.Empty).Trim();

        // Template rules: no plate, type required. Non-template rule: plate required. The length
        // and sign checks below apply to both.
        if (entity.IsTemplate)
        {
            // Şablon araç plaka taşımaz; listelerde kimliği "Araç Adı / Tipi" alanıdır.
            if (plaka.Length > 0)
            {
                SetError("Şablon araç plaka taşıyamaz. Plakayı temizleyin ya da \"Şablon araç\" kutusunun işaretini kaldırın.");
                return false;
            }

            if (arac.Length == 0)
            {
                SetError("Şablon araçta \"Araç Adı / Tipi\" zorunludur — listelerde plaka yerine bu ad görünür (ör. \"KAMYON 1\", \"TIR\").");
                return false;
            }
        }
        else if (plaka.Length == 0)
        {
            SetError("Plaka numarası boş olamaz. Plaka girin ya da bu kaydı \"Şablon araç\" olarak işaretleyin.");
            return false;
        }

        if (plaka.Length > 20)
        {
            SetError($"Plaka en fazla 20 karakter olabilir (girilen: {plaka.Length}).");
            return false;
        }

        if (arac.Length > 50)
        {
            SetError($"Araç adı / tipi en fazla 50 karakter olabilir (girilen: {arac.Length}).");
            return false;
        }

        // A null note counts as length zero, so it passes this check.
        if ((entity.Notes ?? string.Empty).Length > 500)
        {
            SetError($"Notlar en fazla 500 karakter olabilir (girilen: {entity.Notes.Length}).");
            return false;
        }

        // Null capacities compare as false and pass; only a stored negative number fails.
        if (entity.Capacity < 0 || entity.CapacityPallets < 0 || entity.CapacityKg < 0)
        {
            SetError("Kapasite değerleri negatif olamaz.");
            return false;
        }

        ClearError();
        return true;
    }

    protected override async Task SaveAsync()
    {
        // The edited entity is the same instance bound to the form, so the trimming below is
        // visible there too.
        var entity = EditingItem; // entity'nin kendisi düzenlenir

        // Kırpma ÖNCE — plaka benzersizlik denetimi de kırpılmış değerle koşar.
        entity.PlateNumber = (entity.PlateNumber ?? string.Empty).Trim();
        // Blank optional text becomes null rather than an empty string, while the plate stays a
        // non-null string.
        entity.TrailerPlate = string.IsNullOrWhiteSpace(entity.TrailerPlate) ? null : entity.TrailerPlate.Trim();
        entity.VehicleType = string.IsNullOrWhiteSpace(entity.VehicleType) ? null : entity.VehicleType.Trim();
        entity.Notes = string.IsNullOrWhiteSpace(entity.Notes) ? null : entity.Notes.Trim();

        // Şablon araç kararı — doğrulamadan ÖNCE: plakasız kayıt onayla şablon yapılabilsin,
        // şablon+dolu plaka da onayla temizlenebilsin.
        if (!SablonKarariniAl(entity))
            return;

        // Plaka benzersizlik denetimi (şablon olmayan, silinmemiş araçlar arasında).
        if (!await PlakaBenzersizMiAsync(entity))
            return;

        // Captured before the base save so the success message reflects whether this was a
        // template and a new record going in.
        var sablonMu = entity.IsTemplate;
        var yeniKayitMi = IsNewRecord;

        await base.SaveAsync();

        // Etiket yerel entity'den okunur
        if (!IsEditing && string.IsNullOrEmpty(ErrorMessage))
        {
            var etiket = sablonMu ? entity.VehicleType ?? "(adsız şablon)" : entity.PlateNumber;
            SetSuccess(sablonMu
                ? $"Şablon araç {(yeniKayitMi ? "oluşturuldu" : "güncellendi")}: {etiket} — plaka sevkiyat tezgâhında elle girilir."
                : $"Araç {(yeniKayitMi ? "oluşturuldu" : "güncellendi")}: {etiket}");
        }
    }

    /// <summary>
    /// Plakasız/şablon çelişkisi kararı. true=devam. Plaka BOŞ + şablon KAPALI →
    /// modal onay (şablon olarak kaydet) yoksa kayıt iptal. Plaka DOLU + şablon AÇIK →
    /// modal onay (plaka temizlenir, şablon kaydedilir) yoksa iptal.
    /// </summary>
    private bool SablonKarariniAl(Vehicle entity)
    {
        // Relies on SaveAsync having already trimmed the plate to a non-null string.
        var plakasiz = entity.PlateNumber.Length == 0;

        if (plakasiz && !entity.IsTemplate)
        {
            var yanit = System.Windows.MessageBox.Show(
                "Plaka numarası boş.\n\n" +
                "Bu kayıt ŞABLON ARAÇ olarak kaydedilecek:\n" +
                "  • Sevkiyat tezgâhında seçilebilir, plaka o çıkış listesine ELLE girilir.\n" +
                "  • İrsaliye ve mobil araç listelerinde GÖRÜNMEZ (plakasız e-İrsaliye riski).\n\n" +
                "Gerçek bir aracı kaydetmek istiyorsanız \"Hayır\" deyip plakayı girin.\n\n" +
                "Şablon araç olarak kaydedilsin mi?",
                "Şablon Araç",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (yanit != System.Windows.MessageBoxResult.Yes)
            {
                SetError("Kaydedilmedi — plaka numarası girin ya da \"Şablon araç\" kutusunu işaretleyin.");
                return false;
            }

            // Accepting the dialog converts the record to a template; ValidateEntity then still
            // requires a type name.
            entity.IsTemplate = true;
            OnPropertyChanged(nameof(EditingItem)); // forma yansısın
        }
        else if (!plakasiz && entity.IsTemplate)
        {
            var yanit = System.Windows.MessageBox.Show(
                $"Bu kayıt \"Şablon araç\" olarak işaretli ama plaka dolu: {entity.PlateNumber}\n\n" +
                "Şablon araçlar plaka taşımaz — plaka her çıkış listesinde elle girilir.\n\n" +
                "Plaka alanı temizlenip şablon olarak kaydedilsin mi?\n" +
                "(\"Hayır\": kayıt yapılmaz, alanları kendiniz düzeltirsiniz.)",
                "Şablon Araç",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (yanit != System.Windows.MessageBoxResult.Yes)
            {
                SetError("Kaydedilmedi — plakayı temizleyin ya da \"Şablon araç\" kutusunun işaretini kaldırın.");
                return false;
            }

            // Clearing the plate lets the template rules in ValidateEntity pass.
            entity.PlateNumber = string.Empty;
            OnPropertyChanged(nameof(EditingItem));
        }

        return true;
    }

    /// <summary>
    /// Plaka benzersiz mi. Şablon ya da plakasız kayıtlar denetlenmez.
    /// Kendisi hariç, silinmemiş (etkin+pasif — pasif araç da plakayı tutar), şablon
    /// olmayan araçlarda aynı plakayı arar; eşleşirse hata gösterilir ve kayıt yapılmaz.
    /// </summary>
    private async Task<bool> PlakaBenzersizMiAsync(Vehicle entity)
    {
        // Templates and plateless records have no plate to clash with, so the database is not
        // queried.
        if (entity.IsTemplate || entity.PlateNumber.Length == 0)
            return true;

        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            var id = entity.Id;
            var plaka = entity.PlateNumber;

            // Excludes the record's own Id, so re-saving an existing vehicle does not collide with
            // itself. Deleted records and templates are ignored, but inactive vehicles still hold
            // their plate.
            var cakisan = await context.Vehicles
                .AsNoTracking()
                .Where(v => v.Id != id
                            && !v.IsTemplate
                            && !v.IsDeleted
                            && v.PlateNumber == plaka)
                .Select(v => new { v.Id, v.PlateNumber, v.VehicleType, v.IsActive })
                .FirstOrDefaultAsync();

            if (cakisan == null)
                return true;

            var tur = string.IsNullOrWhiteSpace(cakisan.VehicleType) ? "" : $" ({cakisan.VehicleType})";
            SetError(cakisan.IsActive
                ? $"\"{cakisan.PlateNumber}\" plakası zaten kayıtlı{tur} — kayıt no #{cakisan.Id}. " +
                  "Plaka benzersiz olmalıdır (büyük/küçük harf farkı çakışmayı ÖNLEMEZ)."
                : $"\"{cakisan.PlateNumber}\" plakası PASİF bir araçta duruyor{tur} — kayıt no #{cakisan.Id}. " +
                  "Pasif araçlar da plakayı tutar; o kaydı düzenleyip yeniden aktif edin ya da plakasını değiştirin.");
            return false;
        }
        catch (Exception ex)
        {
            // If the check itself fails, the save is blocked rather than allowed to continue
            // unchecked.
            SetError($"Plaka kontrolü yapılamadı: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Kayıt hata çevirisi — PostgreSQL SqlState kodları kullanıcı mesajına çevrilir;
    /// plaka-unique çarpmasında hangi plakanın çakıştığı söylenir.
    /// </summary>
    protected override string KayitHataMesaji(Exception ex)
    {
        // The database exception is found whether it is thrown directly or wrapped one level
        // inside another exception.
        var pg = ex as Npgsql.PostgresException ?? ex.InnerException as Npgsql.PostgresException;
        switch (pg?.SqlState)
        {
            // Standard SQLSTATE codes: 23505 unique violation, 23503 foreign key violation, 23502
            // not-null violation, 22001 string too long, 42703 undefined column.
            case "23505":
                return $"Bu plaka zaten kayıtlı: \"{EditingItem.PlateNumber}\". " +
                       "Plaka benzersiz olmalıdır — kayıt yapılmadı. (Aynı plaka PASİF bir araçta da duruyor olabilir.)";

            case "23503":
                return "Bu araç başka bir kayda bağlı olduğu için kaydedilemedi (ilişki hatası).";

            case "23502":
                return "Zorunlu bir alan boş bırakılmış — kayıt yapılmadı.";

            case "22001":
                return "Girilen değerlerden biri alan sınırını aşıyor (plaka 20, araç tipi 50, notlar 500 karakter).";

            case "42703":
                return "Veritabanı şeması güncel değil (araç tablosunda beklenen kolon yok). " +
                       "Sunucuda docs/sql/sablon-arac-canli-ddl.sql uygulanmalı.";

            default:
                return $"Araç kaydedilemedi: {ex.InnerException?.Message ?? ex.Message}";
        }
    }

    /// <summary>
    /// Kayıt kopyalama. Base Duplicate yeni kaydı hazırlar; plaka KOPYALANMAZ:
    /// alan boşaltılır, yeni plakayla kaydolur.
    /// </summary>
    protected override async Task DuplicateAsync(Vehicle item)
    {
        // Returns without doing anything for a null item or when duplication is turned off.
        if (item == null || !SupportsDuplicate) return;

        await base.DuplicateAsync(item);

        // The copy must not carry the source plate, since non-template plates have to be unique;
        // creation, modification and deleted fields are reset so the copy is a fresh record.
        EditingItem.PlateNumber = string.Empty;
        EditingItem.CreatedBy = null;
        EditingItem.CreatedDate = DateTime.UtcNow;
        EditingItem.ModifiedBy = null;
        EditingItem.ModifiedDate = null;
        EditingItem.IsDeleted = false;

        OnPropertyChanged(nameof(EditingItem));
        // The snapshot is taken after the reset, so later change detection compares against the
        // cleared copy rather than the source.
        CaptureSnapshot(); // kopyanın başlangıç durumu

        // Templates have no plate, so the type name is used as the label, falling back to the
        // source Id when the type is empty.
        var etiket = item.IsTemplate ? (item.VehicleType ?? $"#{item.Id}") : item.PlateNumber;
        SetSuccess($"\"{etiket}\" kaydı kopyalandı — plaka alanı boş bırakıldı, yeni plakayı girin.");
    }

    // ShowDetailsCommand expose edilmiyor
    public override bool HasDetailsPage => false;

    /// <summary>
    /// Enables the duplicate action, which this class overrides to clear the plate.
    /// </summary>
    public override bool SupportsDuplicate => true;

    public override bool HasReports => true;
}
