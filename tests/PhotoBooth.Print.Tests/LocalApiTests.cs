/*
 * Drives the local HTTP API that booths call against a running PrintServer and the relay service
 * at Support.Relay. Tickets come from the relay and are bound to the SHA-256 of a booth's
 * verifier, and pairing hands back the server's pairing token. Jobs are uploaded under a key, so a
 * replay returns the first receipt. The later tests restart a server on the same root, deny its
 * local identity at the relay, and rename it there, checking what the API reports after each
 * change.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PhotoBooth.Print.Tests;

/// <summary>
/// The local API that booths use, and this computer's identity with the relay service.
/// </summary>
public sealed class LocalApiTests
{
    /// <summary>
    /// Pairing sends no bearer token, so a booth can pair before it has one.
    /// </summary>
    static async Task<HttpResponseMessage> Pair(PrintServer server, string ticket, string verifier) =>
        await Support.Booth(server, null).PostAsJsonAsync("v1/pair", new { ticket, verifier });

    /// <summary>
    /// The relay gets only the lowercase hex SHA-256 of the verifier's UTF-8 bytes. The booth later
    /// shows the verifier itself, so only the holder of the matching verifier can use the ticket.
    /// </summary>
    static async Task<string> Ticket(string deviceId, string verifier) =>
        (await (await Support.Relay.PostAsync($"stub/devices/{deviceId}/pairing-tickets?verifier_sha256={Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant()}", null))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket").GetString()!;

    [Fact]
    public async Task A_booth_pairs_with_a_relay_ticket_and_a_wrong_verifier_is_refused()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        // The verifier is 64 uppercase hex characters. Appending "0" below gives a different hash,
        // so that ticket no longer matches.
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // With no enrollment there is no relay identity to confirm a ticket with, so any ticket is
        // refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Pair(server, "ticket-before-registration", verifier)).StatusCode);
        var enrollment = await Support.Enroll(server);
        Assert.Equal(HttpStatusCode.Forbidden, (await Pair(server, await Ticket(enrollment.DeviceId, verifier), verifier + "0")).StatusCode);
        // A ticket sent as a number is a malformed body and gets 400, kept apart from the 403 of a
        // refused pairing.
        Assert.Equal(HttpStatusCode.BadRequest, (await Support.Booth(server, null).PostAsync("v1/pair", new StringContent("{\"ticket\":7}", Encoding.UTF8, "application/json"))).StatusCode);
        // A fresh ticket is fetched for the real attempt. On success the answer carries the same
        // pairing token that the server holds in Settings.
        var paired = await Pair(server, await Ticket(enrollment.DeviceId, verifier), verifier);
        Assert.Equal(server.Settings.PairingToken, (await paired.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("pairing_token").GetString());
    }

    /// <summary>
    /// Reads the status state and whether the "Standard" row is available, as one tuple, so that
    /// each check is a single assertion.
    /// </summary>
    static async Task<(string State, bool Available)> Serving(HttpClient booth) =>
        ((await booth.GetFromJsonAsync<JsonElement>("v1/status")).GetProperty("state").GetString()!,
         (await booth.GetFromJsonAsync<JsonElement>("v1/configs")).EnumerateArray().First(c => c.GetProperty("name").GetString() == "Standard").GetProperty("available").GetBoolean());

    [Fact]
    public async Task A_local_job_is_refused_until_registration_then_printed_and_its_replay_answers_the_same_receipt()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        var booth = Support.Booth(server, server.Settings.PairingToken);
        var image = Support.Jpeg(600, 400);
        Assert.Equal(("unauthorized", false), await Serving(booth));
        Assert.Equal(HttpStatusCode.Forbidden, (await booth.PostAsync("v1/jobs", Support.Upload("booth-job-0000", image))).StatusCode);
        await Support.Enroll(server);
        // The booth client is built again here so that it carries the token in Settings after
        // enrollment. The file-import test shows that enrollment changes that token.
        booth = Support.Booth(server, server.Settings.PairingToken);
        Assert.Equal(("ready", true), await Serving(booth));

        var created = await booth.PostAsync("v1/jobs", Support.Upload("booth-job-0001", image));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var receipt = await created.Content.ReadFromJsonAsync<JsonElement>();
        var id = receipt.GetProperty("id").GetString()!;
        // Sending the same key and the same image again answers 200 with the first receipt's id,
        // not a second 201, so no second job is made.
        var replay = await booth.PostAsync("v1/jobs", Support.Upload("booth-job-0001", image));
        Assert.Equal(HttpStatusCode.OK, replay.StatusCode);
        Assert.Equal(id, (await replay.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString());

        // Until polls the lookup by key until the job reports submitted_to_os. The predicate
        // blocks on .Result because Until takes a plain condition.
        await Support.Until(() => booth.GetFromJsonAsync<JsonElement>("v1/jobs?key=booth-job-0001").Result.GetProperty("state").GetString() == "submitted_to_os", "submitted_to_os receipt");
        Assert.Equal(id, (await booth.GetFromJsonAsync<JsonElement>("v1/jobs/" + id)).GetProperty("id").GetString());
        Assert.True(File.Exists(await Support.PrintedPdf(Assert.Single(server.Queue.Snapshot()))));

        // The same key with a different image, 400x600 instead of 600x400, is a conflict (409),
        // not a replay.
        Assert.Equal(HttpStatusCode.Conflict, (await booth.PostAsync("v1/jobs", Support.Upload("booth-job-0001", Support.Jpeg(400, 600)))).StatusCode);
        // A 300x200 image under a new key is refused with 400, while 600x400 passes.
        Assert.Equal(HttpStatusCode.BadRequest, (await booth.PostAsync("v1/jobs", Support.Upload("booth-job-0002", Support.Jpeg(300, 200)))).StatusCode);
        // A plain http client on the same port is refused with 403, even with the valid pairing
        // token.
        using var plain = new HttpClient { BaseAddress = new($"http://127.0.0.1:{server.Settings.Port}/") };
        plain.DefaultRequestHeaders.Authorization = new("Bearer", server.Settings.PairingToken);
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsync("v1/jobs", Support.Upload("booth-job-0003", image))).StatusCode);
        // A token of 64 zeros is not the pairing token, so it gets 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Support.Booth(server, new string('0', 64)).PostAsync("v1/jobs", Support.Upload("booth-job-0004", image))).StatusCode);
    }

    [Fact]
    public async Task A_restart_keeps_the_certificate_and_turns_an_uncertain_handoff_into_needs_operator()
    {
        var root = Support.NewRoot();
        string sha, id;
        // The first server is disposed before the second opens the same root, so the second sees
        // only what was persisted. The job is left mid-handoff, and on restart it becomes
        // NeedsOperator because it cannot be known whether the OS took it. The certificate's
        // SHA-256 stays the same.
        await using (var first = new PrintServer(root, new CupsAdapter()))
        {
            sha = first.LocalCertificateSha256;
            id = first.Queue.Enqueue("restart-0001", "Standard", Support.Jpeg(600, 400), Support.Row("Standard", "BoothPhotos"), "event-4x6").Id;
            first.Queue.SetState(id, JobState.HandingToOs, "OS handoff started");
        }
        await using var second = new PrintServer(root, new CupsAdapter());
        Assert.Equal(sha, second.LocalCertificateSha256);
        Assert.Equal(JobState.NeedsOperator, Assert.Single(second.Queue.Snapshot()).State);
    }

    [Fact]
    public async Task A_denied_identity_makes_the_server_unauthorized_and_refuses_uploads()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        var enrollment = await Support.Enroll(server);
        (await Support.Relay.PostAsync($"stub/devices/{enrollment.DeviceId}/deny-local", null)).EnsureSuccessStatusCode();
        // Denial is only learned when the server next talks to the relay. The refresh request
        // returns true because a registration exists.
        Assert.True(server.Relay.RequestRegisteredNameRefresh());
        await Support.Until(() => server.Relay.LocalAdmissionDenied, "denial");
        var booth = Support.Booth(server, server.Settings.PairingToken);
        // After denial the server reports unauthorized and the Standard row unavailable, as it
        // does before registration.
        Assert.Equal(("unauthorized", false), await Serving(booth));
        Assert.Equal(HttpStatusCode.Forbidden, (await booth.PostAsync("v1/jobs", Support.Upload("denied-0001", Support.Jpeg(600, 400)))).StatusCode);
    }

    [Fact]
    public async Task A_rename_at_the_relay_shows_after_refresh_name()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        // Before enrollment there is nothing to refresh, so the request returns false.
        Assert.False(server.Relay.RequestRegisteredNameRefresh());
        await Support.Enroll(server);
        // The rename address already has a query (device_id), so the new name is appended with
        // "&".
        var rename = server.Relay.PrinterRenameUri!;
        (await Support.Relay.GetAsync(rename.AbsoluteUri + "&name=Reception%20Strips")).EnsureSuccessStatusCode();
        Assert.True(server.Relay.RequestRegisteredNameRefresh());
        // The new name appears only after a refresh, not when the rename is saved at the relay.
        await Support.Until(() => server.Relay.RegisteredLocalName == "Reception Strips", "the new name");
        var booth = Support.Booth(server, server.Settings.PairingToken);
        Assert.Equal("Reception Strips", (await booth.GetFromJsonAsync<JsonElement>("v1/status")).GetProperty("registeredPrinter").GetProperty("device_name").GetString());
    }
}
