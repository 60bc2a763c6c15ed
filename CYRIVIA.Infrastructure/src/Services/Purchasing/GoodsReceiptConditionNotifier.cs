using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Depo kabulünde <b>durum tespiti olan</b> satır girilince Kalite Kontrol'e
/// otomatik haber gönderir.
///
/// <para><b>Mükerrer kayıt:</b> aynı kabul için aynı konuda ikinci haber
/// gönderilmez.</para>
/// </summary>
public static class GoodsReceiptConditionNotifier
{
    /// <summary>Kalite Kontrol rol kodu.</summary>
    public const string KaliteRolu = "QUALITY_CONTROL";

    /// <summary>Kalite müdürü rol kodu.</summary>
    public const string KaliteMuduruRolu = "KALITE_MUDUR";

    /// <summary>
    /// Kalite Kontrol'e giden haberin konusu; mükerrer kayıt kilidi de buna dayanır.
    /// </summary>
    public const string Konu = "Depo Durum Tespiti — Kalite Kontrol";

    /// <summary><see cref="NotificationLog.RelatedEntityType"/> — aynı kabul
    /// için tekrarı engelleyen kilit de buna dayanır.</summary>
    public const string IlgiliKayitTipi = "QualityCall";

    /// <summary>
    /// Haberi atar. Hata YUTULUR — bildirim kaydedilemedi diye kabul
    /// etkilenmez. <b>Dönüş:</b> kullanıcıya gösterilecek tek cümlelik
    /// özet (kabul başarı mesajının ekine gider) ya da null.
    /// </summary>
    public static async Task<string?> SendAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        GoodsReceiptApprovalInfo info,
        int senderUserId,
        string? cagiranAdi = null,
        CancellationToken ct = default)
    {
        // No flagged lines means nothing is sent and no summary is returned.
        if (info is null || info.ConditionFlaggedCount == 0) return null;

        try
        {
            var rid = info.ReceiptId;
            await using (var ctx = await contextFactory.CreateDbContextAsync(ct))
            {
                // Mükerrer kayıt kilidi: bu kabul için aynı konuda kayıt varsa
                // tekrar gönderilmez. AsNoTracking: yalnız okunuyor.
                var hedefKonu = Konu;
                // The duplicate check matches on type, receipt id and the quality-control subject,
                // so escalation logs with a different subject do not block a resend.
                var onceden = await ctx.NotificationLogs
                    .AsNoTracking()
                    .AnyAsync(l => l.RelatedEntityType == IlgiliKayitTipi
                                   && l.RelatedEntityId == rid
                                   && l.Subject == hedefKonu, ct);
                // The check and the later send are separate steps with their own contexts, so two
                // concurrent calls can both pass it.
                if (onceden) return null;
            }

            // The same body goes to quality control and to escalated managers.
            var govde = GovdeKur(info, cagiranAdi);

            await RoleNotifier.SendToRoleAsync(
                contextFactory,
                KaliteRolu,
                Konu,
                govde,
                NotificationCategory.QualityControl,
                NotificationPriority.High,
                relatedEntityType: IlgiliKayitTipi,
                relatedEntityId: info.ReceiptId,
                referenceNumber: "Mal Kabul " + info.ReceiptNumber,
                senderUserId: senderUserId,
                ct: ct);

            // SKT'si geçmiş kabul ya da imhalık işareti varsa kalite müdürü de
            // ayrıca ACİL konulu haber alır.
            if (info.HasExpiredAccepted || info.HasScrapCandidate)
                await YoneticiyeTirmandirAsync(contextFactory, info, govde, senderUserId, ct);

            // The summary is returned only after the sends finish; any failure on the way returns
            // null instead.
            var ozet = info.ConditionSummary + " — kalite kontrole ACİL bildirim gönderildi.";
            if (!string.IsNullOrWhiteSpace(info.ConditionWarning))
                ozet += "\n⚠️ " + info.ConditionWarning;

            return ozet;
        }
        catch
        {
            // Bildirim hatası kabulün kendisini etkilemesin.
            return null;
        }
    }

    /// <summary>
    /// Kalite müdürlerine ACİL konulu haber gönderir; Kalite Kontrol rolünde de
    /// olanlar ilk haberi zaten aldığı için atlanır.
    /// </summary>
    private static async Task YoneticiyeTirmandirAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        GoodsReceiptApprovalInfo info,
        string govde,
        int senderUserId,
        CancellationToken ct)
    {
        // Managers who also hold the active quality-control role already got the role notice and
        // are excluded here.
        List<int> hedefler;
        await using (var ctx = await contextFactory.CreateDbContextAsync(ct))
        {
            var kaliteKullanicilari = await ctx.UserRoles
                .AsNoTracking()
                .Where(ur => ur.Role.RoleCode == KaliteRolu && ur.IsActive)
                .Select(ur => ur.UserId).Distinct().ToListAsync(ct);

            var kaliteMuduru = await ctx.UserRoles
                .AsNoTracking()
                .Where(ur => ur.Role.RoleCode == KaliteMuduruRolu && ur.IsActive)
                .Select(ur => ur.UserId).Distinct().ToListAsync(ct);

            // Only active role assignments count on both sides; an empty manager list sends
            // nothing.
            hedefler = kaliteMuduru;
            hedefler = hedefler.Where(id => !kaliteKullanicilari.Contains(id)).ToList();
        }
        foreach (var kisi in hedefler)
        {
            await RoleNotifier.SendToUserAsync(
                contextFactory,
                kisi,
                YoneticiKonu,
                govde,
                NotificationCategory.QualityControl,
                NotificationPriority.High,
                relatedEntityType: IlgiliKayitTipi,
                relatedEntityId: info.ReceiptId,
                referenceNumber: "Mal Kabul " + info.ReceiptNumber,
                senderUserId: senderUserId,
                ct: ct);
        }
    }

    /// <summary>Kalite müdürüne giden ACİL haberin konusu.</summary>
    public const string YoneticiKonu = "ACİL: Depo tespitli mal kabul edildi";

    private static string GovdeKur(GoodsReceiptApprovalInfo info, string? cagiranAdi)
    {
        var satirlar = new List<string>
        {
            $"{info.ReceiptNumber} · Satıcı: {info.SupplierName} · Sipariş: {info.OrderNumber}",
            $"{info.ConditionFlaggedCount} kalemde depo durum tespiti var " +
            $"({string.Join(", ", info.ConditionLabels)}). Mal KARANTİNADA, muayene önceliği 1."
        };
        // At most five detail lines are listed; with eight details the body shows five plus "… +3
        // satır daha".
        satirlar.AddRange(info.ConditionDetails.Take(5));
        if (info.ConditionDetails.Count > 5)
            satirlar.Add($"… +{info.ConditionDetails.Count - 5} satır daha");
        if (info.HasExpiredAccepted)
            satirlar.Add("⛔ SKT'si GEÇMİŞ mal GEREKÇEYLE kabul edildi — acil değerlendirme gerekiyor.");
        if (info.HasScrapCandidate)
            satirlar.Add("🗑 İMHALIK işareti var — imhayı yalnız WH.DISPOSAL.APPROVE yetkilisi onaylar.");
        if (info.NotAcceptedLineCount > 0)
            satirlar.Add($"↩ {info.NotAcceptedLineCount} satır KABUL EDİLMEDİ (miktar 0).");
        if (!string.IsNullOrWhiteSpace(info.ConditionWarning))
            satirlar.Add("⚠️ " + info.ConditionWarning);

        // Bildiren kişinin adı doluysa gövdeye eklenir.
        var cag = (cagiranAdi ?? "").Trim();
        if (cag.Length > 0)
            satirlar.Add("Bildiren: " + cag);

        var govde = string.Join("\n", satirlar);
        // The body is cut to 1500 characters, which can drop the trailing warning and reporter
        // lines.
        return govde.Length > 1500 ? govde[..1500] : govde;
    }
}
