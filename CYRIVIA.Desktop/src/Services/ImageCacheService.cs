using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services;

/// <summary>Local copies of the product images, so lists and dialogs show them without the network.</summary>
public interface IImageCacheService
{
    /// <summary>The local file of the image: the URL itself when it is a local file, else the
    /// cached copy; null when there is none yet.</summary>
    string? GetLocalPath(string? imageUrl);

    /// <summary>Downloads every product image that has no local copy yet.</summary>
    Task SyncAllAsync();
}

public class ImageCacheService : IImageCacheService
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRIVIA", "ImageCache");

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly HttpClient _http;

    public ImageCacheService(IDbContextFactory<CyriviaDbContext> contextFactory, HttpClient http)
    {
        _contextFactory = contextFactory;
        _http = http;
    }

    public string? GetLocalPath(string? imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl)) return null;
        if (!IsRemote(imageUrl)) return File.Exists(imageUrl) ? Path.GetFullPath(imageUrl) : null;
        var path = CachePath(imageUrl);
        return File.Exists(path) ? path : null;
    }

    public async Task SyncAllAsync()
    {
        List<string> urls;
        await using (var context = await _contextFactory.CreateDbContextAsync())
        {
            urls = await context.Products.AsNoTracking()
                .Where(p => p.ImageUrl != null && p.ImageUrl != "")
                .Select(p => p.ImageUrl!)
                .Distinct()
                .ToListAsync();
        }

        Directory.CreateDirectory(CacheDir);
        foreach (var url in urls.Where(IsRemote))
        {
            var path = CachePath(url);
            if (File.Exists(path)) continue;
            try
            {
                var bytes = await _http.GetByteArrayAsync(url);
                // Written under a temporary name first, so a half-written file is never taken for a copy.
                var tmp = path + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes);
                File.Move(tmp, path, overwrite: true);
            }
            catch
            {
                // One unreachable image does not stop the others.
            }
        }
    }

    private static bool IsRemote(string url)
        => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The cache file of a URL: its SHA-1 in hex, with the URL's file extension.</summary>
    private static string CachePath(string url)
    {
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
        return Path.Combine(CacheDir, hash + ext);
    }
}
