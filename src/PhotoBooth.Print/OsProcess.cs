/*
 * Runs an executable directly, without a shell, passing each argument separately and adding any
 * extra environment variables. The caller's token is capped at 60 seconds. It returns standard
 * output with surrounding whitespace trimmed, and throws IOException carrying at most the first
 * 500 characters of standard error when the exit code is not zero.
 */
using System.Diagnostics;
namespace PhotoBooth.Print;

public static class OsProcess {
  public static async Task<string> Run(string file, IEnumerable<string> args,
    CancellationToken token, Dictionary<string,string>? env = null) {
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(60));
    token = deadline.Token;
    var start = new ProcessStartInfo(file) { RedirectStandardOutput=true,
      RedirectStandardError=true, UseShellExecute=false, CreateNoWindow=true };
    foreach (var arg in args) start.ArgumentList.Add(arg);
    if (env!=null) foreach (var pair in env) start.Environment[pair.Key]=pair.Value;
    using var process = Process.Start(start) ?? throw new IOException("Could not start printer adapter");
    // Both streams start draining before the wait, so a full output pipe cannot stall the child
    // process.
    var output = process.StandardOutput.ReadToEndAsync(token);
    var error = process.StandardError.ReadToEndAsync(token);
    try { await process.WaitForExitAsync(token); }
    catch { try { process.Kill(true); } catch { } throw; }
    var result = await output; var failure = await error;
    if (process.ExitCode!=0) throw new IOException(failure.Length>500?failure[..500]:failure);
    return result.Trim();
  }
}
