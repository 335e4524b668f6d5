/*
 * Stand-in for the licence server, which cannot be had here. It listens on this machine for the
 * three endpoints that LicenseClient posts to and always refuses: a body without the fields the
 * client always sends gets 422 with an errors list, any other request gets 403 with valid false
 * and status "invalid". It never activates a licence and never issues an offline entitlement.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServerStub;

public sealed class RefusingLicenseServer : IDisposable
{
    private static readonly string[] Endpoints = { "/licenses/activate", "/licenses/check", "/licenses/deactivate" };
    private static readonly string[] RequiredFields = { "license_key", "product_slug", "device_id" };

    private readonly HttpListener _listener = new();
    private int _requestCount;

    /// <param name="prefix">Address to listen on, such as http://127.0.0.1:5087/api/v1/.</param>
    public RefusingLicenseServer(string prefix)
    {
        _listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int RequestCount => Volatile.Read(ref _requestCount);

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            Interlocked.Increment(ref _requestCount);
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var (statusCode, reply) = Answer(context.Request.HttpMethod, context.Request.Url?.AbsolutePath ?? string.Empty, await reader.ReadToEndAsync());
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static (int StatusCode, object Reply) Answer(string method, string path, string body)
    {
        var endpoint = Endpoints.FirstOrDefault(name => path.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        if (method != "POST" || endpoint is null)
        {
            return (404, new { valid = false, status = "error", message = "Ruta no encontrada." });
        }

        var missing = RequiredFields.Where(field => !HasText(body, field))
            .Select(field => new { field, message = "required" })
            .ToArray();
        if (missing.Length > 0)
        {
            return (422, new { valid = false, status = "invalid", message = "Datos de licencia no validos.", errors = missing });
        }

        return (403, new
        {
            valid = false,
            status = "invalid",
            reason = "license_not_found",
            server_time = DateTimeOffset.UtcNow.ToString("O")
        });
    }

    private static bool HasText(string body, string field)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(field, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString());
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
