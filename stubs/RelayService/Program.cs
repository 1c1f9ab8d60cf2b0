// STAND-IN for the internet relay service, which this machine cannot reach. It serves, over HTTPS
// on 127.0.0.1:443, the hosts that the program names (connect.example, relay.example,
// rename-service.example; stubs/setup.sh maps them to 127.0.0.1 and makes the certificate):
//   GET  /pilot/print-server-connect.php   registration page: the owner's approval creates a device
//   POST /api/pb/print-enrollment.php      claim of an export, once, with the verifier of its challenge
//   POST /api/pb/print-relay.php           relay actions of RelayHttpTransport, device token and scope checked
//   GET  /pilot/print-server-rename.php    rename page: with name given, renames the device
// and, for the owner and booth roles that runs and tests play, under /stub/: a private
// registration file, relay job submission and its acknowledged states, local pairing tickets,
// and denial of a device's local identity. State (devices, tokens, jobs, acknowledgements,
// tickets) is kept in the JSON file named by --state.
// Arguments: --state FILE --cert PEM --key PEM
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? throw new ArgumentException("missing " + name);
var statePath = Arg("--state");
var store = File.Exists(statePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(statePath))! : new Store();
var sync = new object();
void Save() { var temp = statePath + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(store)); File.Move(temp, statePath, true); }
string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
bool LowerHex(string? v, int length) => v?.Length == length && v.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
const string RelayEndpoint = "https://relay.example/api/pb/print-relay.php";
string[] states = ["queued", "handing_to_os", "submitted_to_os", "needs_operator", "rejected"];

Device NewDevice(string? name)
{
    var device = new Device { CompanyId = 1, SiteId = 1, DeviceId = Hex(16), Token = Hex(32), Name = string.IsNullOrWhiteSpace(name) ? "Booth printer " + (store.Devices.Count + 1) : name.Trim() };
    store.Devices.Add(device);
    return device;
}
JsonObject EnrollmentOf(Device d) => new() { ["success"] = true, ["company_id"] = d.CompanyId, ["site_id"] = d.SiteId, ["device_id"] = d.DeviceId, ["device_token"] = d.Token, ["endpoint"] = RelayEndpoint, ["device_name"] = d.Name };
JsonObject Envelope(RelayJob j) => new() { ["job_id"] = j.JobId, ["idempotency_key"] = j.IdempotencyKey, ["company_id"] = j.CompanyId, ["site_id"] = j.SiteId, ["device_id"] = j.DeviceId, ["config_name"] = j.ConfigName, ["output_spec"] = j.OutputSpec, ["width"] = j.Width, ["height"] = j.Height, ["label"] = j.Label, ["image_sha256"] = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(j.Image))).ToLowerInvariant(), ["image_length"] = Convert.FromBase64String(j.Image).Length, ["image_mime"] = "image/jpeg" };
JsonObject Ack(RelayJob j) => new() { ["device_id"] = j.DeviceId, ["job_id"] = j.JobId, ["local_job_id"] = j.LocalJobId ?? "", ["state"] = j.State, ["detail"] = j.Acks.LastOrDefault()?.Detail ?? "" };
Device? DeviceOf(string? id) => store.Devices.FirstOrDefault(d => d.DeviceId == id);

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
var certificate = X509Certificate2.CreateFromPemFile(Arg("--cert"), Arg("--key"));
builder.WebHost.ConfigureKestrel(o => o.Listen(System.Net.IPAddress.Loopback, 443, e => e.UseHttps(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null))));
var app = builder.Build();

app.MapGet("/pilot/print-server-connect.php", (string? request_id, string? client_secret_sha256, string? state, string? redirect_uri, string? name) =>
{
    if (!LowerHex(request_id, 32) || !LowerHex(client_secret_sha256, 64) || !LowerHex(state, 64) || !Uri.TryCreate(redirect_uri, UriKind.Absolute, out var back) || back.Scheme != "http" || back.Host != "127.0.0.1" || back.Query.Length > 0)
        return Results.BadRequest("Invalid registration request");
    lock (sync)
    {
        var device = NewDevice(name);
        var export = new Export { ExportId = Hex(16), Challenge = client_secret_sha256!, DeviceId = device.DeviceId };
        store.Exports.Add(export);
        Save();
        return Results.Redirect($"{back.AbsoluteUri}?export_id={export.ExportId}&state={state}");
    }
});

