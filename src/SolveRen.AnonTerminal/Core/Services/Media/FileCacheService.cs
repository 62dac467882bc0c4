/*
 * Downloads a file by URL once and then serves it from a "cache" folder under the application base
 * directory. The folder is created in the constructor. GetOrDownloadAsync returns the local path,
 * or null when the URL is empty, has no file name or cannot be fetched.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace SolveRen.AnonTerminal.Core.Services.Media;

public class FileCacheService
{
    private readonly HttpClient _httpClient;
    private readonly string _cacheDir;
    private readonly ILogger _logger = Log.ForContext<FileCacheService>();

    public FileCacheService()
    {
        // A single client per service, with a 30-second limit on each download.
        _httpClient = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        _cacheDir = Path.Combine(AppContext.BaseDirectory, "cache");
        if (!Directory.Exists(_cacheDir)) Directory.CreateDirectory(_cacheDir);
    }

    public async Task<string?> GetOrDownloadAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            var uri = new Uri(url);
            // Only the last path segment names the cached file, so a URL whose path is
            // /media/beep.wav maps to beep.wav, and the host and query are ignored. A path ending
            // in "/" gives an empty name and returns null.
            var fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            var localPath = Path.Combine(_cacheDir, fileName);
            // An existing file is reused as is, with no check of its size, age or contents.
            if (File.Exists(localPath)) return localPath;

            var bytes = await _httpClient.GetByteArrayAsync(uri);
            // The whole body is held in memory and written only after it has fully arrived, so a
            // failed download creates no file.
            await File.WriteAllBytesAsync(localPath, bytes);
            _logger.Debug("Dosya indirildi: {FileName} ({Size} byte)", fileName, bytes.Length);
            return localPath;
        }
        catch (Exception ex) { _logger.Warning(ex, "Dosya indirilemedi: {Url}", url); return null; }
    }
}
