/*
 * Connection diagnostics that POST a JSON "TestConnection" request to an integration API endpoint
 * and return a readable multi-line report. They report errors as text in the result and do not
 * throw them. The first method logs the URL, the masked request, the status and the body, then
 * reads the IsSucceeded and Message fields, with separate catches for request errors, timeouts and
 * other failures. The second targets a test host with a shorter report and a single catch-all.
 * Each call creates and disposes its own HttpClient.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CYRIVIA.Desktop.Services;

public static class TestGartevia
{
    public static async Task<string> TestConnectionDirectAsync()
    {
        var result = new StringBuilder();
        result.AppendLine("=== Gartevia API Bağlantı Testi ===");
        result.AppendLine();

        var url = "https://efatura.gartevia.com.tr/api/BasicIntegrationApi";
        var username = "YOUR_USERNAME";
        var password = "YOUR_PASSWORD";

        result.AppendLine($"URL: {url}");
        result.AppendLine($"Username: {username}");
        // Only asterisks of the same length are written. Example: an 8-character password shows as
        // "********".
        result.AppendLine($"Password: {new string('*', password.Length)}");
        result.AppendLine();

        try
        {
            using var handler = new HttpClientHandler();
            using var client = new HttpClient(handler);
            // BaseAddress is the full endpoint, so PostAsync("") posts to exactly this URL.
            client.BaseAddress = new Uri(url);
            // A request that exceeds 30 seconds surfaces as the TaskCanceledException caught
            // below.
            client.Timeout = TimeSpan.FromSeconds(30);

            // The anonymous property names are already camelCase, so the body reads
            // {"method":"TestConnection","authentication":{"userName":…,"password":…}}.
            var requestBody = JsonSerializer.Serialize(new
            {
                method = "TestConnection",
                authentication = new
                {
                    userName = username,
                    password = password
                }
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

            // Replace masks every occurrence of the password text in the logged body.
            result.AppendLine($"Request Body: {requestBody.Replace(password, new string('*', password.Length))}");
            result.AppendLine();

            var content = new StringContent(requestBody, Encoding.UTF8, "application/json");

            result.AppendLine("Sending POST request...");
            var response = await client.PostAsync("", content);

            // Shows both the name and the number, for example "OK (200)".
            result.AppendLine($"Response Status: {response.StatusCode} ({(int)response.StatusCode})");

            // The body is read and logged whatever the status code.
            var responseBody = await response.Content.ReadAsStringAsync();
            result.AppendLine($"Response Body: {responseBody}");
            result.AppendLine();

            if (response.IsSuccessStatusCode)
            {
                result.AppendLine("✓ HTTP bağlantısı başarılı!");

                try
                {
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;
                    // Accepts either PascalCase or camelCase field names.
                    if (root.TryGetProperty("IsSucceeded", out var isSucceeded) || root.TryGetProperty("isSucceeded", out isSucceeded))
                    {
                        // A non-boolean value makes GetBoolean throw InvalidOperationException.
                        // That is not a JsonException, so the outer general catch reports it.
                        if (isSucceeded.GetBoolean())
                            result.AppendLine("✓ API bağlantısı başarılı (IsSucceeded = true)");
                        else
                        {
                            result.AppendLine("✗ API yanıtı: IsSucceeded = false");
                            if (root.TryGetProperty("Message", out var message) || root.TryGetProperty("message", out message))
                                result.AppendLine($"  Mesaj: {message.GetString()}");
                        }
                    }
                }
                catch (JsonException)
                {
                    // A 2xx body that is not JSON ends up here, after the HTTP success line has
                    // been written.
                    result.AppendLine("Response JSON parse edilemedi");
                }
            }
            else
            {
                result.AppendLine($"✗ HTTP hatası: {response.StatusCode}");
            }
        }
        catch (HttpRequestException ex)
        {
            result.AppendLine($"✗ HTTP İstek Hatası: {ex.Message}");
            // The inner exception usually carries the underlying socket or TLS reason.
            if (ex.InnerException != null)
                result.AppendLine($"  Inner: {ex.InnerException.Message}");
        }
        catch (TaskCanceledException)
        {
            // This catch must come before the general Exception catch, or timeouts would be
            // reported as general errors.
            result.AppendLine("✗ Zaman aşımı (Timeout)");
        }
        catch (Exception ex)
        {
            result.AppendLine($"✗ Genel Hata: {ex.GetType().Name}");
            result.AppendLine($"  Mesaj: {ex.Message}");
        }

        return result.ToString();
    }

    /// <summary>
    /// Same request shape against the test host. The password is not echoed in the header, the
    /// IsSucceeded field is not read, and every failure, including a timeout, becomes one "Hata"
    /// line.
    /// </summary>
    public static async Task<string> TestConnectionTestEnvAsync()
    {
        var result = new StringBuilder();
        result.AppendLine("=== Gartevia TEST API Bağlantı Testi ===");
        result.AppendLine();

        var url = "https://efatura-test.gartevia.com.tr/api/BasicIntegrationApi";
        var username = "YOUR_TEST_USERNAME";
        var password = "YOUR_TEST_PASSWORD";

        result.AppendLine($"URL: {url}");
        result.AppendLine($"Username: {username}");
        result.AppendLine();

        try
        {
            using var handler = new HttpClientHandler();
            using var client = new HttpClient(handler);
            client.BaseAddress = new Uri(url);
            client.Timeout = TimeSpan.FromSeconds(30);

            var requestBody = JsonSerializer.Serialize(new
            {
                method = "TestConnection",
                authentication = new
                {
                    userName = username,
                    password = password
                }
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

            result.AppendLine($"Request Body: {requestBody.Replace(password, new string('*', password.Length))}");

            var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var response = await client.PostAsync("", content);

            result.AppendLine($"Response Status: {response.StatusCode}");

            var responseBody = await response.Content.ReadAsStringAsync();
            result.AppendLine($"Response Body: {responseBody}");

            // A failing status adds no line beyond the status itself.
            if (response.IsSuccessStatusCode)
            {
                result.AppendLine("✓ TEST ortamı bağlantısı başarılı!");
            }
        }
        catch (Exception ex)
        {
            result.AppendLine($"✗ Hata: {ex.Message}");
        }

        return result.ToString();
    }
}