app.MapPost("/api/pb/print-enrollment.php", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    var exportId = (string?)body?["export_id"]; var verifier = (string?)body?["claim_verifier"];
    lock (sync)
    {
        var export = store.Exports.FirstOrDefault(e => e.ExportId == exportId);
        if ((string?)body?["action"] != "claim_print_relay_enrollment" || export is null || export.Claimed || verifier is null || Sha256(verifier) != export.Challenge)
            return Results.Json(new { success = false }, statusCode: 403);
        export.Claimed = true;
        Save();
        return Results.Json(EnrollmentOf(DeviceOf(export.DeviceId)!));
    }
});

app.MapPost("/api/pb/print-relay.php", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
    var auth = request.Headers.Authorization.ToString();
    lock (sync)
    {
        var device = store.Devices.FirstOrDefault(d => auth == "Bearer " + d.Token);
        if (device is null) return Results.StatusCode(401);
        if ((long?)body["company_id"] != device.CompanyId || (long?)body["site_id"] != device.SiteId || (string?)body["device_id"] != device.DeviceId) return Results.StatusCode(403);
        var job = store.Jobs.FirstOrDefault(j => j.JobId == (string?)body["job_id"] && j.DeviceId == device.DeviceId);
        switch ((string?)body["action"])
        {
            case "print_relay_poll":
                return Results.Json(new JsonArray(store.Jobs.Where(j => j.DeviceId == device.DeviceId && j.State == "waiting").Select(j => (JsonNode)Envelope(j)).ToArray()));
            case "print_relay_download":
                return job is null ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(job.Image), "image/jpeg");
            case "print_relay_acknowledge":
                var state = (string?)body["state"]; var local = (string?)body["local_job_id"] ?? "";
                if (job is null || !states.Contains(state)) return Results.BadRequest();
                // A handoff is confirmed only for the local job that took the relay job.
                if (state == "handing_to_os" && (job.LocalJobId != local || job.State is not ("queued" or "handing_to_os"))) return Results.Json(Ack(job));
                if (state != "rejected" && job.LocalJobId is not null && job.LocalJobId != local) return Results.Json(Ack(job));
                job.State = state!; job.LocalJobId = local.Length > 0 ? local : job.LocalJobId;
                job.Acks.Add(new(state!, local, (string?)body["detail"] ?? ""));
                Save();
                return Results.Json(Ack(job));
            case "print_relay_register_local_identity":
                var cert = (string?)body["cert_sha256"];
                if (!LowerHex(cert, 64)) return Results.BadRequest();
                if (device.LocalDenied) return Results.StatusCode(403);
                device.CertSha256 = cert; Save();
                return Results.Json(new { company_id = device.CompanyId, site_id = device.SiteId, device_id = device.DeviceId, device_name = device.Name });
            case "print_relay_confirm_local_pairing":
                var ticket = store.Tickets.FirstOrDefault(t => t.Ticket == (string?)body["ticket"] && t.DeviceId == device.DeviceId && !t.Used);
                if (ticket is null || device.LocalDenied || device.CertSha256 is null || device.CertSha256 != (string?)body["cert_sha256"] || ticket.VerifierSha256 != (string?)body["verifier_sha256"]) return Results.StatusCode(403);
                ticket.Used = true; Save();
                return Results.Json(new { confirmed = true });
            default:
                return Results.BadRequest();
        }
    }
});

app.MapGet("/pilot/print-server-rename.php", (string? device_id, string? name) =>
{
    lock (sync)
    {
        var device = DeviceOf(device_id);
        if (device is null) return Results.NotFound("Unknown printer");
        if (string.IsNullOrWhiteSpace(name))
            return Results.Content($"<form><input type=hidden name=device_id value={device.DeviceId}><input name=name value=\"{System.Net.WebUtility.HtmlEncode(device.Name)}\"><button>Save</button></form>", "text/html");
        device.Name = name.Trim(); Save();
        return Results.Content("Saved " + System.Net.WebUtility.HtmlEncode(device.Name), "text/html");
    }
});

