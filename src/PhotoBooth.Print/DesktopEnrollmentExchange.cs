/*
 * Trades a one-time export ID and verifier for relay enrollment details by posting them as JSON to
 * ClaimEndpoint and checking the reply strictly. The reply must be small, be a JSON object with
 * success set to true, and contain only known, non-repeated fields. The endpoint it names must
 * equal RelayEndpoint before the result of RelayClient.ReadEnrollment is returned. A single
 * HttpClient, owned by the instance and released in Dispose, serves every call under a deadline of
 * at most 20 seconds.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace PhotoBooth.Print;

public sealed class DesktopEnrollmentExchange : IDisposable {
  public const string ClaimEndpoint = "https://relay.example/api/pb/print-enrollment.php";
  public const string RelayEndpoint = "https://relay.example/api/pb/print-relay.php";
  readonly HttpClient http; readonly TimeSpan exchangeTimeout;
  /// <summary>
  /// The default handler does not follow redirects, does not send cookies and does not decompress
  /// responses.
  /// </summary>
  public DesktopEnrollmentExchange() : this(new HttpClientHandler {
    AllowAutoRedirect=false, UseCookies=false,
    AutomaticDecompression=System.Net.DecompressionMethods.None }) {}
  public DesktopEnrollmentExchange(HttpMessageHandler handler, TimeSpan? timeout = null) {
    exchangeTimeout = timeout ?? TimeSpan.FromSeconds(20);
    // A caller-supplied deadline must be greater than zero and no more than 20 seconds; null means
    // 20 seconds.
    if (exchangeTimeout <= TimeSpan.Zero || exchangeTimeout > TimeSpan.FromSeconds(20))
      throw new ArgumentException("Invalid registration exchange deadline");
    // Passing true makes the client own the handler, so Dispose releases both.
    http=new HttpClient(handler,true){Timeout=exchangeTimeout};
  }
  public async Task<RelayEnrollment> ClaimAsync(string exportId,string verifier,CancellationToken token) {
    // exportId must be 32 lowercase hex characters and verifier 64, as checked by
    // BrowserEnrollmentSession.IsLowerHex.
    if(!BrowserEnrollmentSession.IsLowerHex(exportId,32)||!BrowserEnrollmentSession.IsLowerHex(verifier,64))
      throw new ArgumentException("Invalid registration proof");
    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
    // The linked token fires on caller cancellation or after exchangeTimeout, and it also bounds
    // reading the body after the headers arrive.
    deadline.CancelAfter(exchangeTimeout); var exchangeToken=deadline.Token;
    using var request=new HttpRequestMessage(HttpMethod.Post,ClaimEndpoint)
      { Content=JsonContent.Create(new { action="claim_print_relay_enrollment",
        export_id=exportId, claim_verifier=verifier }) };
    request.Headers.Accept.Add(new("application/json"));
    request.Headers.CacheControl=new(){NoCache=true,NoStore=true};
    // Reading headers first lets the declared Content-Length be rejected before any of the body is
    // read.
    using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,exchangeToken);
    if(!response.IsSuccessStatusCode||response.Content.Headers.ContentType?.MediaType!="application/json"||
       response.Content.Headers.ContentLength is > 16_384)
      throw new InvalidDataException("Registration exchange was not completed");
    using var memory=new MemoryStream(); await using var stream=await response.Content.ReadAsStreamAsync(exchangeToken);
    var buffer=new byte[4096];
    while(true){
      // Each read asks only for the room left up to 16,385 bytes, so a body over the 16,384 limit
      // is caught by one extra byte. For example, after 16,380 bytes the next read requests at
      // most 5.
      int read=await stream.ReadAsync(buffer.AsMemory(0,Math.Min(buffer.Length,16_385-(int)memory.Length)),exchangeToken);
      if(read==0)break; memory.Write(buffer,0,read);
      if(memory.Length>16_384)throw new InvalidDataException("Registration exchange was not completed");
    }
    using var doc=JsonDocument.Parse(memory.ToArray(),new JsonDocumentOptions{MaxDepth=8});
    if(doc.RootElement.ValueKind!=JsonValueKind.Object||
       !doc.RootElement.TryGetProperty("success",out var success)||success.ValueKind!=JsonValueKind.True)
      throw new InvalidDataException("Registration exchange was not completed");
    string[] allowed={"success","company_id","site_id","device_id","device_token","endpoint","device_name"};
    var properties=doc.RootElement.EnumerateObject().ToArray();
    // Any name outside the allowed list is rejected, and so is any name that appears more than
    // once.
    if(properties.Any(p=>!allowed.Contains(p.Name))||properties.Select(p=>p.Name).Distinct(StringComparer.Ordinal).Count()!=properties.Length)
      throw new InvalidDataException("Registration returned unexpected fields");
    // The same bytes are decoded as UTF-8 text for RelayClient.ReadEnrollment, which runs only
    // after the structural checks above have passed.
    var enrollment=RelayClient.ReadEnrollment(Encoding.UTF8.GetString(memory.ToArray()));
    if(enrollment.Endpoint!=RelayEndpoint)throw new InvalidDataException("Registration returned an unexpected service");
    // device_name may be absent or null; otherwise it must be a non-blank string of at most 120
    // characters with no control characters.
    if(doc.RootElement.TryGetProperty("device_name",out var n)&&n.ValueKind!=JsonValueKind.Null&&
       (n.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(n.GetString())||
        n.GetString()!.Length>120||n.GetString()!.Any(char.IsControl)))
      throw new InvalidDataException("Registration returned an invalid printer name");
    // Throws OperationCanceledException if the deadline ran out while the reply was being
    // validated.
    exchangeToken.ThrowIfCancellationRequested(); return enrollment;
  }
  public void Dispose()=>http.Dispose();
}
