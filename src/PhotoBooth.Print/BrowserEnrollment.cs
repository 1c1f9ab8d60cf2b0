/*
 * Runs a one-shot registration through the browser. A loopback HTTP listener on a port the OS
 * picks receives a redirect carrying an export id and a state value. The desktop then claims the
 * enrollment with a random verifier; the browser URL carries only the SHA-256 hex of that
 * verifier. BrowserRegistration sets the order: check the relay, start the session, write a
 * pending marker, open the browser, await Completion, import the result, and delete the marker.
 * The marker's phase lives on disk, so an interrupted attempt blocks new ones until it is reset.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PhotoBooth.Print;

/// <summary>
/// Owns one listener for one attempt; callers must dispose it to stop the host and wipe the
/// verifier.
/// </summary>
public sealed class BrowserEnrollmentSession : IAsyncDisposable
{
    public const string CallbackPath = "/pilot-print/callback", ConnectEndpoint = "https://connect.example/pilot/print-server-connect.php";
    /// <summary>
    /// RunContinuationsAsynchronously keeps Complete's continuation, which calls beforeClaim and
    /// the claim, off the request thread that calls TrySetResult in Handle.
    /// </summary>
    private readonly TaskCompletionSource<string> callback = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource stop;
    /// <summary>
    /// 32 random bytes. The claim sends their lowercase hex, and they are zeroed when Complete ends
    /// and again on dispose.
    /// </summary>
    private readonly byte[] verifier = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    private readonly WebApplication host;
    /// <summary>
    /// 64 lowercase hex characters that the callback must echo exactly.
    /// </summary>
    private readonly string state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private readonly DesktopEnrollmentExchange exchange;
    private readonly Action beforeClaim;
    /// <summary>
    /// accepted flips from 0 to 1 for the first valid callback; disposed makes a second
    /// DisposeAsync return at once.
    /// </summary>
    private int accepted, disposed;
    public string RequestId { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public Uri CallbackUri { get; private set; } = null!;
    public Uri BrowserUri { get; private set; } = null!;
    public Task<RelayEnrollment> Completion { get; private set; } = null!;
    /// <summary>
    /// Set just before ClaimAsync, so true means the claim may have gone out even if Completion
    /// later faults.
    /// </summary>
    public bool ClaimMayHaveDispatched { get; private set; }
    private BrowserEnrollmentSession(WebApplication host, DesktopEnrollmentExchange exchange, Action beforeClaim, CancellationToken token, TimeSpan lifetime)
    {
        this.host = host;this.exchange = exchange;this.beforeClaim = beforeClaim;
        // Linked to the caller's token and also cancelled when the lifetime ends; after that
        // Handle answers 410 and Complete stops waiting.
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(lifetime);
    }
    /// <summary>
    /// Requires the exact length and only 0-9 or a-f, so uppercase fails; null fails because
    /// null?.Length == length is false.
    /// </summary>
    public static bool IsLowerHex(string? value, int length) => value?.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Accepts the callback path plus exactly two fields, export_id and state, in either order and
    /// each once. A value containing '=' or a third field such as "&amp;x=1" fails.
    /// </summary>
    public static bool TryReadCallback(string? target, string expectedState, out string exportId)
    {
        exportId = "";
        // The 256-character cap bounds the work done on the target, and the path prefix is
        // compared ordinally, so a case difference fails.
        if (!IsLowerHex(expectedState, 64) || target is null || target.Length > 256 || !target.StartsWith(CallbackPath + "?", StringComparison.Ordinal)) return false;
        var parts = target[(CallbackPath.Length + 1)..].Split('&');
        if (parts.Length != 2) return false;
        string? id = null, candidate = null;
        foreach (var field in parts)
        {
            var pair = field.Split('=');
            if (pair.Length != 2) return false;
            // A repeated key falls through to the final else and fails, because each branch only
            // takes a field while its slot is still null.
            if (pair[0] == "export_id" && id is null) id = pair[1];
            else if (pair[0] == "state" && candidate is null) candidate = pair[1];
            else return false;
        }
        // Both values are checked as 64 hex before FixedTimeEquals, so the byte arrays always have
        // equal length.
        if (!IsLowerHex(id, 32) || !IsLowerHex(candidate, 64) || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate!), Encoding.ASCII.GetBytes(expectedState))) return false;
        exportId = id!;
        return true;
    }
    public static async Task<BrowserEnrollmentSession> StartAsync(DesktopEnrollmentExchange exchange, Action beforeClaim, CancellationToken token, TimeSpan? lifetime = null)
    {
        token.ThrowIfCancellationRequested();
        // Ten minutes is both the default and the maximum; zero or negative lifetimes are also
        // rejected.
        var window = lifetime ?? TimeSpan.FromMinutes(10);
        if (window <= TimeSpan.Zero || window > TimeSpan.FromMinutes(10)) throw new ArgumentException("Invalid registration lifetime");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // A short shutdown timeout keeps the StopAsync in DisposeAsync brief.
        builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(2));
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, 0, endpoint => endpoint.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http1);
            // Zero body size; Handle also rejects any Content-Length above 0 and any
            // Transfer-Encoding header.
            options.Limits.MaxRequestBodySize = 0;
            options.Limits.MaxRequestLineSize = 512;
            options.Limits.MaxRequestHeadersTotalSize = 4 * 1024;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
            options.Limits.MaxConcurrentConnections = 8;
        });
        var host = builder.Build();
        var session = new BrowserEnrollmentSession(host, exchange, beforeClaim, token, window);
        // Every request reaches Handle whatever its path; TryReadCallback checks the path.
        host.Run(session.Handle);
        try
        {
            await host.StartAsync(token);
            // The port is known only after binding, so the address is read after StartAsync;
            // Single fits the one configured endpoint.
            var address = host.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.Single();
            var uri = new Uri(address);
            if (uri.Host != "127.0.0.1" || uri.Port < 1024) throw new InvalidOperationException("Registration callback could not bind safely");
            session.CallbackUri = new(address + CallbackPath);
            var verifierText = Convert.ToHexString(session.verifier).ToLowerInvariant();
            // challenge = hex(SHA-256(UTF-8 bytes of the lowercase verifier hex)); the URL carries
            // only this hash, and ClaimAsync later gets the hex itself.
            var challenge = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(verifierText))).ToLowerInvariant();
            // Only redirect_uri needs escaping; the other values are hex.
            session.BrowserUri = new($"{ConnectEndpoint}?request_id={session.RequestId}&client_secret_sha256={challenge}&state={session.state}&redirect_uri={Uri.EscapeDataString(session.CallbackUri.AbsoluteUri)}");
            // Until CallbackUri is set, Handle rejects every request, so starting Complete here
            // means it can only see callbacks aimed at the bound address.
            session.Completion = session.Complete();
            return session;
        }
        catch
        {
            // The session is never returned on failure, so cancel, wipe, and dispose here before
            // rethrowing.
            session.stop.Cancel();
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(session.verifier);
            session.stop.Dispose();
            await host.DisposeAsync();
            throw;
        }
    }
    private async Task Handle(HttpContext context)
    {
        // Set before any early return, so 400, 409 and 410 responses carry these headers too.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        var target = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget;
        if (stop.IsCancellationRequested) { context.Response.StatusCode = StatusCodes.Status410Gone; return; }
        if (CallbackUri is null || context.Request.Method != "GET" || context.Request.Host.Value != CallbackUri.Authority ||
            !IPAddress.Loopback.Equals(context.Connection.RemoteIpAddress) || context.Request.Headers.ContainsKey("Origin") || context.Request.ContentLength is > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding") || !TryReadCallback(target, state, out var exportId)) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        // Only the first valid callback wins; later ones get 409 even with the right state.
        if (Interlocked.CompareExchange(ref accepted, 1, 0) != 0) { context.Response.StatusCode = StatusCodes.Status409Conflict; return; }
        callback.TrySetResult(exportId);
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync("Registration received. Return to Pilot Booth Server.");
    }
    /// <summary>
    /// Waits for the callback within the stop token, then runs beforeClaim, checks cancellation
    /// again, and claims. The finally wipes the verifier whether the claim succeeds or not.
    /// </summary>
    private async Task<RelayEnrollment> Complete()
    {
        try
        {
            var exportId = await callback.Task.WaitAsync(stop.Token);
            stop.Token.ThrowIfCancellationRequested();
            // If beforeClaim throws, no claim is made and ClaimMayHaveDispatched stays false.
            beforeClaim();
            stop.Token.ThrowIfCancellationRequested();
            ClaimMayHaveDispatched = true;
            return await exchange.ClaimAsync(exportId, Convert.ToHexString(verifier).ToLowerInvariant(), stop.Token);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(verifier); }
    }
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel();
        try
        {
            if (Completion is not null)
            {
                // Awaiting Completion lets an in-flight claim finish or see the cancellation
                // before the host stops; its outcome belongs to whoever awaits Completion.
                try { await Completion; }
                catch { }
            }
            await host.StopAsync();
        }
        finally
        {
            await host.DisposeAsync();
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(verifier);
            stop.Dispose();
        }
    }

    /// <summary>
    /// Keeps the state, verifier and URLs out of any string formatting or logging of the session.
    /// </summary>
    public override string ToString() => "Pilot browser registration (proof hidden)";
}

/// <summary>
/// File-backed record of one attempt's phase; the lock serializes calls only within one instance.
/// </summary>
public sealed class PendingBrowserRegistration
{
    private sealed record Marker(string RequestId, DateTimeOffset Created, string Phase);
    /// <summary>
    /// Order matters: Advance only moves to a phase with a higher index.
    /// </summary>
    private static readonly string[] Phases = ["prepared", "awaiting_owner", "claim_dispatched", "delivery_uncertain"];
    private readonly string directory, path;
    private readonly object sync = new();
    public PendingBrowserRegistration(string root)
    { directory=Path.Combine(root,"browser-registration");path=Path.Combine(directory,"pending.json"); }
    /// <summary>
    /// Any error other than a missing file or directory counts as existing, so an unreadable marker
    /// still blocks new attempts.
    /// </summary>
    public bool Exists { get { try { File.GetAttributes(path);return true;} catch (FileNotFoundException){return false;} catch (DirectoryNotFoundException){return false;} catch {return true;} } }
    /// <summary>
    /// On Windows, inheritance is cut and full control is granted only to the current user and
    /// LocalSystem; elsewhere the mode is owner read, write and execute.
    /// </summary>
    private void EnsurePrivateDirectory()
    {
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsWindows()) {
            var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Cannot secure registration storage");
            var rules = new System.Security.AccessControl.DirectorySecurity();
            rules.SetAccessRuleProtection(isProtected:true, preserveInheritance:false);
            rules.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(owner, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            rules.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null),
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(directory).SetAccessControl(rules);
        } else File.SetUnixFileMode(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite |UnixFileMode.UserRead);
    }
    private Marker Read()
    {
        // Files over 2048 bytes, unparsable JSON, a bad request id or an unknown phase all throw
        // InvalidDataException.
        if (new FileInfo(path).Length > 2048) throw new InvalidDataException("Registration needs reconciliation");
        var marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(path)) ?? throw new InvalidDataException("Registration needs reconciliation");
        if (!BrowserEnrollmentSession.IsLowerHex(marker.RequestId,32) || !Phases.Contains(marker.Phase)) throw new InvalidDataException("Registration needs reconciliation");
        return marker;
    }
    /// <summary>
    /// Writes a unique temp file in the same directory, flushes it to disk, then moves it into
    /// place. With replace false the move fails if a marker already exists, and the finally removes
    /// a temp file the move did not consume.
    /// </summary>
    private void Write(Marker marker,bool replace)
    {
        EnsurePrivateDirectory();
        var temporary=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            var options=new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None};
            if(!OperatingSystem.IsWindows())options.UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite;
            using (var stream=new FileStream(temporary,options))
            {JsonSerializer.Serialize(stream,marker);stream.Flush(true);}
            File.Move(temporary,path,replace);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public void Prepare(string requestId)
    {
        // Refuses while any marker exists, valid or not.
        lock(sync){if(Exists)throw new InvalidOperationException("Registration needs reconciliation");Write(new(requestId,DateTimeOffset.UtcNow,"prepared"),false);}
    }
    public void Advance(string requestId,string phase)
    {
        lock(sync){var current=Read();if(current.RequestId!=requestId||!Phases.Contains(phase))throw new InvalidOperationException("Registration attempt changed");
            // An equal or lower phase is ignored. With "claim_dispatched" stored, Advance to
            // "awaiting_owner" (index 1 < 2) writes nothing, which covers a callback that arrives
            // before Run advances to awaiting_owner.
            if(Array.IndexOf(Phases,phase)>Array.IndexOf(Phases,current.Phase))Write(current with{Phase=phase},true);}
    }
    public void Complete(string requestId)
    {lock(sync){if(Read().RequestId!=requestId)throw new InvalidOperationException("Registration attempt changed");File.Delete(path);}}
    public void Reset(){lock(sync){if(Exists)File.Delete(path);}}
}

/// <summary>
/// Allows one run at a time and reports outcomes as result values, not exceptions.
/// </summary>
public sealed class BrowserRegistration : IAsyncDisposable
{
    private readonly RelayClient relay;
    private readonly DesktopEnrollmentExchange exchange;
    private readonly PendingBrowserRegistration pending;
    private readonly object sync = new();
    private CancellationTokenSource? runCancellation;
    private Task<BrowserRegistrationResult>? active;
    private bool disposed;
    /// <summary>
    /// runCancellation is non-null exactly while a run is active; Run's finally clears it.
    /// </summary>
    public bool IsRunning { get { lock (sync) return runCancellation != null; } }
    public bool NeedsReconciliation => pending.Exists;
    public BrowserRegistration(string root, RelayClient relay, DesktopEnrollmentExchange? exchange = null)
    { this.relay = relay; this.exchange = exchange ?? new DesktopEnrollmentExchange(); pending = new(root); }
    public Task<BrowserRegistrationResult> StartAsync(Func<Uri, Task> openBrowser, CancellationToken token = default)
    {
        // After dispose, this returns Interrupted without starting; while a run is active, it
        // returns InProgress.
        lock(sync){if(disposed)return Task.FromResult(BrowserRegistrationResult.Interrupted);
            if(runCancellation != null)return Task.FromResult(BrowserRegistrationResult.InProgress);
            // active is set under the lock so DisposeAsync can await the running task.
            runCancellation=CancellationTokenSource.CreateLinkedTokenSource(token);return active=Run(openBrowser,runCancellation.Token);}
    }
    private async Task<BrowserRegistrationResult> Run(Func<Uri,Task>openBrowser,CancellationToken token)
    {
        BrowserEnrollmentSession? session=null;var uncertain=false;
        try
        {
            token.ThrowIfCancellationRequested();
            // Checks go in order: already paired, relay not ready, then an unresolved marker.
            if(relay.Status.Paired)return BrowserRegistrationResult.AlreadyRegistered;
            if(!relay.CanStartBrowserEnrollment)return BrowserRegistrationResult.StorageUnavailable;
            if(pending.Exists)return BrowserRegistrationResult.ReconcileRequired;
            var admissionGeneration=relay.CaptureBrowserEnrollmentGeneration();
            // The callback moves the marker to claim_dispatched just before the claim is sent.
            session=await BrowserEnrollmentSession.StartAsync(exchange,()=>pending.Advance(session!.RequestId,"claim_dispatched"),token);
            // The marker is written only after the listener is up. From here a failure marks
            // delivery_uncertain instead of leaving the phase as is.
            pending.Prepare(session.RequestId);uncertain=true;
            await openBrowser(session.BrowserUri);
            pending.Advance(session.RequestId,"awaiting_owner");
            // Completion throws on cancellation, timeout or a failed claim, which lands in the
            // catch.
            var enrollment=await session.Completion;token.ThrowIfCancellationRequested();
            // A refused import keeps the marker, so NeedsReconciliation stays true.
            if(!relay.TryImportBrowserEnrollment(enrollment,admissionGeneration,token))return BrowserRegistrationResult.ReconcileRequired;
            pending.Complete(session.RequestId);return BrowserRegistrationResult.Registered;
        }
        catch
        {
            // Marker errors are swallowed so the result is always Interrupted.
            if(uncertain&&session!=null)try{pending.Advance(session.RequestId,"delivery_uncertain");}catch{}
            return BrowserRegistrationResult.Interrupted;
        }
        finally
        {
            try{if(session!=null)await session.DisposeAsync();}catch{}
            // Clearing runCancellation lets the next StartAsync begin a new run.
            lock(sync){runCancellation?.Dispose();runCancellation=null;}
        }
    }
    public void Cancel()
    {lock(sync)runCancellation?.Cancel();}
    public bool ResetInterruptedAttempt()
    {
        // Refuses while a run is active; otherwise deletes any marker.
        lock(sync){if(runCancellation!=null)return false;pending.Reset();return true;}
    }
    public async ValueTask DisposeAsync()
    {
        Task<BrowserRegistrationResult>? current;
        lock(sync){if(disposed)return;disposed=true;runCancellation?.Cancel();current=active;}
        // Run turns its failures into result values, so awaiting it here lets the session shut
        // down before the exchange is disposed.
        if(current!=null)await current;exchange.Dispose();
    }
}
