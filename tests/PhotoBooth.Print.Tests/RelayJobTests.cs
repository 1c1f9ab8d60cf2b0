/*
 * Runs relay jobs from end to end. SendRelayJob queues a job at the relay for the enrolled device,
 * and the server polls, downloads, checks, prints and acknowledges it. RelayAcks reads the
 * acknowledged states back. Handlers passed into RelayHttpTransport alter the relay's traffic, so
 * the tests can check refusal of altered jobs, retry after a failed download, and waiting for a
 * row with no printer.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PhotoBooth.Print.Tests;

/// <summary>
/// Jobs that booths send through the relay service.
/// </summary>
public sealed class RelayJobTests
{
    [Fact]
    public async Task A_relay_job_is_printed_and_its_states_acknowledged()
    {
        await using var server = await Support.StartServer(Support.NewRoot());
        var enrollment = await Support.Enroll(server, waitForRegistration: false);
        var relayJob = await Support.SendRelayJob(enrollment.DeviceId, "Standard");
        await Support.Until(() => server.Relay.Status.Detail.StartsWith("Internet relay connected"), "a successful poll");
        string[] acks = [];
        await Support.Until(() => (acks = Support.RelayAcks(relayJob).Result).Contains("submitted_to_os"), "submitted_to_os acknowledged");
        // The slice takes the last two acknowledgements: handing_to_os, then submitted_to_os.
        // Queued comes earlier.
        Assert.Equal(["handing_to_os", "submitted_to_os"], acks[^2..]);
        Assert.Contains("queued", acks);
        var job = Assert.Single(server.Queue.Snapshot());
        // A job taken from the relay is marked RelayManaged in the local queue.
        Assert.True(job.RelayManaged);
        Assert.True(File.Exists(await Support.PrintedPdf(job)));
    }

    /// <summary>
    /// Changes what the relay's poll answers for jobs labelled "tamper:FIELD=VALUE".
    /// </summary>
    sealed class Tamper() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        // Every request is passed on unchanged. Only poll answers are rewritten: a label that
        // splits on ':' and '=' into exactly "tamper", a field and a value sets that field to the
        // value. For example, "tamper:device_id=111…1" sets device_id to 32 ones.
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            if (!(await request.Content!.ReadAsStringAsync(token)).Contains("print_relay_poll")) return response;
            var jobs = JsonNode.Parse(await response.Content.ReadAsStringAsync(token))!.AsArray();
            foreach (var job in jobs)
                if (((string?)job!["label"])?.Split(':', '=') is ["tamper", var field, var value]) job[field] = value;
            response.Content = new StringContent(jobs.ToJsonString(), Encoding.UTF8, "application/json");
            return response;
        }
    }

    [Fact]
    public async Task A_job_with_another_hash_or_scope_is_refused_and_never_printed()
    {
        await using var server = await Support.StartServer(Support.NewRoot(), transport: new RelayHttpTransport("print_relay_", new Tamper()));
        var enrollment = await Support.Enroll(server, waitForRegistration: false);
        // Zeros for image_sha256 will not match the downloaded bytes, and the other device_id is
        // outside this device's scope. Each job must be acknowledged as rejected and never reach
        // the queue.
        var hash = await Support.SendRelayJob(enrollment.DeviceId, "Standard", "tamper:image_sha256=" + new string('0', 64));
        var scope = await Support.SendRelayJob(enrollment.DeviceId, "Standard", "tamper:device_id=" + new string('1', 32));
        await Support.Until(() => Support.RelayAcks(hash).Result.Contains("rejected") && Support.RelayAcks(scope).Result.Contains("rejected"), "both refused");
        Assert.Empty(server.Queue.Snapshot());
    }

    /// <summary>
    /// Answers the first download with 503, as a relay that is briefly unavailable does.
    /// </summary>
    sealed class FailFirstDownload() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        // Interlocked counts downloads across concurrent requests, so only the very first download
        // gets 503.
        int downloads;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            (await request.Content!.ReadAsStringAsync(token)).Contains("print_relay_download") && Interlocked.Increment(ref downloads) == 1
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : await base.SendAsync(request, token);
    }

    [Fact]
    public async Task A_download_that_fails_in_transit_is_taken_again_on_the_next_poll()
    {
        await using var server = await Support.StartServer(Support.NewRoot(), transport: new RelayHttpTransport("print_relay_", new FailFirstDownload()));
        var enrollment = await Support.Enroll(server, waitForRegistration: false);
        var relayJob = await Support.SendRelayJob(enrollment.DeviceId, "Standard");
        // The failure shows in the status detail. The relay still lists the job as waiting because
        // it was never acknowledged, so a later poll takes it again.
        await Support.Until(() => server.Relay.Status.Detail.StartsWith("Internet relay unavailable: Relay download failed (503)"), "the failed download shown");
        string[] acks = [];
        await Support.Until(() => (acks = Support.RelayAcks(relayJob).Result).Contains("submitted_to_os"), "printed on a later poll");
        // A failed transfer is retried rather than rejected, so no rejected acknowledgement
        // appears.
        Assert.DoesNotContain("rejected", acks);
        Assert.Contains("queued", acks);
        Assert.Equal(["handing_to_os", "submitted_to_os"], acks[^2..]);
        Assert.True(File.Exists(await Support.PrintedPdf(Assert.Single(server.Queue.Snapshot()))));
    }

    [Fact]
    public async Task A_job_for_a_row_without_printer_waits_and_prints_once_the_row_is_saved()
    {
        // An empty stripPrinter leaves the Strip row with no printer. Its job waits with no
        // acknowledgement at all until SaveSettings gives the row BoothStrips, and it then prints
        // there.
        await using var server = await Support.StartServer(Support.NewRoot(), stripPrinter: "");
        var enrollment = await Support.Enroll(server, waitForRegistration: false);
        var relayJob = await Support.SendRelayJob(enrollment.DeviceId, "Strip");
        await Support.Until(() => server.Relay.Status.Detail.Contains("Choose a printer and its driver paper"), "the waiting reason shown");
        Assert.Empty(await Support.RelayAcks(relayJob));
        server.SaveSettings(server.Settings with { Configs = [Support.Row("Standard", "BoothPhotos"), Support.Row("Strip", "BoothStrips")] });
        await Support.Until(() => Support.RelayAcks(relayJob).Result.Contains("submitted_to_os"), "printed after the row was saved");
        Assert.Equal("BoothStrips", Assert.Single(server.Queue.Snapshot()).Destination.Printer);
    }
}
