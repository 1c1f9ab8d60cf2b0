using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace PhotoBooth.Print;

/// <summary>
/// The HTTPS client of the relay endpoint that an enrollment names. Every call is a JSON POST with
/// the device token as bearer, `action` = prefix + verb and the scope (company_id, site_id,
/// device_id) in the body. Redirects, cookies and decompression are off, answers are bounded and
/// each call has a deadline. 401 and 403 throw UnauthorizedAccessException, any other failed status
/// HttpRequestException (the call may be made again), and an answer of another media type or too
/// large InvalidDataException.
/// </summary>
public sealed class RelayHttpTransport : IRelayTransport, IDisposable
{
    private const int MaxAnswerBytes = 1024 * 1024;
    private readonly string prefix;
    private readonly HttpClient http;
    private readonly TimeSpan deadline;

    public RelayHttpTransport(string prefix, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        this.prefix = prefix;
        deadline = timeout ?? TimeSpan.FromSeconds(60);
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None }, true) { Timeout = deadline };
    }

    public async Task<IReadOnlyList<RelayEnvelope>> PollAsync(RelayEnrollment enrollment, CancellationToken token) =>
        JsonSerializer.Deserialize<List<RelayEnvelope>>(await Call(enrollment, "poll", new(), "application/json", MaxAnswerBytes, token))
        ?? throw new InvalidDataException("Relay answered no jobs list");

    /// <summary>
    /// The answer is the JPEG's bytes and is refused unless exactly image_length long.
    /// </summary>
    public async Task<byte[]> DownloadAsync(RelayEnrollment enrollment, RelayEnvelope job, CancellationToken token)
    {
        var image = await Call(enrollment, "download", new() { ["job_id"] = job.JobId }, "image/jpeg", job.ImageLength, token);
        return image.Length == job.ImageLength ? image : throw new InvalidDataException("Relay image length differs from its job");
    }

    public async Task<RelayAck> AcknowledgeAsync(RelayEnrollment enrollment, RelayAck ack, CancellationToken token) =>
        JsonSerializer.Deserialize<RelayAck>(await Call(enrollment, "acknowledge", JsonSerializer.SerializeToNode(ack)!.AsObject(), "application/json", MaxAnswerBytes, token))
        ?? throw new InvalidDataException("Relay answered no acknowledgement");

    public async Task<RegisteredPrinterMetadata> RegisterLocalIdentityAsync(RelayEnrollment enrollment, string certSha256, CancellationToken token) =>
        JsonSerializer.Deserialize<RegisteredPrinterMetadata>(await Call(enrollment, "register_local_identity", new() { ["cert_sha256"] = certSha256 }, "application/json", MaxAnswerBytes, token))
        ?? throw new InvalidDataException("Relay answered no printer");

    /// <summary>
    /// True only when the relay answers {"confirmed": true} for this ticket, verifier hash and
    /// certificate.
    /// </summary>
    public async Task<bool> ConfirmLocalPairingAsync(RelayEnrollment enrollment, string ticket, string verifierSha256, string certSha256, CancellationToken token)
    {
        using var answer = JsonDocument.Parse(await Call(enrollment, "confirm_local_pairing", new() { ["ticket"] = ticket, ["verifier_sha256"] = verifierSha256, ["cert_sha256"] = certSha256 }, "application/json", MaxAnswerBytes, token));
        return answer.RootElement.ValueKind == JsonValueKind.Object && answer.RootElement.TryGetProperty("confirmed", out var confirmed) && confirmed.ValueKind == JsonValueKind.True;
    }

    private async Task<byte[]> Call(RelayEnrollment enrollment, string verb, JsonObject body, string mediaType, int limit, CancellationToken token)
    {
        enrollment.Validate();
        body["action"] = prefix + verb;
        body["company_id"] = enrollment.CompanyId;
        body["site_id"] = enrollment.SiteId;
        body["device_id"] = enrollment.DeviceId;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(deadline);
        using var request = new HttpRequestMessage(HttpMethod.Post, enrollment.Endpoint) { Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrollment.DeviceToken);
        request.Headers.Accept.Add(new(mediaType));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("Relay refused " + verb);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Relay " + verb + " failed (" + (int)response.StatusCode + ")", null, response.StatusCode);
        if (response.Content.Headers.ContentType?.MediaType != mediaType || response.Content.Headers.ContentLength > limit)
            throw new InvalidDataException("Relay " + verb + " answer is not " + mediaType + " within its limit");
        // One byte past the limit is read at most, so an oversized answer is caught early.
        using var memory = new MemoryStream();
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit + 1L - memory.Length)), timeout.Token)) > 0)
        {
            memory.Write(buffer, 0, read);
            if (memory.Length > limit) throw new InvalidDataException("Relay " + verb + " answer is too large");
        }
        return memory.ToArray();
    }

    public void Dispose() => http.Dispose();
}