// The owner downloads a private registration file for a new device.
app.MapPost("/stub/enrollment-file", (string? name) => { lock (sync) { var d = NewDevice(name); Save(); return Results.Json(EnrollmentOf(d)); } });
app.MapPost("/stub/devices/{id}/deny-local", (string id) => { lock (sync) { if (DeviceOf(id) is not { } d) return Results.NotFound(); d.LocalDenied = true; Save(); return Results.Ok(); } });
// A booth gets a local pairing ticket for its verifier's SHA-256.
app.MapPost("/stub/devices/{id}/pairing-tickets", (string id, string verifier_sha256) =>
{
    lock (sync)
    {
        if (DeviceOf(id) is null || !LowerHex(verifier_sha256, 64)) return Results.BadRequest();
        var t = new PairingTicket { Ticket = Hex(16), DeviceId = id, VerifierSha256 = verifier_sha256 };
        store.Tickets.Add(t); Save();
        return Results.Json(new { ticket = t.Ticket });
    }
});
// A booth sends a relay job: the JPEG is the body, its setup is in the query.
app.MapPost("/stub/devices/{id}/jobs", async (string id, string config_name, string output_spec, int width, int height, string label, HttpRequest request) =>
{
    using var memory = new MemoryStream(); await request.Body.CopyToAsync(memory);
    lock (sync)
    {
        if (DeviceOf(id) is not { } d) return Results.NotFound();
        var job = new RelayJob { JobId = Hex(16), IdempotencyKey = "relay-" + Hex(16), CompanyId = d.CompanyId, SiteId = d.SiteId, DeviceId = d.DeviceId, ConfigName = config_name, OutputSpec = output_spec, Width = width, Height = height, Label = label, Image = Convert.ToBase64String(memory.ToArray()) };
        store.Jobs.Add(job); Save();
        return Results.Json(Envelope(job));
    }
});
app.MapGet("/stub/jobs/{id}", (string id) => { lock (sync) return store.Jobs.FirstOrDefault(j => j.JobId == id) is { } j ? Results.Json(new { state = j.State, local_job_id = j.LocalJobId, acks = j.Acks.Select(a => new { state = a.State, local_job_id = a.LocalJobId, detail = a.Detail }) }) : Results.NotFound(); });
app.MapGet("/stub/health", () => "ok");
app.Run();

sealed class Store { public List<Device> Devices { get; set; } = []; public List<Export> Exports { get; set; } = []; public List<RelayJob> Jobs { get; set; } = []; public List<PairingTicket> Tickets { get; set; } = []; }
sealed class Device { public long CompanyId { get; set; } public long SiteId { get; set; } public string DeviceId { get; set; } = ""; public string Token { get; set; } = ""; public string Name { get; set; } = ""; public string? CertSha256 { get; set; } public bool LocalDenied { get; set; } }
sealed class Export { public string ExportId { get; set; } = ""; public string Challenge { get; set; } = ""; public string DeviceId { get; set; } = ""; public bool Claimed { get; set; } }
sealed class RelayJob { public string JobId { get; set; } = ""; public string IdempotencyKey { get; set; } = ""; public long CompanyId { get; set; } public long SiteId { get; set; } public string DeviceId { get; set; } = ""; public string ConfigName { get; set; } = ""; public string OutputSpec { get; set; } = ""; public int Width { get; set; } public int Height { get; set; } public string Label { get; set; } = ""; public string Image { get; set; } = ""; public string State { get; set; } = "waiting"; public string? LocalJobId { get; set; } public List<AckRecord> Acks { get; set; } = []; }
sealed record AckRecord(string State, string LocalJobId, string Detail);
sealed class PairingTicket { public string Ticket { get; set; } = ""; public string DeviceId { get; set; } = ""; public string VerifierSha256 { get; set; } = ""; public bool Used { get; set; } }
