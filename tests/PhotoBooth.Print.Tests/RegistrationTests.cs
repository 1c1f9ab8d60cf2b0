/*
 * Covers registration with the relay service in three ways: through the browser flow, by importing
 * a private registration file, and by disconnecting. The browser tests drive
 * PrintServer.Registration and check its results and the reconciliation state after a cancelled
 * attempt. The claim answer is checked against a fixed reply given by Answer. The import test
 * tracks how the pairing token and the enrollment generation change, so that a browser import
 * started before a disconnect is refused.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace PhotoBooth.Print.Tests;

/// <summary>
/// Registration with the relay service: in the browser, by private file, and disconnecting.
/// </summary>
public sealed class RegistrationTests
{
    /// <summary>
    /// Opens the registration page as the window does; the browser stand-in follows its redirect
    /// to the loopback callback.
    /// </summary>
    static Task OpenBrowser(Uri uri)
    {
        // UseShellExecute hands the address to the system's default handler, and the task ends at
        // once. Registration itself waits for the loopback callback.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Browser_registration_stores_the_enrollment()
    {
        await using var server = new PrintServer(Support.NewRoot(), new CupsAdapter());
        Assert.Equal(BrowserRegistrationResult.Registered, await server.Registration.StartAsync(OpenBrowser));
        Assert.True(server.Relay.Status.Paired);
        Assert.False(server.Registration.NeedsReconciliation);
        // A second start after success reports AlreadyRegistered and makes no new registration.
        Assert.Equal(BrowserRegistrationResult.AlreadyRegistered, await server.Registration.StartAsync(OpenBrowser));
    }

    [Fact]
    public async Task A_callback_with_another_state_is_refused_and_a_cancelled_attempt_waits_for_reset()
    {
        await using var server = new PrintServer(Support.NewRoot(), new CupsAdapter());
        var refused = new TaskCompletionSource<HttpStatusCode>();
        // The opener stops at the registration page's redirect, reads the callback address, and
        // calls it with the state replaced by 64 zeros. The callback answers 400, and the attempt
        // stays running because a wrong state does not end it.
        var attempt = server.Registration.StartAsync(async uri =>
        {
            using var owner = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var callback = (await owner.GetAsync(uri)).Headers.Location!.AbsoluteUri;
            // The state is taken as everything after "state=". The relay's redirect puts it last,
            // after export_id.
            var state = callback[(callback.IndexOf("state=") + 6)..];
            refused.SetResult((await owner.GetAsync(callback.Replace(state, new string('0', 64)))).StatusCode);
        });
        Assert.Equal(HttpStatusCode.BadRequest, await refused.Task);
        Assert.True(server.Registration.IsRunning);
        // Cancelling leaves an Interrupted attempt that needs reconciliation. Each start returns
        // ReconcileRequired until ResetInterruptedAttempt clears it.
        server.Registration.Cancel();
        Assert.Equal(BrowserRegistrationResult.Interrupted, await attempt);
        Assert.True(server.Registration.NeedsReconciliation);
        Assert.Equal(BrowserRegistrationResult.ReconcileRequired, await server.Registration.StartAsync(OpenBrowser));
        Assert.True(server.Registration.ResetInterruptedAttempt());
        Assert.False(server.Registration.NeedsReconciliation);
    }

    /// <summary>
    /// Answers every request with 200 and the given JSON, so the claim checks run with no network.
    /// </summary>
    sealed class Answer(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    [Theory]
    [InlineData(",\"admin\":true", DesktopEnrollmentExchange.RelayEndpoint, "unexpected fields")]
    [InlineData("", "https://relay.example/elsewhere.php", "unexpected service")]
    public async Task A_claim_answer_with_an_unexpected_field_or_endpoint_is_refused(string extra, string endpoint, string message)
    {
        // The answer is otherwise well formed, with a 40-character token. Adding ",\"admin\":true"
        // gives an unlisted field, and the other endpoint names a different service; each must end
        // in InvalidDataException.
        using var exchange = new DesktopEnrollmentExchange(new Answer($"{{\"success\":true,\"company_id\":1,\"site_id\":1,\"device_id\":\"d1\",\"device_token\":\"{new string('t', 40)}\",\"endpoint\":\"{endpoint}\"{extra}}}"));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => exchange.ClaimAsync(new string('a', 32), new string('b', 64), default));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task File_import_and_disconnect_rotate_the_pairing_token_and_a_stale_browser_import_is_refused()
    {
        await using var server = new PrintServer(Support.NewRoot(), new CupsAdapter());
        // The generation is captured before the import and disconnect. After them it is stale, so
        // a browser import carrying it is refused, while a newly captured generation is accepted.
        var generation = server.Relay.CaptureBrowserEnrollmentGeneration();
        var first = server.Settings.PairingToken;
        var enrollment = RelayClient.ReadEnrollment(await Support.EnrollmentFile());
        // Importing a file and disconnecting each replace the pairing token, so booths paired
        // earlier must pair again.
        server.Relay.ImportEnrollment(enrollment);
        var second = server.Settings.PairingToken;
        Assert.NotEqual(first, second);
        Assert.Equal(enrollment.DeviceId, server.Relay.Status.DeviceId);

        server.Relay.Disconnect();
        Assert.NotEqual(second, server.Settings.PairingToken);
        Assert.False(server.Relay.Status.Paired);
        // Disconnecting also clears the local identity, not only the relay pairing.
        Assert.Null(server.Relay.LocalIdentity);
        Assert.False(server.Relay.TryImportBrowserEnrollment(enrollment, generation, default));
        Assert.True(server.Relay.TryImportBrowserEnrollment(enrollment, server.Relay.CaptureBrowserEnrollmentGeneration(), default));
    }

    [Fact]
    public void A_private_registration_file_must_name_an_https_endpoint_and_a_credential()
    {
        // A plain http endpoint is refused, and so is a file with no device_token, both as
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => RelayClient.ReadEnrollment($"{{\"company_id\":1,\"site_id\":1,\"device_id\":\"d1\",\"device_token\":\"{new string('t', 40)}\",\"endpoint\":\"http://relay.example/api\"}}"));
        Assert.Throws<ArgumentException>(() => RelayClient.ReadEnrollment("{\"company_id\":1,\"site_id\":1,\"device_id\":\"d1\",\"endpoint\":\"https://relay.example/api\"}"));
    }
}
