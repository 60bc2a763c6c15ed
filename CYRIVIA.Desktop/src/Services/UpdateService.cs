/*
 * Checks a configured server for a newer release, downloads and verifies the package, and hands
 * installation to a generated batch script that runs after this process exits. The flow is
 * CheckForUpdateAsync, then DownloadUpdateAsync into update_temp, then ApplyUpdate, which extracts
 * to update_staging, writes a "pending" update_result.json and starts the script. The script
 * copies staging over the install folder, rewrites the result file as success or failed and
 * relaunches the app. At the next start, CheckUpdateResultOnStartup reports that result once, and
 * TryResumeStagedUpdate offers to rerun the script when a newer staged package is still present.
 * All of these share the application base directory and a trimmed update.log.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CYRIVIA.Application.Common.Updates;

namespace CYRIVIA.Desktop.Services
{
    public class UpdateService
    {
        /// <summary>
        /// Shared client whose Timeout is overwritten in the constructor, so it must not have sent
        /// any request before this service is built.
        /// </summary>
        private readonly HttpClient _httpClient;
        // Güncelleme sunucusu adresi: uygulama dizinindeki appsettings.json'da "UpdateUrl"
        // (verilmemişse hiçbir adres denenmez).
        private readonly string _updateBaseUrl;
        /// <summary>
        /// Application base directory; update_temp, update_staging, the result file, the script and
        /// the logs all live here, so the install folder must be writable.
        /// </summary>
        private readonly string _appDir;
        // Durum raporu: yarıda kalan otomatik kurulumu teşhis edebilmek için.
        private static readonly object _logKilidi = new();
        /// <summary>
        /// Trimming to the last 200 lines only once the file passes 400 lines means the file is
        /// rewritten only occasionally, not on every append.
        /// </summary>
        private const int LogSatirTavani = 200;   // update.log 400 satırı aşınca son 200 satır tutulur.

        /// <summary>Güncelleme sürecini tek satır olarak update.log'a yazar (uygulama dizininde).</summary>
        internal static void Gunluk(string mesaj)
        {
            try
            {
                // Uses the base directory directly rather than _appDir so that static callers can
                // log before any instance exists.
                var yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.log");
                // The lock serializes the append, the read and the trim within this process, so a
                // trim cannot drop a line that another thread is still writing.
                lock (_logKilidi)
                {
                    File.AppendAllText(yol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {mesaj}{Environment.NewLine}");
                    var satirlar = File.ReadAllLines(yol);
                    if (satirlar.Length > 400)
                        File.WriteAllLines(yol, satirlar[^LogSatirTavani..]);
                }
            }
            catch { /* loglama asla güncellemeyi durdurmaz */ }
        }

        /// <summary>Kurulum klasörüne yazma izni var mı?</summary>
        /// <returns>true: yazılabilir. false: yazılamıyor + hataMesaji Türkçe açıklama.</returns>
        /// <remarks>
        /// Güncelleme indirilmeden önce klasörün yazılabildiğini doğruluyoruz; böylece
        /// izinsiz klasöre boşuna indirme + sessiz kurulum başarısızlığı olmaz.
        /// Probe, AppDir/.cyrivia_write_test_{Guid}.tmp yolunda geçici dosya kullanır ve hemen silinir.
        /// </remarks>
        public bool KurulumKlasoruYazilabilirMi(out string hataMesaji)
        {
            // Set before the try so that the out value is empty on success.
            hataMesaji = "";
            try
            {
                // A GUID name keeps concurrent probes from colliding and never touches a real
                // file; a failure to create or to delete the file both count as not writable.
                var test = Path.Combine(_appDir, $".cyrivia_write_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(test, "x");
                File.Delete(test);
                return true;
            }
            catch (Exception ex)
            {
                // The Turkish text shown to the user names the folder; the exception detail goes
                // only to update.log.
                hataMesaji = "Kurulum klasörüne yazma izni yok:\n" + _appDir +
                    "\n\nUygulamayı YÖNETİCİ OLARAK çalıştırıp güncellemeyi tekrar deneyin (ya da programı kullanıcı klasörüne kurun).";
                Gunluk("ONUCUS: yazma izni YOK -> " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public UpdateService(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // Ten minutes bounds a whole package download; the version and changelog checks use
            // their own shorter cancellation windows on top of this.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            _appDir = AppDomain.CurrentDomain.BaseDirectory;
            var appSettingsFile = Path.Combine(_appDir, "appsettings.json");
            // An empty value means no source is tried, so a check ends with the "unreachable"
            // result and a remote changelog request returns null.
            _updateBaseUrl = "";
            if (File.Exists(appSettingsFile))
            {
                // A malformed appsettings.json is ignored and leaves the URL empty instead of
                // failing construction.
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(appSettingsFile));
                    if (doc.RootElement.TryGetProperty("UpdateUrl", out var url))
                        _updateBaseUrl = url.GetString() ?? "";
                }
                catch { }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Sürüm Kontrolü ve Changelog
        // ═══════════════════════════════════════════════════════════

        public static string GetCurrentVersion()
        {
            // The entry assembly can be null under some hosts, so the executing assembly is the
            // fallback.
            var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.GetName()?.Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
        }

        public static string GetBuildDate()
        {
            // The build date is approximated by the last write time of the entry assembly file, so
            // copying the file over by the updater changes it.
            var location = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
            return File.GetLastWriteTime(location).ToString("dd.MM.yyyy HH:mm");
        }

        public static string GetRuntimeVersion()
        {
            // Returns the framework description of the running runtime, for display.
            return RuntimeInformation.FrameworkDescription;
        }

        /// <summary>
        /// Always returns a result and never throws for network failures; callers tell outcomes
        /// apart by ErrorMessage and IsUpdateAvailable.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
        {
            var currentVersion = GetCurrentVersion();
            var result = new UpdateCheckResult { CurrentVersion = currentVersion };

            // Holds zero or one base URL, normalized to end with a slash so that "version.json"
            // can be appended directly.
            var urlsToTry = new List<string>();
            if (!string.IsNullOrWhiteSpace(_updateBaseUrl))
                urlsToTry.Add(_updateBaseUrl.TrimEnd('/') + "/");
            // TÜM kaynaklar PARALEL yoklanır — en hızlı YANIT veren kazanır (normal ağda saniyeler,
            // bir kaynak ölüyken en fazla ortak zaman aşımı kadar). Yalnız "UpdateUrl" denenir.

            UpdateInfo? updateInfo = null;
            // Records which source answered, because a relative DownloadUrl is resolved against
            // it.
            string? workingBaseUrl = null;

            // Tüm kaynaklar için ortak 8 sn zaman aşımı (ağ ani kesilince takılmasın).
            var yarisCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends on caller cancellation or after 8 seconds, whichever comes
            // first, for all attempts together.
            try
            {
                yarisCts.CancelAfter(TimeSpan.FromSeconds(8));

                // Every candidate starts at once; a non-success status, a read failure or JSON
                // that deserializes to null makes that task fault.
                var denemeler = urlsToTry.Select(async baseUrl =>
                {
                    var response = await _httpClient.GetAsync(baseUrl + "version.json", yarisCts.Token);
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync(yarisCts.Token);
                    var info = JsonSerializer.Deserialize<UpdateInfo>(json) ?? throw new InvalidOperationException("version.json cozumlenemedi");
                    return (info, baseUrl);
                }).ToList();

                // With no URL the list is empty, the loop is skipped and updateInfo stays null.
                while (denemeler.Count > 0)
                {
                    // WhenAny hands back tasks in order of completion, so the first successful one
                    // wins even if a faster one failed.
                    var ilk = await Task.WhenAny(denemeler);
                    denemeler.Remove(ilk);
                    // Faulted and cancelled tasks are simply dropped; caller cancellation
                    // therefore ends here as the "unreachable" result rather than an exception.
                    if (ilk.IsCompletedSuccessfully)
                    {
                        (updateInfo, workingBaseUrl) = ilk.Result;
                        // Cancelling after a winner stops the remaining requests; their
                        // cancellations are observed by the continuations below.
                        yarisCts.Cancel();   // kalan denemeleri iptal et, bekleme yok
                        break;
                    }
                    // Başarısız kaynak — sonrakine düş
                }

                // Kalan denemelerin hataları gözlemlensin (gözlemlenmemiş task hatası kalmasın)
                foreach (var d in denemeler)
                    _ = d.ContinueWith(t => { _ = t.Exception; },
                                       TaskContinuationOptions.OnlyOnFaulted);
            }
            finally { yarisCts.Dispose(); }

            // Reached when no URL is configured, every source failed, or the 8-second window or
            // the caller cancelled first.
            if (updateInfo == null)
            {
                result.ErrorMessage = "Güncelleme sunucusuna ulaşılamadı.";
                Gunluk($"KONTROL: sunucuya ulasilamadi (mevcut v{currentVersion}, denenen adres: {urlsToTry.Count})");
                return result;
            }

            // Her kontrol sonucu loglanır: "Şu an güncel" raporlarının NEDEN'i artık teşhis edilebilir.
            Gunluk($"KONTROL: mevcut v{currentVersion} | sunucu v{updateInfo.Version} | kaynak {workingBaseUrl}");

            // These fields are filled even when no update is available, so the caller can show the
            // server's notes.
            result.LatestVersion = updateInfo.Version;
            result.ReleaseNotes = updateInfo.ReleaseNotes;
            result.ReleaseDate = updateInfo.ReleaseDate;
            result.FileSize = updateInfo.FileSize;
            // An empty checksum later makes DownloadUpdateAsync skip the hash comparison.
            result.Checksum = updateInfo.Checksum ?? "";   // bütünlük doğrulama

            // An unparseable string becomes 1.0.0, so a garbled server version never counts as
            // newer than a real installed one.
            var current = ParseVersion(currentVersion);
            var latest = ParseVersion(updateInfo.Version);
            var minimum = ParseVersion(updateInfo.MinimumVersion);

            // Compares full Version values: 2.9.0 < 2.10.0 because each component is numeric, not
            // text.
            if (latest > current)
            {
                result.IsUpdateAvailable = true;
                // Önem derecesi: bayrak geriye dönük uyumlu (Mandatory=true hâlâ zorunlu),
                // aksi hâlde sunucunun bildirdiği severity kullanılır.
                var severity = updateInfo.ResolveSeverity();
                // The minimum forces the update even when the server severity is lower; for
                // example, current 2.10.0 with minimum 2.12.0 and latest 2.15.0 becomes Mandatory.
                var enforced = updateInfo.Mandatory || current < minimum;
                result.Severity = enforced ? UpdateSeverity.Mandatory : severity;
                // IsMandatory is derived from the final severity, so it also covers the
                // minimum-version case.
                result.IsMandatory = result.Severity == UpdateSeverity.Mandatory;
                // A value starting with "http" (which also covers https) is used as is; anything
                // else is appended to the base URL that answered, which ends in a slash.
                result.DownloadUrl = updateInfo.DownloadUrl.StartsWith("http")
                    ? updateInfo.DownloadUrl
                    : workingBaseUrl + updateInfo.DownloadUrl;
            }

            // When latest is equal or older, IsUpdateAvailable stays false and DownloadUrl and
            // Severity keep their defaults.
            return result;
        }

        /// <summary>
        /// Reads the changelog shipped beside the executable; a missing, unreadable or malformed
        /// file gives an empty list, never null.
        /// </summary>
        public List<ChangelogRelease> GetLocalChangelog()
        {
            try
            {
                var clPath = Path.Combine(_appDir, "changelog.json");
                if (!File.Exists(clPath)) return new List<ChangelogRelease>();
                var json = File.ReadAllText(clPath);
                var changelog = JsonSerializer.Deserialize<ChangelogFile>(json);
                return changelog?.Releases ?? new List<ChangelogRelease>();
            }
            catch (Exception)
            {
                return new List<ChangelogRelease>();
            }
        }

        /// <summary>
        /// Null means no source gave a non-empty release list, which lets callers fall back to
        /// GetLocalChangelog.
        /// </summary>
        public async Task<List<ChangelogRelease>?> GetRemoteChangelogAsync(CancellationToken ct = default)
        {
            // CheckForUpdateAsync ile AYNI aday sırası denenir.
            var urlsToTry = new List<string>();
            if (!string.IsNullOrWhiteSpace(_updateBaseUrl))
                urlsToTry.Add(_updateBaseUrl.TrimEnd('/') + "/");

            // Tries the sources one after another, not in parallel as the version check does.
            foreach (var baseUrl in urlsToTry.Distinct())
            {
                // Aday başına 5 sn ZAMAN AŞIMI; zaman aşımı → sonraki ADAYA geç.
                // DIŞ iptal (çağıran vazgeçti) → döngüden çık ve null dön.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each candidate gets its own 5-second window linked to the caller token, and the
                // source is disposed at the end of each iteration.
                attemptCts.CancelAfter(TimeSpan.FromSeconds(5));
                // A non-success status and an empty or missing release list both move on to the
                // next candidate.
                try
                {
                    var response = await _httpClient.GetAsync(baseUrl + "changelog.json", attemptCts.Token);
                    if (!response.IsSuccessStatusCode) continue;
                    var json = await response.Content.ReadAsStringAsync(attemptCts.Token);
                    var releases = JsonSerializer.Deserialize<ChangelogFile>(json)?.Releases;
                    if (releases is { Count: > 0 })
                        return releases;   // Boş liste geldiyse sıradakini de dene
                }
                catch when (!ct.IsCancellationRequested)
                {
                    // zaman aşımı/erişilemez → sonraki aday
                }
                catch
                {
                    // Reached only when the caller token is cancelled, thanks to the filter on the
                    // previous catch, so the loop stops at once.
                    break;             // Dış iptal — beklemeden çık
                }
            }
            // Also the result when no URL is configured.
            return null;   // Hiçbir adayda changelog alınamadı
        }

        /// <summary>
        /// Returns the full path of a verified update.zip, or null after a permission failure,
        /// three failed attempts or cancellation.
        /// </summary>
        public async Task<string?> DownloadUpdateAsync(string downloadUrl, IProgress<int>? progress = null, string? expectedChecksum = null, CancellationToken ct = default)
        {
            // Bozuk ortamda 40 MB indirip sessizce başarısız olmayalım:
            var izinHata = "";
            // The probe writes its own reason to update.log, so this method only returns null
            // without downloading anything.
            if (!KurulumKlasoruYazilabilirMi(out izinHata))
                return null;

            // Ağ arızasında (takılma / bağlantı kopması) en fazla 3 deneme, aralarında 3 sn
            // bekleme; her deneme kendi geçici dosyasını baştan indirir.
            int deneme = 1;
            // Attempts run as 1, 2, 3, with a 3-second pause after each of the first two, so a
            // failing download takes at most three tries.
            const int toplamDeneme = 3;
            while (true)
            {
                var sonuc = await IndirmeyiDeneAsync(downloadUrl, progress, expectedChecksum, deneme, ct);
                if (sonuc != null) return sonuc;
                // Caller cancellation ends the retries after the current attempt instead of
                // pausing again.
                if (deneme >= toplamDeneme || ct.IsCancellationRequested)
                {
                    Gunluk($"INDIRME: {deneme} denemede basarisiz — vazgecildi.");
                    return null;
                }
                Gunluk($"INDIRME: {deneme}. deneme basarisiz, yeniden deneniyor...");
                // Cancellation during the pause surfaces as an exception here and also returns
                // null.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
                catch { return null; }
                deneme++;
            }
        }

        /// <summary>Tek indirme denemesi — başarılı ise ZIP yolunu döner, başarısızsa null.</summary>
        private async Task<string?> IndirmeyiDeneAsync(string downloadUrl, IProgress<int>? progress, string? expectedChecksum, int deneme, CancellationToken ct)
        {
            try
            {
                // Deleting update_temp first means each attempt starts from an empty folder and
                // never resumes a partial file.
                var updateDir = Path.Combine(_appDir, "update_temp");
                if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
                Directory.CreateDirectory(updateDir);

                var zipPath = Path.Combine(updateDir, "update.zip");

                // ResponseHeadersRead lets the body stream to disk in 80 KB chunks instead of
                // being buffered in memory.
                using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();

                    // -1 when the server sends no Content-Length; then no intermediate progress is
                    // reported, only the final 100.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1;
                    await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                    // FileShare.None keeps other processes from opening the package while it is
                    // being written.
                    await using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                        totalRead += bytesRead;
                        // Example: 20,000,000 of 40,000,000 bytes reports (20,000,000 * 100) /
                        // 40,000,000 = 50; the long arithmetic keeps large sizes from overflowing
                        // before the division.
                        if (totalBytes > 0)
                            progress?.Report((int)(totalRead * 100 / totalBytes));
                    }

                    // Flushed inside the using block so that the file is complete and closed
                    // before the hash below reopens it.
                    await fileStream.FlushAsync(ct);
                }
                progress?.Report(100);

                // BÜTÜNLÜK DOĞRULAMASI: version.json'daki checksum varsa indirilen paketin
                // SHA-256 özeti onunla karşılaştırılır; uyuşmazsa paket silinir.
                if (!string.IsNullOrWhiteSpace(expectedChecksum))
                {
                    // The hash is taken after the file stream is disposed, so it reads exactly the
                    // bytes on disk.
                    var gerçekCheksum = ComputeSha256(zipPath);
                    // ComputeSha256 returns lowercase hex; the case-insensitive compare plus Trim
                    // still accepts an uppercase or padded value from version.json.
                    if (!string.Equals(gerçekCheksum, expectedChecksum.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Gunluk($"INDIRME: checksum UYUSMADI (deneme {deneme}) beklenen={expectedChecksum} gercek={gerçekCheksum}");
                        // A mismatched package is removed so that a later step cannot pick it up;
                        // the retry loop then downloads it again.
                        try { File.Delete(zipPath); } catch { }
                        return null;
                    }
                }

                Gunluk($"INDIRME: tamam (deneme {deneme}) {new FileInfo(zipPath).Length} bayt, checksum dogrulandi");
                return zipPath;
            }
            catch (Exception ex)
            {
                Gunluk($"INDIRME: HATA (deneme {deneme}) {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Dosyanın SHA-256 özetini (küçük harf hex) döndürür.</summary>
        public static string ComputeSha256(string filePath)
        {
            // Hashes the file as a stream, so large packages are not loaded into memory at once.
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }

        /// <summary>
        /// Expects a path returned by DownloadUpdateAsync; after it returns, shutdown has been
        /// requested and the script is waiting for this process to end.
        /// </summary>
        public void ApplyUpdate(string zipPath)
        {
            // İndirilen ZIP paketi, çalışan dosyaların ÜZERİNE YAZILMAZ: önce bu süreçten
            // BAĞIMSIZ çalışan cyrivia_updater.bat'ın kopyalayacağı bir staging klasörüne çıkarılır.
            var stagingDir = Path.Combine(_appDir, "update_staging");

            // Clearing staging first keeps files from an older package out of this copy; if the
            // folder is still locked after three tries, the exception reaches the caller before
            // anything is extracted.
            StagingKlasorunuSil(stagingDir);
            // Overwrite is enabled, so extraction also succeeds if the delete left nothing behind
            // yet the folder was recreated.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, stagingDir, true);
            Gunluk("UYGULA: paket staging'e cikarildi -> " + stagingDir);

            var resultFile = Path.Combine(_appDir, "update_result.json");
            var currentVer = GetCurrentVersion();
            // "pending" is written before the script starts, so if the script never finishes, the
            // next start sees pending and reports an interrupted update.
            File.WriteAllText(resultFile,
                $"{{\"previousVersion\":\"{currentVer}\",\"status\":\"pending\"}}");

            // A null target version leaves the version out of the script window title and logs it
            // as "?".
            StartUpdaterBatch(stagingDir, resultFile, currentVer, null);
        }

        /// <summary>
        /// Eski staging klasörünü "temiz başlangıç" prensibiyle siler; yarım kalmış bir kalıntı
        /// sıradaki kurulumu bozmasın.
        /// <para>
        /// Silme geçici bir "dosya kilitli" durumu (dosya indeksleyici, AV tarayıcı) verirse
        /// 700 ms arayla en fazla 3 kez dener; son denemedeki hata çağırana iletilir.
        /// </para>
        /// </summary>
        private static void StagingKlasorunuSil(string updateDir)
        {
            // A missing folder counts as already deleted.
            if (!Directory.Exists(updateDir)) return;
            // The exception filter catches only attempts 1 and 2, waiting 700 ms after each; a
            // failure on attempt 3 propagates, so the worst case adds about 1.4 seconds.
            for (int deneme = 1; ; deneme++)
            {
                try
                {
                    Directory.Delete(updateDir, true);
                    return;
                }
                catch (Exception ex) when (deneme < 3)
                {
                    Gunluk($"UYGULA: eski staging silinemedi (deneme {deneme}) {ex.GetType().Name} — yeniden deneniyor");
                    System.Threading.Thread.Sleep(700);
                }
            }
        }

        /// <summary>
        /// cyrivia_updater.bat'ı üretip başlatır ve uygulamayı kapatır. Betik UTF-8 (BOM'suz) + CRLF yazılır.
        /// </summary>
        private void StartUpdaterBatch(string updateDir, string resultFile, string currentVer, string? hedefSurum)
        {
            // Paths are built here and baked into the script as literals, because the script runs
            // after this process and its state are gone.
            var updaterPath = Path.Combine(_appDir, "cyrivia_updater.bat");
            var exePath = Path.Combine(_appDir, "CYRIVIA.Desktop.exe");
            var updateTemp = Path.Combine(_appDir, "update_temp");
            // Trailing separators are removed because robocopy reads a path ending in a backslash
            // right before a closing quote as an escaped quote.
            var appDirTrim = _appDir.TrimEnd('\\', '/');
            var updateDirTrim = updateDir.TrimEnd('\\', '/');
            // The script polls this PID to know when the files are no longer locked by this
            // process.
            var pid = Environment.ProcessId;
            var robocopyLog = Path.Combine(_appDir, "update_robocopy.log");
            var hedefGos = string.IsNullOrWhiteSpace(hedefSurum) ? "" : $" (v{hedefSurum})";

            // Script logic: it polls tasklist about once a second (ping -n 2) for up to 30 tries,
            // then force-kills the PID anyway and mirrors staging into the install folder. A
            // robocopy exit code of 8 or more is a real failure and gets one retry after about 4
            // seconds. Success also requires the exe and dll in the target, and the runtime host
            // DLLs when staging contains them. On failure it writes "failed", keeps staging for
            // the resume path, shows an alert and relaunches. On success it removes staging and
            // temp and relaunches. Doubled braces and quotes here produce literal JSON and batch
            // quotes.
            var batContent =
$@"@echo off
title CYRIVIA ERP Guncelleme
echo.
echo   CYRIVIA ERP guncelleniyor{hedefGos}, lutfen bekleyin...
echo   Bu pencereyi KAPATMAYIN.
echo.
set /a _tries=0
:waitloop
rem Surec kapandi mi? find bulamazsa errorlevel=1 olur.
tasklist /FI ""PID eq {pid}"" 2>nul | find ""{pid}"" >nul
if errorlevel 1 goto docopy
set /a _tries+=1
if %_tries% GEQ 30 goto docopy
rem ping = uyku. timeout, stdin yonlendirilmis/konsolsuz ortamda hata verip beklemeden doner.
ping -n 2 127.0.0.1 >nul 2>&1
goto waitloop
:docopy
rem Uygulama hala kapanmadiysa (OnExit takilmasi / 30sn asimi) ZORLA kapat; aksi halde
rem CYRIVIA.Desktop.dll/.exe (self-contained'de + ~400 runtime DLL) kilitli kalir, robocopy basarisiz olur.
taskkill /F /PID {pid} >nul 2>&1
ping -n 2 127.0.0.1 >nul 2>&1
robocopy ""{updateDirTrim}"" ""{appDirTrim}"" /E /R:10 /W:1 /NP /NFL /NDL /NJH /NJS /LOG:""{robocopyLog}"" >nul
set _rc=%ERRORLEVEL%
rem >=8 = gercek hata. Kilit (AV taramasi / ikinci ornek) GECICI olabilir -> ~4 sn bekleyip BIR KEZ daha dene.
if %_rc% GEQ 8 ping -n 5 127.0.0.1 >nul 2>&1
if %_rc% GEQ 8 robocopy ""{updateDirTrim}"" ""{appDirTrim}"" /E /R:15 /W:2 /NP /NFL /NDL /NJH /NJS /LOG+:""{robocopyLog}"" >nul
if %_rc% GEQ 8 set _rc=%ERRORLEVEL%
rem 🔴 KRITIK DOSYA DOGRULAMASI (self-contained brick korumasi): apphost+dll ZORUNLU. SC paketinde
rem (staging'de coreclr.dll varsa) hedefte de coreclr+hostfxr ZORUNLU — kismi kopya = acilamayan uygulama.
set _ok=1
if not exist ""{appDirTrim}\CYRIVIA.Desktop.exe"" set _ok=0
if not exist ""{appDirTrim}\CYRIVIA.Desktop.dll"" set _ok=0
if exist ""{updateDirTrim}\coreclr.dll"" if not exist ""{appDirTrim}\coreclr.dll"" set _ok=0
if exist ""{updateDirTrim}\hostfxr.dll"" if not exist ""{appDirTrim}\hostfxr.dll"" set _ok=0
if %_rc% GEQ 8 set _ok=0
if ""%_ok%""==""1"" goto _basari
rem --- BASARISIZLIK: staging BILEREK BIRAKILIR (acilista self-heal) + GORUNUR uyari (sessiz olu uygulama yerine) ---
echo {{""previousVersion"":""{currentVer}"",""status"":""failed"",""robocopyExit"":%_rc%,""waited"":%_tries%}} > ""{resultFile}""
rmdir /s /q ""{updateTemp}"" >nul 2>&1
mshta ""javascript:alert('CYRIVIA guncelleme tamamlanamadi (kod %_rc%). Acik ikinci CYRIVIA penceresi ya da antivirus dosyalari kilitlemis olabilir. Tum CYRIVIA pencerelerini kapatip uygulamayi yeniden acin; guncelleme kendini surdurur. Sorun surerse BT ile gorusun.');close();"" >nul 2>&1
start """" /D ""{appDirTrim}"" ""{exePath}""
del ""{updaterPath}"" >nul 2>&1
exit
:_basari
echo {{""previousVersion"":""{currentVer}"",""status"":""success"",""robocopyExit"":%_rc%,""waited"":%_tries%}} > ""{resultFile}""
rem Kopya BASARILI ise staging temizlenir.
rmdir /s /q ""{updateDirTrim}"" >nul 2>&1
rmdir /s /q ""{updateTemp}"" >nul 2>&1
start """" /D ""{appDirTrim}"" ""{exePath}""
del ""{updaterPath}"" >nul 2>&1
exit
".ReplaceLineEndings("\r\n");

            // Written without a BOM because cmd would read BOM bytes as part of the first command,
            // breaking "@echo off".
            File.WriteAllText(updaterPath, batContent, new UTF8Encoding(false));

            // UseShellExecute runs the script through its file association, so it runs as its own
            // process rather than as a child tied to this one.
            Process.Start(new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = _appDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            });

            Gunluk($"UYGULA: updater baslatildi (pid={pid}, v{currentVer} -> v{hedefSurum ?? "?"}) — uygulama kapaniyor");

            // Shutdown lets the application's exit handlers run; if the process is still alive 5
            // seconds later, Environment.Exit forces it down, and the script's 30-try limit and
            // taskkill serve as a further backstop.
            System.Windows.Application.Current.Shutdown();
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                try { Environment.Exit(0); } catch { }
            });
        }

        // ═══════════════════════════════════════════════════════════
        // Güncelleme Sonucu Kontrolü (Başlangıç)
        // ═══════════════════════════════════════════════════════════

        public static void CheckUpdateResultOnStartup()
        {
            // Static so it can run early at startup, before any service instance is created.
            var resultFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_result.json");
            if (!File.Exists(resultFile)) return;

            try
            {
                var json = File.ReadAllText(resultFile);
                // Deleted before parsing, so the outcome is reported only once even if showing it
                // fails.
                File.Delete(resultFile);

                using var doc = JsonDocument.Parse(json);
                var status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : null;
                var prevVer = doc.RootElement.TryGetProperty("previousVersion", out var p) ? p.GetString() : null;
                var currentVer = GetCurrentVersion();
                var rcEl = doc.RootElement.TryGetProperty("robocopyExit", out var r) ? r : default;
                // A missing property leaves a default JsonElement, whose ValueKind is Undefined,
                // so the code prints as "-".
                var rc = rcEl.ValueKind != JsonValueKind.Undefined ? rcEl.ToString() : "-";

                // Hayatta kalma sinyali: status 'success' olmasa da sürüm değiştiyse güncelleme başarılıdır.
                var surumDegisti = !string.IsNullOrWhiteSpace(prevVer) && !string.Equals(prevVer, currentVer, StringComparison.Ordinal);
                // Example: status "pending" with previous v2.17.0 and current v2.18.0 is logged
                // and shown as successful, because the files clearly changed.
                Gunluk($"SONUC: status={status ?? "(yok)"} robocopy={rc} onceki=v{prevVer} simdiki=v{currentVer} " +
                    $"=> {(status == "success" || surumDegisti ? "BASARILI" : "BASARISIZ")}");

                if (status == "success" || surumDegisti)
                {
                    System.Windows.MessageBox.Show(
                        $"Güncelleme başarıyla tamamlandı!\n\n" +
                        $"Önceki sürüm: v{prevVer}\n" +
                        $"Yeni sürüm: v{currentVer}",
                        "Güncelleme Başarılı", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    // Yarım kalmış güncelleme (staging yerine yazılmadı) → uygulama
                    // güncellemeyi kendisi tamamlamayı önerebilsin.
                    var stagingVar = Directory.Exists(Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "update_staging"));
                    // "failed" comes only from the script and carries a robocopy code; any other
                    // status, including "pending", means the script did not reach its result step.
                    var neden = status == "failed"
                        ? "Dosyalar kopyalanamadı (robocopy kodu: " + rc + ")."
                        : "Güncelleme işlemi yarıda kesildi (kopyalama adımı tamamlanmadı).";
                    System.Windows.MessageBox.Show(
                        "Güncelleme TAMAMLANAMADI.\n\n" +
                        neden + "\nSürüm hâlâ: v" + currentVer + "\n\n" +
                        (stagingVar
                            ? "İndirilen dosyalar duruyor — uygulama birazdan güncellemeyi kendisi tamamlamayı önerecek.\n\n"
                            : "") +
                        "Sorun sürerse: uygulamayı yönetici olarak çalıştırıp güncellemeyi tekrar deneyin; " +
                        "kurulum klasöründeki 'update_robocopy.log' dosyası ayrıntıyı içerir.",
                        "Güncelleme Başarısız", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            catch
            {
                // A malformed file is removed so it does not trigger the same error at every
                // start.
                try { File.Delete(resultFile); } catch { }
            }
        }

        /// <summary>
        /// Yarım kalmış güncelleme kurtarma: update_staging'de mevcut sürümden yeni, eksiksiz
        /// (dll + exe) bir paket varsa onun sürümünü döndürür.
        /// </summary>
        /// <returns>Staging dizinindeki (CYRIVIA.Desktop.dll dosya sürümü) sürüm; yoksa null.</returns>
        public string? GetStagedUpdateVersion()
        {
            // Any error in reading the folder or the version info yields null, so the resume offer
            // is skipped rather than failing startup.
            try
            {
                var stagingDir = Path.Combine(_appDir, "update_staging");
                if (!Directory.Exists(stagingDir)) return null;
                var dll = Path.Combine(stagingDir, "CYRIVIA.Desktop.dll");
                var exe = Path.Combine(stagingDir, "CYRIVIA.Desktop.exe");
                // Both files must be present, matching the script's own check; a package without
                // them is never offered.
                if (!File.Exists(dll) || !File.Exists(exe)) return null;   // eksik/bozuk paket = mevcut bırakılır

                var fv = FileVersionInfo.GetVersionInfo(dll).FileVersion;
                if (string.IsNullOrWhiteSpace(fv)) return null;
                var stagingV = ParseVersion(fv);                          // ör. 2.17.0.0 (4 hane)
                var currentV = ParseVersion(GetCurrentVersion());         // 3 hane, ör. 2.17.0
                if (new Version(stagingV.Major, stagingV.Minor, Math.Max(stagingV.Build, 0)) <= currentV)
                    return null;                                          // Aynı/geride — devam edilecek paket yok

                // Returns three components to match GetCurrentVersion's format in the dialog.
                return $"{stagingV.Major}.{stagingV.Minor}.{stagingV.Build}";
            }
            catch { return null; }
        }

        /// <summary>Yarım kalmış staging paketini updater üzerinden başlatır (ApplyUpdate ile aynı BAT akışı).</summary>
        public void ResumeStagedUpdate()
        {
            // Reuses the staging folder as is; nothing is downloaded or extracted again.
            var stagingDir = Path.Combine(_appDir, "update_staging");
            var resultFile = Path.Combine(_appDir, "update_result.json");
            var currentVer = GetCurrentVersion();

            // Marked pending for the same reason as in ApplyUpdate, so an interrupted resume is
            // reported at the next start.
            File.WriteAllText(resultFile,
                $"{{\"previousVersion\":\"{currentVer}\",\"status\":\"pending\"}}");

            // Looks up the staged version again only to label the script window and the log.
            StartUpdaterBatch(stagingDir, resultFile, currentVer, GetStagedUpdateVersion());
        }

        /// <summary>
        /// Açılışta: indirilmiş ama uygulanmamış bir staging paketi varsa kullanıcıya SOR.
        /// true dönerse updater başlatıldı ve çağıran uygulamayı kapatmalı; false dönerse normal
        /// açılış devam eder. Aynı paket için en fazla 3 deneme yapılır (resume_attempts.txt sayacı).
        /// </summary>
        public bool TryResumeStagedUpdate()
        {
            // Null also covers staged packages that are not newer than the running version, so
            // those are never offered.
            var initialStagedV = GetStagedUpdateVersion();
            if (initialStagedV == null) return false;
            // The counter lives inside update_staging, so a successful copy (which deletes
            // staging) or a new ApplyUpdate resets it, while a failed copy keeps it.
            var resumeAttemptsFile = Path.Combine(_appDir, "update_staging", "resume_attempts.txt");
            var resumeAttempts = 0;

            try
            {
                if (File.Exists(resumeAttemptsFile))
                {
                    var resumeText = File.ReadAllText(resumeAttemptsFile).Trim();
                    // Unreadable or non-numeric content leaves the count at 0.
                    int.TryParse(resumeText, out resumeAttempts);
                }
            }
            catch { }
            // After three resumes of the same package the app starts normally and stops asking.
            if (resumeAttempts >= 3) return false;

            var soru = System.Windows.MessageBox.Show(
                "Önceki güncelleme tamamlanamamış.\n\n" +
                $"İndirilmiş sürüm: v{initialStagedV}\n" +
                $"Çalışan sürüm  : v{GetCurrentVersion()}\n\n" +
                "Güncelleme şimdi tamamlansın mı? (Uygulama kapanıp yeniden açılacak; yeniden indirme YAPILMAZ.)",
                "Yarım Kalmış Güncelleme", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            // Any answer other than Yes, including closing the dialog, continues normal startup.
            if (soru != System.Windows.MessageBoxResult.Yes) return false;

            // Sayacı updater başlatılmadan ÖNCE artır.
            try { File.WriteAllText(resumeAttemptsFile, (resumeAttempts + 1).ToString()); }
            catch { }

            try
            {
                // On success shutdown has already been requested, so the caller should only stop
                // its own startup work.
                ResumeStagedUpdate();
                return true;
            }
            catch (Exception ex)
            {
                // Failures are caught here, for example when writing the result or script file, so
                // startup continues on the current version.
                Gunluk("KURTARMA: basarisiz -> " + ex.GetType().Name + ": " + ex.Message);
                System.Windows.MessageBox.Show(
                    "Güncelleme tamamlanamadı: " + ex.Message +
                    "\n\nUygulama mevcut sürümle açılmaya devam edecek.",
                    "Güncelleme Hatası", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Any unparseable string, including null, falls back to 1.0.0, so comparisons never throw.
        /// </summary>
        private static Version ParseVersion(string versionStr)
            => Version.TryParse(versionStr, out var v) ? v : new Version(1, 0, 0);
    }
}
