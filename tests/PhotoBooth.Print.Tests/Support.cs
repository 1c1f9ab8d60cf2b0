/*
 * Helpers shared by the print server tests start a PrintServer on a fresh temporary folder with
 * two printer rows, enroll it with the relay over HTTP, send jobs through the relay and read its
 * acknowledgements back, and build the HTTPS clients and uploads a booth would use. Until is the
 * common wait: it polls a condition every 100 ms and is what enrollment, the PDF lookup and the
 * window tests all rely on. The assembly attributes run the tests one at a time and have
 * Avalonia's headless runner build its app through BuildAvaloniaApp.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless;
using SkiaSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(PhotoBooth.Print.Tests.Support))]

namespace PhotoBooth.Print.Tests;

/// <summary>
/// Runs inside stubs/private-network.sh: the relay stand-in answers at https://relay.example and
/// CUPS has the cups-pdf queues BoothPhotos and BoothStrips.
/// </summary>
public static class Support
{
    /// <summary>
    /// Shared by every StartServer call and advanced atomically by 2, so servers started in one run
    /// never reuse a port; the first one gets 48002.
    /// </summary>
    static int nextPort = 48000;
    public static readonly HttpClient Relay = new() { BaseAddress = new("https://relay.example/") };

    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<Desktop.PrintApplication>().UseHeadless(new());

    public static string NewRoot() => Directory.CreateTempSubdirectory("photobooth-").FullName;

    /// <summary>
    /// An empty printer name also gets an empty paper name. For example, Row("Strip", "") has
    /// neither, while any named printer gets A4, one copy and the 600x400 event-4x6 output.
    /// </summary>
    public static PrinterConfig Row(string name, string printer) =>
        new(name, printer, printer == "" ? "" : "A4", "", 1, "event-4x6", 600, 400, "Event 4x6");

    public static async Task<PrintServer> StartServer(string root, string stripPrinter = "BoothStrips", RelayHttpTransport? transport = null)
    {
        var server = new PrintServer(root, new CupsAdapter(), transport);
        // The settings are saved before Start so the server comes up on the new port with both
        // rows in place; the with expression keeps every other setting as it was.
        server.SaveSettings(server.Settings with { Port = Interlocked.Add(ref nextPort, 2), Configs = [Row("Standard", "BoothPhotos"), Row("Strip", stripPrinter)] });
        await server.Start();
        return server;
    }

    /// <summary>
    /// The owner's private registration file for a new device, as downloaded from the relay service.
    /// </summary>
    public static async Task<string> EnrollmentFile() => await (await Relay.PostAsync("stub/enrollment-file", null)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();

    public static async Task<RelayEnrollment> Enroll(PrintServer server, bool waitForRegistration = true)
    {
        var enrollment = RelayClient.ReadEnrollment(await EnrollmentFile());
        server.Relay.ImportEnrollment(enrollment);
        // Waits until the relay reports a registration for this server's certificate hash; passing
        // false lets a test look at the state before that happens.
        if (waitForRegistration) await Until(() => server.Relay.RegisteredLocalIdentity(server.LocalCertificateSha256) != null, "local identity registered");
        return enrollment;
    }

    public static async Task<string> SendRelayJob(string deviceId, string config, string label = "Event 4x6")
    {
        // Only the label is escaped, because it can hold spaces; the other query values match
        // Row's output spec and size, and the body is a 600x400 JPEG.
        var answer = await Relay.PostAsync($"stub/devices/{deviceId}/jobs?config_name={config}&output_spec=event-4x6&width=600&height=400&label={Uri.EscapeDataString(label)}", new ByteArrayContent(Jpeg(600, 400)));
        return (await answer.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("job_id").GetString()!;
    }

    /// <summary>
    /// Returns the state string of each acknowledgement in the order the relay lists them.
    /// </summary>
    public static async Task<string[]> RelayAcks(string jobId) =>
        (await Relay.GetFromJsonAsync<JsonElement>("stub/jobs/" + jobId)).GetProperty("acks").EnumerateArray().Select(a => a.GetProperty("state").GetString()!).ToArray();

    public static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        // The canvas is cleared and disposed in its own scope before the image is made from the
        // bitmap.
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.Orange);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 40)
    {
        // The deadline is checked only after the condition fails, so a condition that is already
        // true returns at once; on timeout the message names what was awaited.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited for: " + what);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Waits for the PDF that cups-pdf writes for the CUPS request named in a job's detail.
    /// </summary>
    public static async Task<string> PrintedPdf(PrintJob job)
    {
        // For example, the detail "request id is BoothPhotos-17" gives 17, and the wait then looks
        // for a file ending in job_17.pdf.
        var request = Regex.Match(job.Detail, @"request id is [^ ]+-(\d+)");
        Assert.True(request.Success, job.Detail);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        string? pdf = null;
        // The lambda stores the path it finds in pdf, so the result survives the wait; the folder
        // is checked first because it may not exist before the first output.
        await Until(() => (pdf = Directory.Exists(folder) ? Directory.GetFiles(folder, $"*job_{request.Groups[1].Value}.pdf").FirstOrDefault() : null) != null, "cups-pdf output");
        return pdf!;
    }

    /// <summary>
    /// A booth's HTTPS client: it trusts only the certificate whose SHA-256 it pinned.
    /// </summary>
    public static HttpClient Booth(PrintServer server, string? token)
    {
        var pin = server.LocalCertificateSha256;
        // The lowercase hex SHA-256 of the certificate's raw bytes must equal the pin; chain
        // errors are not consulted, so a self-signed certificate passes whenever its hash matches.
        var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant() == pin })
        { BaseAddress = new($"https://127.0.0.1:{server.HttpsPort}/") };
        // A null token sends no Authorization header, which lets a test make unauthenticated
        // requests.
        if (token != null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    public static MultipartFormDataContent Upload(string key, byte[] image, string config = "Standard", string outputSpec = "event-4x6")
    {
        // These field names, together with the image part below, make up the multipart upload a
        // booth sends.
        var form = new MultipartFormDataContent { { new StringContent(key), "idempotency_key" }, { new StringContent(config), "config_name" }, { new StringContent(outputSpec), "output_spec" } };
        var file = new ByteArrayContent(image);
        file.Headers.ContentType = new("image/jpeg");
        form.Add(file, "image", "photo.jpg");
        return form;
    }
}
