/*
 * Wraps one HttpClient to call a JSON API that answers in a ResultDtoV2 envelope. GET, POST, PUT
 * and DELETE go through SendRequestAsync against the base URL. PostToSocketAsync targets the
 * SignalR URL, PostWithoutAuthAsync takes a full URL, and UploadImageAsync sends a multipart JPEG.
 * Token and school code are shared mutable fields that callers set and that every later request
 * reads. HTTP and network failures come back as an envelope whose Message describes the failure. A
 * 401 raises OnUnauthorized everywhere except PostWithoutAuthAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using Business.Models;
using Business.Models.Dto;
using Newtonsoft.Json;
using SolveRen.AnonTerminal.Core.Configuration;
using Serilog;

namespace SolveRen.AnonTerminal.Core.Services.Http;

public class ApiClient : IDisposable
{
    /// <summary>
    /// A single instance is reused for every request; its timeout is fixed at construction and it
    /// is released only in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger = Log.ForContext<ApiClient>();
    /// <summary>
    /// These four fields start empty. An empty or whitespace token or school code means the
    /// matching header is left off.
    /// </summary>
    private string _baseUrl = "";
    private string _socketUrl = "";
    private string _token = "";
    private string _schoolCode = "";

    /// <summary>
    /// Sunucuya giden bir istek 401 Unauthorized donerse tetiklenir.
    /// UI katmani bunu abone olarak token gecersiz olduginda
    /// kullaniciyi Login ekranina geri dondurebilir.
    /// </summary>
    public event Action? OnUnauthorized;

    /// <summary>
    /// Only a 401 raises the event. Handler exceptions are caught and logged, so a failing
    /// subscriber cannot turn a handled HTTP failure into an exception from the request method.
    /// </summary>
    private void NotifyUnauthorizedIfNeeded(System.Net.HttpStatusCode statusCode, string url)
    {
        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _logger.Warning("401 Unauthorized: {Url} — oturum sonlandırılacak", url);
            try { OnUnauthorized?.Invoke(); }
            catch (Exception ex) { _logger.Warning(ex, "OnUnauthorized handler hata"); }
        }
    }

    /// <summary>
    /// TimeoutSeconds from config becomes the client timeout for all requests; SetBaseUrl can later
    /// replace the API base, but the socket URL stays fixed.
    /// </summary>
    public ApiClient(AppConfiguration config)
    {
        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(config.RemoteServer.TimeoutSeconds)
        };

        _baseUrl = config.RemoteServer.EffectiveApiBaseUrl;
        _socketUrl = config.RemoteServer.SignalRUrl;
    }

    /// <summary>
    /// Affects SendRequestAsync and UploadImageAsync calls made afterwards; PostToSocketAsync keeps
    /// using the socket URL.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// Sent as a Bearer Authorization header by every method except PostWithoutAuthAsync.
    /// </summary>
    public void SetToken(string token)
    {
        _token = token;
    }

    /// <summary>
    /// Sent as the clientName header by all request methods, including PostWithoutAuthAsync.
    /// </summary>
    public void SetSchoolCode(string schoolCode)
    {
        _schoolCode = schoolCode;
    }

    /// <summary>
    /// GET and DELETE pass null data, so SendRequestAsync attaches no body.
    /// </summary>
    public async Task<ResultDtoV2> GetAsync(string endpoint)
    {
        return await SendRequestAsync(HttpMethod.Get, endpoint, null);
    }

    public async Task<ResultDtoV2> PostAsync(string endpoint, object? data = null)
    {
        return await SendRequestAsync(HttpMethod.Post, endpoint, data);
    }

    public async Task<ResultDtoV2> PutAsync(string endpoint, object? data = null)
    {
        return await SendRequestAsync(HttpMethod.Put, endpoint, data);
    }

    public async Task<ResultDtoV2> DeleteAsync(string endpoint)
    {
        return await SendRequestAsync(HttpMethod.Delete, endpoint, null);
    }

    /// <summary>
    /// Uses fullUrl as given, without the base URL, and never adds Authorization even when a token
    /// is set. A 401 here only fills Message and does not raise OnUnauthorized.
    /// </summary>
    public async Task<ResultDtoV2> PostWithoutAuthAsync(string fullUrl, object data)
    {
        var response = new ResultDtoV2();
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, fullUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // clientName header — her istekte gonder
            if (!string.IsNullOrWhiteSpace(_schoolCode))
            {
                request.Headers.TryAddWithoutValidation("clientName", _schoolCode);
            }

            // Newtonsoft serializes a null data argument as the JSON text null, so a body is
            // always attached.
            var json = JsonConvert.SerializeObject(data);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var httpResponse = await _httpClient.SendAsync(request);
            var responseText = await httpResponse.Content.ReadAsStringAsync();

            // Success needs a 2xx status and a non-blank body. A 204 with an empty body goes to
            // the else branch and yields the message "HTTP 204: No Content".
            if (httpResponse.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseText))
            {
                // A body that deserializes to null, such as the literal null, falls back to an
                // empty envelope instead of returning null.
                response = JsonConvert.DeserializeObject<ResultDtoV2>(responseText) ?? new ResultDtoV2();
            }
            else
            {
                response.Message = $"HTTP {(int)httpResponse.StatusCode}: {httpResponse.ReasonPhrase}";
                _logger.Warning("POST başarısız: {Url} — {Status}", fullUrl, response.Message);
            }
        }
        catch (TaskCanceledException)
        {
            response.Message = "Bağlantı zaman aşımına uğradı";
            _logger.Warning("POST timeout: {Url}", fullUrl);
        }
        catch (HttpRequestException ex)
        {
            response.Message = "Sunucuya bağlanılamadı";
            _logger.Warning(ex, "POST bağlantı hatası: {Url}", fullUrl);
        }
        catch (Exception ex)
        {
            response.Message = ex.Message;
            _logger.Error(ex, "POST beklenmeyen hata: {Url}", fullUrl);
        }

        return response;
    }

    public async Task<ResultDtoV2> PostToSocketAsync(string endpoint, object data)
    {
        var fullUrl = _socketUrl + "/" + endpoint.TrimStart('/');
        var response = new ResultDtoV2();
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, fullUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
            if (!string.IsNullOrWhiteSpace(_schoolCode))
            {
                request.Headers.TryAddWithoutValidation("clientName", _schoolCode);
            }

            var json = JsonConvert.SerializeObject(data);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var httpResponse = await _httpClient.SendAsync(request);
            var responseText = await httpResponse.Content.ReadAsStringAsync();

            if (httpResponse.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseText))
            {
                response = JsonConvert.DeserializeObject<ResultDtoV2>(responseText) ?? new ResultDtoV2();
            }
            else
            {
                response.Message = $"HTTP {(int)httpResponse.StatusCode}: {httpResponse.ReasonPhrase}";
                _logger.Warning("Socket POST başarısız: {Url} — {Status}", fullUrl, response.Message);
                // Runs after the warning log, so the failure is recorded even if a handler acts on
                // the 401.
                NotifyUnauthorizedIfNeeded(httpResponse.StatusCode, fullUrl);
            }
        }
        catch (TaskCanceledException)
        {
            response.Message = "Bağlantı zaman aşımına uğradı";
        }
        catch (HttpRequestException ex)
        {
            response.Message = "Sunucuya bağlanılamadı";
            _logger.Warning(ex, "Socket POST bağlantı hatası: {Url}", fullUrl);
        }
        catch (Exception ex)
        {
            response.Message = ex.Message;
            _logger.Error(ex, "Socket POST beklenmeyen hata: {Url}", fullUrl);
        }

        return response;
    }

    private async Task<ResultDtoV2> SendRequestAsync(HttpMethod method, string endpoint, object? data)
    {
        var response = new ResultDtoV2();
        var fullUrl = _baseUrl + "/" + endpoint.TrimStart('/');
        // Declared outside the try so the failure branch can log what was sent. It stays null for
        // GET and DELETE, which skips the second warning.
        string? requestJson = null;
        try
        {
            var request = new HttpRequestMessage(method, fullUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }

            // clientName header — token'ın school_code'u ile eşleşmeli
            if (!string.IsNullOrWhiteSpace(_schoolCode))
            {
                request.Headers.TryAddWithoutValidation("clientName", _schoolCode);
            }

            // Without data no Content is set, so no Content-Type header is sent.
            if (data is not null)
            {
                requestJson = JsonConvert.SerializeObject(data);
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            }

            var httpResponse = await _httpClient.SendAsync(request);
            var responseText = await httpResponse.Content.ReadAsStringAsync();

            if (httpResponse.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseText))
            {
                response = JsonConvert.DeserializeObject<ResultDtoV2>(responseText) ?? new ResultDtoV2();
            }
            else
            {
                response.Message = $"HTTP {(int)httpResponse.StatusCode}: {httpResponse.ReasonPhrase}";
                _logger.Warning("{Method} başarısız: {Url} — {Status}", method, fullUrl, response.Message);
                // On failure, logs the sent JSON and the raw server response together, which helps
                // pair a rejected payload with the server's error text.
                if (requestJson is not null)
                {
                    _logger.Warning("{Method} başarısız — gönderilen veri: {RequestJson} — sunucu yanıtı: {ResponseBody}",
                        method, requestJson, responseText);
                }
                NotifyUnauthorizedIfNeeded(httpResponse.StatusCode, fullUrl);
            }
        }
        catch (TaskCanceledException)
        {
            response.Message = "Bağlantı zaman aşımına uğradı";
            _logger.Warning("{Method} timeout: {Url}", method, fullUrl);
        }
        catch (HttpRequestException ex)
        {
            response.Message = "Sunucuya bağlanılamadı";
            _logger.Warning(ex, "{Method} bağlantı hatası: {Url}", method, fullUrl);
        }
        catch (Exception ex)
        {
            response.Message = ex.Message;
            _logger.Error(ex, "{Method} beklenmeyen hata: {Url}", method, fullUrl);
        }

        return response;
    }

    /// <summary>
    /// Sends one multipart part named "file" labelled image/jpeg whatever the file name is.
    /// fileName is appended to the query string as given.
    /// </summary>
    public async Task<ResultDtoV2> UploadImageAsync(byte[] imageData, string fileName)
    {
        var response = new ResultDtoV2();
        // Resim yukleme endpoint: /File/AddImageV2?folder=captureFolder&fileName=xxx.jpg
        var fullUrl = _baseUrl + "/File/AddImageV2?folder=captureFolder&fileName=" + fileName;
        try
        {
            // The using declarations dispose the multipart content when the method returns, after
            // the response has been read.
            using var content = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(imageData);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(fileContent, "file", fileName);

            var request = new HttpRequestMessage(HttpMethod.Post, fullUrl) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }

            if (!string.IsNullOrWhiteSpace(_schoolCode))
            {
                request.Headers.TryAddWithoutValidation("clientName", _schoolCode);
            }

            var httpResponse = await _httpClient.SendAsync(request);
            var responseText = await httpResponse.Content.ReadAsStringAsync();

            if (httpResponse.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseText))
            {
                response = JsonConvert.DeserializeObject<ResultDtoV2>(responseText) ?? new ResultDtoV2();
            }
            else
            {
                // Unlike the other methods, the message holds only the numeric status, without the
                // reason phrase.
                response.Message = $"HTTP {(int)httpResponse.StatusCode}";
                _logger.Warning("Image upload basarisiz: {Status}", response.Message);
                NotifyUnauthorizedIfNeeded(httpResponse.StatusCode, fullUrl);
            }
        }
        catch (Exception ex)
        {
            response.Message = ex.Message;
            _logger.Warning(ex, "Image upload hatasi: {Url}", fullUrl);
        }
        return response;
    }

    /// <summary>
    /// Disposes the shared HttpClient; any request made after this fails inside the method's catch
    /// and comes back as an error envelope.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
