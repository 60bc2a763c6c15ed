/*
 * Wraps one HttpClient that talks to a JSON REST API. The base address is read once from
 * appsettings.json when the client is built. GirisAsync posts the credentials and keeps the
 * returned access and refresh tokens in fields. GetAsync, PostAsync and IndirMetinAsync send the
 * access token as a Bearer header; on a first 401 they call TokeniYenileAsync, which swaps both
 * tokens under a semaphore, and then retry once. Every failure becomes an ApiSonucW result whose
 * Turkish message is also kept in SonHata, shared state that the last call overwrites. CikisAsync
 * posts the refresh token to the logout endpoint and then clears the local session.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CYRIVIA.Desktop.Services.Api;

/// <summary>
/// CYRIVIA API istemcisi — WPF (Desktop) sürümü.
///
/// Tokenlar bellekte tutulur; çıkışta temizlenir.
///
/// Adres: appsettings.json'daki "ApiUrl".
/// </summary>
public class CyriviaApiClientWpf
{
    /// <summary>
    /// The 15-second limit covers every call, including login and refresh. When it runs out
    /// HttpClient throws TaskCanceledException, and AgHatasiMetni reports that as the timeout
    /// message.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// With a count of one, only one refresh request runs at a time, so several requests that get
    /// 401 together do not each post the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _yenilemeKilidi = new(1, 1);

    /// <summary>
    /// Web defaults make property matching case-insensitive when reading, so
    /// TokenYanitiW.AccessToken also binds "accessToken". The snake_case names of the anonymous
    /// bodies are written unchanged, because camelCase only lowers their first letter, which is
    /// already lowercase.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new(JsonSerializerDefaults.Web);

    // Tabana giden yol: appsettings.json'daki "ApiUrl" (yoksa boş; hiçbir adrese gidilmez).
    private string _tabanAdres = "";

    /// <summary>
    /// Login and a successful refresh set this; logout and a failed refresh clear it. OturumVar
    /// depends only on this field.
    /// </summary>
    private string? _erisimTokeni;
    /// <summary>
    /// Sent to the refresh and logout endpoints. Each refresh replaces it with whatever the server
    /// returns; if that is null, later 401s can no longer be recovered.
    /// </summary>
    private string? _yenilemeTokeni;

    /// <summary>
    /// Uygulama dizinindeki appsettings.json'da "ApiUrl" verilmişse istemci yalnız o adrese gider.
    /// </summary>
    public CyriviaApiClientWpf()
    {
        // A file that is not valid JSON is caught here and leaves _tabanAdres empty, just as a
        // missing file or a missing or blank ApiUrl does.
        try
        {
            var ayarDosyasi = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (!System.IO.File.Exists(ayarDosyasi)) return;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(ayarDosyasi));
            if (doc.RootElement.TryGetProperty("ApiUrl", out var url) && !string.IsNullOrWhiteSpace(url.GetString()))
            {
                // Stored as written. Url strips trailing slashes later, so a base address with or
                // without a final "/" builds the same request paths.
                _tabanAdres = url.GetString()!;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>Bu istemci bir aktif API oturumu taşıyor mu (giriş yapıldı)?</summary>
    public bool OturumVar => !string.IsNullOrEmpty(_erisimTokeni);

    /// <summary>Son hata metni (sıradan kullanıcıya gösterilebilir, Türkçe).</summary>
    public string? SonHata { get; private set; }

    /// <summary>Oturum kullanıcısı (ekranda gösterim için).</summary>
    public string? OturumKullanicisi { get; private set; }

    // ─────────────────────────────────────────────────────────────
    // AUTH
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Şifreyle API oturumu kurar. Hata Türkçe metin olarak <see cref="SonHata"/>'e yazılır.
    /// </summary>
    public async Task<ApiSonucW<bool>> GirisAsync(string kullaniciAdi, string parola, CancellationToken ct = default)
    {
        // Cleared first so that SonHata only describes this attempt; after a successful login it
        // stays null.
        SonHata = null;
        if (_tabanAdres.Length == 0)
            return ApiSonucW<bool>.Basarisiz(SonHata = "API adresi ayarlanmamış (appsettings.json: ApiUrl).", 0);
        try
        {
            string surum = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
            if (surum.Length > 30)
            {
                surum = surum[..30];
            }
            // Alan SIRASI önemli: account_code, password, totp_code, cihaz_adi,
            // cihaz_turu, client_nonce?, istemci_surumu.
            var yanit = await _http.PostAsJsonAsync(Url("api/v1/auth/login"),
                new
                {
                    account_code = kullaniciAdi,
                    password = parola,
                    totp_code = (string?)null,
                    cihaz_adi = RuntimeInformation.OSDescription,
                    cihaz_turu = Environment.MachineName,
                    client_nonce = (string?)null,
                    istemci_surumu = surum
                }, ct);

            // On an error status the existing tokens are left as they were, and the HTTP status
            // code is passed on to the caller.
            if (!yanit.IsSuccessStatusCode)
            {
                SonHata = await HataMetniAsync(yanit);
                return ApiSonucW<bool>.Basarisiz(SonHata, (int)yanit.StatusCode);
            }

            // A successful response whose body is not valid JSON throws and ends in the catch
            // below with status 0. A body that parses but has no access token is reported here
            // with the success status code.
            var tokenlar = await yanit.Content.ReadFromJsonAsync<TokenYanitiW>(Secenekler, ct);
            if (tokenlar is null || string.IsNullOrEmpty(tokenlar.AccessToken))
            {
                SonHata = "Sunucu geçersiz yanıt döndü.";
                return ApiSonucW<bool>.Basarisiz(SonHata, (int)yanit.StatusCode);
            }

            _erisimTokeni = tokenlar.AccessToken;
            _yenilemeTokeni = tokenlar.RefreshToken;
            // The name is kept exactly as typed, only for display.
            OturumKullanicisi = kullaniciAdi;
            return ApiSonucW<bool>.Basarili(true);
        }
        catch (Exception ex)
        {
            // Caller cancellation lands here too and is reported as a timeout, because it is also
            // a TaskCanceledException.
            SonHata = AgHatasiMetni(ex);
            return ApiSonucW<bool>.Basarisiz(SonHata, 0);
        }
    }

    /// <summary>Sunucudaki oturumu kapatır (yenileme tokeni iptal) ve yerel durumu temizler.</summary>
    public async Task CikisAsync(CancellationToken ct = default)
    {
        try
        {
            // With no refresh token nothing is sent to the server, and only the local state is
            // cleared.
            if (!string.IsNullOrEmpty(_yenilemeTokeni))
            {
                await _http.PostAsJsonAsync(Url("api/v1/auth/logout"),
                    new { refresh_token = _yenilemeTokeni }, ct);
            }
        }
        catch
        {
            // Ağ hatası çıkış akışını bozmasın — yerel tokenlar zaten silinecek.
        }

        // The logout response status is never checked, so these lines run whether the server
        // accepted the logout or not.
        _erisimTokeni = null;
        _yenilemeTokeni = null;
        OturumKullanicisi = null;
    }

    // ─────────────────────────────────────────────────────────────
    // GENEL ISTEMLER
    // ─────────────────────────────────────────────────────────────

    /// <summary>GET /api/v1/{yol}. JSON gövde <typeparamref name="T"/> tipine serileştirilir.</summary>
    public Task<ApiSonucW<T>> GetAsync<T>(string yol, CancellationToken ct = default)
        => GonderAsync<T>(() => new HttpRequestMessage(HttpMethod.Get, Url(yol)), ct);

    /// <summary>POST /api/v1/{yol} JSON gövde ile.</summary>
    public Task<ApiSonucW<T>> PostAsync<T>(string yol, object? govde = null, CancellationToken ct = default)
        => GonderAsync<T>(() =>
        {
            // GonderAsync calls this factory once per attempt. A sent HttpRequestMessage cannot be
            // sent again, so the retry needs a new request and new content.
            var istek = new HttpRequestMessage(HttpMethod.Post, Url(yol));
            if (govde is not null)
            {
                // A null body sends the POST with no content at all.
                istek.Content = JsonContent.Create(govde, options: Secenekler);
            }
            return istek;
        }, ct);

    /// <summary>
    /// Ham metin GET (dosya indirme). 401'de JSON uçlarıyla AYNI yolu izler:
    /// tek seferlik yenile + tekrar dene.
    /// </summary>
    public async Task<ApiSonucW<string>> IndirMetinAsync(string yol, CancellationToken ct = default)
    {
        SonHata = null;
        // At most two passes: pass 0 is the first try and pass 1 is the retry after a refresh. A
        // 401 on pass 1 goes to the general error branch and gets HataMetniAsync's message.
        for (int deneme = 0; deneme < 2; deneme++)
        {
            HttpResponseMessage? yanit = null;
            try
            {
                using var istek = new HttpRequestMessage(HttpMethod.Get, Url(yol));
                if (!string.IsNullOrEmpty(_erisimTokeni))
                {
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _erisimTokeni);
                }

                yanit = await _http.SendAsync(istek, ct);

                // Süresi dolmuş token → sessizce tek kez yenile ve tekrar dene.
                if (yanit.StatusCode == HttpStatusCode.Unauthorized && deneme == 0)
                {
                    // The 401 response is disposed before waiting on the refresh. The finally
                    // block disposes it again, which HttpResponseMessage allows.
                    yanit.Dispose();
                    if (await TokeniYenileAsync(ct))
                    {
                        continue;
                    }
                    // Only the access token is cleared, so OturumVar turns false. The refresh
                    // token and OturumKullanicisi stay set.
                    SonHata = "API oturumu sona erdi. Yeniden bağlanın.";
                    _erisimTokeni = null;
                    return ApiSonucW<string>.Basarisiz(SonHata, (int)HttpStatusCode.Unauthorized);
                }

                if (!yanit.IsSuccessStatusCode)
                {
                    SonHata = await HataMetniAsync(yanit);
                    return ApiSonucW<string>.Basarisiz(SonHata, (int)yanit.StatusCode);
                }

                // The body is returned as text, without JSON parsing.
                return ApiSonucW<string>.Basarili(await yanit.Content.ReadAsStringAsync(ct));
            }
            catch (Exception ex)
            {
                SonHata = AgHatasiMetni(ex);
                return ApiSonucW<string>.Basarisiz(SonHata, 0);
            }
            finally
            {
                yanit?.Dispose();
            }
        }
        return ApiSonucW<string>.Basarisiz(SonHata ?? "İstek tamamlanamadı.", 0);
    }

    private async Task<ApiSonucW<T>> GonderAsync<T>(Func<HttpRequestMessage> kur, CancellationToken ct)
    {
        SonHata = null;
        for (int deneme = 0; deneme < 2; deneme++)
        {
            HttpResponseMessage? yanit = null;
            try
            {
                // The request is built fresh on each pass by the caller's factory, and the using
                // disposes it when the pass ends.
                using var istek = kur();
                if (!string.IsNullOrEmpty(_erisimTokeni))
                {
                    istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _erisimTokeni);
                }

                yanit = await _http.SendAsync(istek, ct);

                // Süresi dolmuş token → sessizce tek kez yenile ve isteği tekrarla.
                if (yanit.StatusCode == HttpStatusCode.Unauthorized && deneme == 0)
                {
                    yanit.Dispose();
                    if (await TokeniYenileAsync(ct))
                    {
                        continue; // Taze tokenla tekrar dene.
                    }
                    SonHata = "API oturumu sona erdi. Yeniden bağlanın.";
                    _erisimTokeni = null;
                    return ApiSonucW<T>.Basarisiz(SonHata, (int)HttpStatusCode.Unauthorized);
                }

                if (!yanit.IsSuccessStatusCode)
                {
                    SonHata = await HataMetniAsync(yanit);
                    return ApiSonucW<T>.Basarisiz(SonHata, (int)yanit.StatusCode);
                }

                // A success body that is not JSON for T, such as an empty body, throws and is
                // reported through the catch with status 0. A literal JSON null gives a success
                // result with a default Veri.
                var veri = await yanit.Content.ReadFromJsonAsync<T>(Secenekler, ct);
                return ApiSonucW<T>.Basarili(veri!);
            }
            catch (Exception ex)
            {
                SonHata = AgHatasiMetni(ex);
                return ApiSonucW<T>.Basarisiz(SonHata, 0);
            }
            finally
            {
                yanit?.Dispose();
            }
        }
        return ApiSonucW<T>.Basarisiz(SonHata ?? "İstek tamamlanamadı.", 0);
    }

    private async Task<bool> TokeniYenileAsync(CancellationToken ct)
    {
        // A quick check that skips waiting on the semaphore when there is nothing to refresh with.
        if (string.IsNullOrEmpty(_yenilemeTokeni))
        {
            return false;
        }

        // The wait sits outside the try. A cancelled wait never took the semaphore, so it must not
        // reach the Release in the finally block.
        await _yenilemeKilidi.WaitAsync(ct);
        try
        {
            // Read again under the lock, because the caller that held it may have replaced or
            // cleared the token in the meantime.
            var yenilemeTokeni = _yenilemeTokeni;
            if (string.IsNullOrEmpty(yenilemeTokeni))
            {
                return false;
            }

            // No Authorization header is added here; the refresh token in the body is the only
            // credential sent.
            using var istek = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/auth/refresh"))
            {
                Content = JsonContent.Create(new { refresh_token = yenilemeTokeni, client_nonce = (string?)null }, options: Secenekler)
            };
            using var yanit = await _http.SendAsync(istek, ct);
            // Any non-2xx status means the refresh failed, and the caller then reports that the
            // session has expired.
            if (!yanit.IsSuccessStatusCode)
            {
                return false;
            }

            var tokenlar = await yanit.Content.ReadFromJsonAsync<TokenYanitiW>(Secenekler, ct);
            if (tokenlar is null || string.IsNullOrEmpty(tokenlar.AccessToken))
            {
                return false;
            }

            _erisimTokeni = tokenlar.AccessToken;
            // Both tokens are replaced together, so the old refresh token is not sent again.
            _yenilemeTokeni = tokenlar.RefreshToken;
            return true;
        }
        catch
        {
            // Network errors and cancellation alike return false. The caller then treats the
            // session as expired and clears the access token.
            return false;
        }
        finally
        {
            _yenilemeKilidi.Release();
        }
    }

    /// <summary>
    /// Joins with exactly one slash. For example, a base ending in "/" with the path "/api/v1/x"
    /// gives base + "/api/v1/x".
    /// </summary>
    private string Url(string yol) => _tabanAdres.TrimEnd('/') + "/" + yol.TrimStart('/');

    private static async Task<string> HataMetniAsync(HttpResponseMessage yanit)
    {
        // Hata zarfı: "error" kısa kod, "mesaj" Türkçe açıklama.
        ApiHatasiW? hata = null;
        try
        {
            // The body is read without a cancellation token. A body that is not JSON throws and
            // falls to the status-based text below.
            hata = await yanit.Content.ReadFromJsonAsync<ApiHatasiW>(Secenekler);
            if (!string.IsNullOrWhiteSpace(hata?.Aciklama))
            {
                return hata!.Aciklama!;
            }
        }
        catch
        {
            // Hata gövdesi JSON değilse yerel mesaja düş.
        }

        // Any other status shows its number; for example, 500 gives "Sunucu hatası (500).".
        return yanit.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "API oturumu geçersiz.",
            HttpStatusCode.Forbidden => "Bu işlem için yetkiniz yok (SYS.SERVER.*).",
            HttpStatusCode.NotFound => "Uç bulunamadı (API sürümü eski olabilir).",
            HttpStatusCode.Conflict => "Bu işlem zaten sürüyor.",
            _ => $"Sunucu hatası ({(int)yanit.StatusCode})."
        };
    }

    /// <summary>
    /// The order matters: timeout and caller cancellation share the first message, connection
    /// failures get the second, and any other exception, such as a JSON error, shows its own
    /// message.
    /// </summary>
    private static string AgHatasiMetni(Exception ex) => ex switch
    {
        TaskCanceledException => "API yanıt vermedi (zaman aşımı).",
        HttpRequestException => "API'ye ulaşılamıyor (ağ/DNS).",
        _ => "Bağlantı hatası: " + ex.Message
    };
}

/// <summary>REST yanıt sarmalayıcısı.</summary>
public class ApiSonucW<T>
{
    public bool BasariliMi { get; init; }
    public T? Veri { get; init; }
    public string? Hata { get; init; }
    public int DurumKodu { get; init; }

    /// <summary>
    /// A success always carries 200, whatever 2xx code the server actually sent.
    /// </summary>
    public static ApiSonucW<T> Basarili(T veri) => new() { BasariliMi = true, Veri = veri, DurumKodu = 200 };
    /// <summary>
    /// The callers pass 0 when no HTTP response was received, as on network errors or exceptions.
    /// </summary>
    public static ApiSonucW<T> Basarisiz(string hata, int kod) => new() { BasariliMi = false, Hata = hata, DurumKodu = kod };
}

/// <summary>API hata zarfı.</summary>
public class ApiHatasiW
{
    // "error" (kısa kod) + "mesaj" (Türkçe açıklama).
    public string? Error { get; set; }
    public string? Mesaj { get; set; }
    /// <summary>
    /// The Turkish "mesaj" text wins when it is present; otherwise the short "error" code is shown,
    /// and null when both are blank.
    /// </summary>
    public string? Aciklama => string.IsNullOrWhiteSpace(Mesaj) ? Error : Mesaj;
}

/// <summary>Login / Refresh yanıtı.</summary>
public class TokenYanitiW
{
    /// <summary>
    /// Defaults to an empty string, so a response without this property fails the IsNullOrEmpty
    /// checks in login and refresh.
    /// </summary>
    public string AccessToken { get; set; } = "";

    public string? RefreshToken { get; set; }
}
