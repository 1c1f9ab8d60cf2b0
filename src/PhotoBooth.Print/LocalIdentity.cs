using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
namespace PhotoBooth.Print;

/// <summary>
/// This computer's HTTPS certificate: made once, kept in root with its private key (owner-only),
/// and loaded again on every start, so its SHA-256, the pin that booths and the relay keep, never
/// changes.
/// </summary>
public sealed class LocalCertificate : IDisposable
{
    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the certificate's DER.
    /// </summary>
    public string Sha256 { get; }

    public LocalCertificate(string root)
    {
        var path = Path.Combine(root, "local-certificate.pfx");
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=PhotoBooth print server", key, HashAlgorithmName.SHA256);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            var temp = path + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options)) { stream.Write(created.Export(X509ContentType.Pkcs12)); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        Sha256 = Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();
    }

    public void Dispose() => Certificate.Dispose();
}

/// <summary>
/// POST /v1/pair, over HTTPS only: a booth sends {"ticket": …, "verifier": …}, the ticket it got
/// from the relay service and its own secret. The relay is asked to confirm the ticket with the
/// lowercase hex SHA-256 of the verifier, never the verifier itself. The answer is
/// {"pairing_token": …}; 400 for a malformed body, 403 when the relay refuses or nothing is enrolled.
/// </summary>
public sealed class LocalPairing(Func<string, string, CancellationToken, Task<string>> pair, TimeSpan? timeout = null)
{
    private readonly TimeSpan deadline = timeout ?? TimeSpan.FromSeconds(15);

    /// <summary>
    /// Writes the answer itself, since the route maps it as a request delegate.
    /// </summary>
    public async Task Handle(HttpContext context)
    {
        if (!context.Request.IsHttps) { context.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
        string? ticket = null, verifier = null;
        try
        {
            // The body is at most 4 KiB: a ticket and a verifier of at most 128 characters each.
            context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 4096;
            if (context.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                using var body = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
                ticket = body.RootElement.GetProperty("ticket").GetString();
                verifier = body.RootElement.GetProperty("verifier").GetString();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or BadHttpRequestException) { }
        if (!RelayValidation.IsIdentifier(ticket) || !RelayValidation.IsIdentifier(verifier) || verifier!.Length < 32)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new { error = "Expected ticket and verifier" }, context.RequestAborted);
            return;
        }
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        limit.CancelAfter(deadline);
        string token;
        try { token = await pair(ticket!, hash, limit.Token); }
        catch (Exception) when (!context.RequestAborted.IsCancellationRequested) { context.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
        await context.Response.WriteAsJsonAsync(new { pairing_token = token }, context.RequestAborted);
    }
}
