/*
 * Runs a local print server for one storage root, holding a lock file there so that a second
 * server on the same root fails in its constructor. Settings are loaded, validated and rewritten
 * during construction, and SaveSettings later replaces the file in one move. Start opens Kestrel
 * for plain HTTP on Settings.Port and for HTTPS on the next port up, then starts three loops until
 * DisposeAsync cancels them: discovery advertising with relay registration, print-queue
 * processing, and relay polling. Local jobs posted over HTTPS enter the same queue as relay jobs
 * through the relay client's admission check. A queue-worker failure is stored as FatalError,
 * which blocks new jobs and relay polling until restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using SkiaSharp;
using static System.Runtime.InteropServices.RuntimeInformation;

namespace PhotoBooth.Print;
/// <summary>
/// Relay operations, each scoped to one enrollment: list pending envelopes, fetch one job's bytes,
/// and send an acknowledgement that returns the relay's reply.
/// </summary>
public interface IRelayTransport
{
    Task<IReadOnlyList<RelayEnvelope>> PollAsync(RelayEnrollment enrollment, CancellationToken token);
    Task<byte[]> DownloadAsync(RelayEnrollment enrollment, RelayEnvelope job, CancellationToken token);
    Task<RelayAck> AcknowledgeAsync(RelayEnrollment enrollment, RelayAck ack, CancellationToken token);
}
public enum BrowserRegistrationResult { Registered, AlreadyRegistered, InProgress, ReconcileRequired, StorageUnavailable, Interrupted }
/// <summary>
/// Receipt reports any state other than the first three as needs_operator.
/// </summary>
public enum JobState { Queued, HandingToOs, SubmittedToOs, NeedsOperator }
public sealed class PrintServer : IAsyncDisposable
{
 readonly string root;readonly IPrinterAdapter adapter;
 readonly CancellationTokenSource stop=new();
 readonly LanDiscovery discovery=new();
 /// <summary>
 /// Opened with FileShare.None and held for the server's whole life, so another opener of the same
 /// server.lock file fails while this one runs.
 /// </summary>
 readonly FileStream instanceLock;
 public PrintQueue Queue {get;} public RelayClient Relay {get;} public BrowserRegistration Registration {get;}
 public ServerSettings Settings {get;private set;}
 /// <summary>
 /// Caps concurrent local job uploads at two; the POST handler waits zero time, so a third upload
 /// gets 429 instead of queueing.
 /// </summary>
 readonly SemaphoreSlim admission=new(2,2);
 /// <summary>
 /// One pending handoff authorization per job id, compared ordinally; filled and drained by
 /// BeforeRelayHandoff.
 /// </summary>
 readonly ConcurrentDictionary<string,Task<bool>> relayAuthorizations=new(StringComparer.Ordinal);
 WebApplication? app;Task? worker,relayWorker,discoveryWorker;int disposed;string? fatalError;public string? FatalError=>Volatile.Read(ref fatalError);public bool DiscoveryAdvertised{get;private set;}
 readonly RelayHttpTransport relayTransport;readonly LocalCertificate localCertificate;readonly LocalPairing localPairing;public string LocalCertificateSha256=>localCertificate.Sha256;
 /// <summary>
 /// SaveSettings caps Port at 65534, so this stays a valid port; Port 8080 gives HTTPS on 8081.
 /// </summary>
 public int HttpsPort=>Settings.Port+1;
 public PrintServer(string root, IPrinterAdapter adapter, RelayHttpTransport? relayTransport = null)
 {this.root=root;this.adapter=adapter;Directory.CreateDirectory(root);
  instanceLock=new(Path.Combine(root,"server.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // If the queue, settings or certificate step throws, DisposeAsync will never run; the lock must
  // be released here.
  try{Queue=new(Path.Combine(root,"queue"));var settingsPath=Path.Combine(root,"settings.json");
  // A missing file falls back to defaults, while a file that deserializes to null is rejected.
  Settings=File.Exists(settingsPath)?JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(settingsPath))??throw new InvalidDataException("Invalid settings"):ServerSettings.Default;
  // Rewriting at once runs the validation in SaveSettings, so a stored file with bad values stops
  // construction instead of being used.
  SaveSettings(Settings);
  localCertificate=new LocalCertificate(root);}catch{instanceLock.Dispose();throw;}
  this.relayTransport=relayTransport??new RelayHttpTransport("print_relay_");
  Relay=new RelayClient(Path.Combine(root,"relay"),Queue,ResolveRelayDestination,this.relayTransport);
  Registration=new BrowserRegistration(root,Relay,null);
  // When the relay identity changes, the bearer token is replaced by 32 random bytes in hex, which
  // is 64 characters and passes the length check, so earlier local pairings no longer authorize.
  Relay.LocalIdentityChanging+=()=>SaveSettings(Settings with{PairingToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(32))});
  // The token is read through a delegate, so pairing uses whatever token is current when it runs
  // rather than the one at construction.
  localPairing=new LocalPairing((ticket,hash,token)=>Relay.PairLocalAsync(ticket,hash,LocalCertificateSha256,this.relayTransport,()=>Settings.PairingToken,token),null);}
 PrinterConfig ResolveRelayDestination(RelayEnvelope job)
 {if(FatalError!=null)throw new InvalidOperationException("Print queue needs operator attention");
  // SaveSettings forbids duplicate config names, so SingleOrDefault finds at most one match.
  var config=Settings.Configs.SingleOrDefault(c=>c.Name==job.ConfigName)??throw new InvalidOperationException("Choose a printer for this output in Advanced");
  if(string.IsNullOrWhiteSpace(config.Printer)||string.IsNullOrWhiteSpace(config.Paper))throw new InvalidOperationException("Choose a printer and its driver paper before accepting this output");
  // The stored printer and paper are kept; output spec, size and label come from the relay job.
  return config with{OutputSpec=job.OutputSpec,Width=job.Width,Height=job.Height,Label=job.Label};}
 public void SaveSettings(ServerSettings settings)
 {if(settings.Port is <1024 or >65534||string.IsNullOrWhiteSpace(settings.Name)||settings.PairingToken.Length<32)throw new ArgumentException("Invalid server settings");
  if(settings.Configs.Select(c=>c.Name).Distinct().Count()!=settings.Configs.Count||settings.Configs.Any(c=>c.Copies is <1 or >20))throw new ArgumentException("Invalid configs");
  var temp=Path.Combine(root,"settings.json.tmp");var path=Path.Combine(root,"settings.json");
  // Flush(true) pushes the temp file to disk before the move replaces settings.json, so a reader
  // sees the whole old file or the whole new one.
  using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,settings);stream.Flush(true);}
  // The file holds the pairing token, so on Unix only the owner may read or write it.
  if(!OperatingSystem.IsWindows())File.SetUnixFileMode(temp,UnixFileMode.UserRead|UnixFileMode.UserWrite);
  // Settings changes only after the move succeeds, so a failed write leaves the in-memory settings
  // unchanged.
  File.Move(temp,path,true);Settings=settings;}
 public Task<IReadOnlyList<string>> Printers(CancellationToken token=default)=>adapter.Printers(token);
 public Task<string> DefaultPaper(string printer,CancellationToken token=default)=>adapter.DefaultPaper(printer,token);
 public Task<IReadOnlyList<DriverOption>> DriverOptions(string printer,CancellationToken token=default)=>adapter.Options(printer,token);
 public async Task Start()
 {var builder=WebApplication.CreateSlimBuilder();
  // 32,505,856 bytes is 31 MiB, one MiB above the 30 MiB image limit, leaving space for the small
  // form fields.
  builder.Services.Configure<FormOptions>(o=>{o.MultipartBodyLengthLimit=32_505_856;o.ValueLengthLimit=1024;o.ValueCountLimit=8;o.MultipartHeadersCountLimit=16;o.MultipartHeadersLengthLimit=4096;});
  builder.WebHost.ConfigureKestrel(o=>{o.Limits.MaxRequestBodySize=32_505_856;o.ListenAnyIP(Settings.Port);o.ListenAnyIP(HttpsPort,endpoint=>endpoint.UseHttps(localCertificate.Certificate));});
  app=builder.Build();
  // Job submission over plain HTTP is refused before any token check; this test trims a trailing
  // slash and ignores case.
  app.Use(async (context,next)=>{if(!context.Request.IsHttps&&HttpMethods.IsPost(context.Request.Method)&&string.Equals(context.Request.Path.Value?.TrimEnd('/'),"/v1/jobs",StringComparison.OrdinalIgnoreCase)){context.Response.StatusCode=StatusCodes.Status403Forbidden;return;}
   // Any request carrying an Origin header is refused, including pairing.
   if(context.Request.Headers.ContainsKey("Origin")){context.Response.StatusCode=StatusCodes.Status403Forbidden;return;}
   // Only an exact POST to /v1/pair skips the bearer check; its handler does its own verification.
   if(HttpMethods.IsPost(context.Request.Method)&&context.Request.Path.Value=="/v1/pair"){await next(context);return;}
   var presented=Encoding.UTF8.GetBytes(context.Request.Headers.Authorization.ToString()); var expected=Encoding.UTF8.GetBytes("Bearer "+Settings.PairingToken);
   // FixedTimeEquals returns false when the lengths differ, so a missing or short header fails
   // like a wrong token.
   if(!CryptographicOperations.FixedTimeEquals(presented,expected)){context.Response.StatusCode=StatusCodes.Status401Unauthorized;return;}await next(context);});
  app.MapPost("/v1/pair",(HttpContext context)=>localPairing.Handle(context));
  // Unauthorized takes precedence over error; the registered identity is shown only to HTTPS
  // callers.
  app.MapGet("/v1/status",(HttpContext context)=>Results.Ok(new{name=Settings.Name,protocol=1,os=Environment.OSVersion.Platform.ToString(),state=!Relay.CanAdmitLocal(LocalCertificateSha256)?"unauthorized":FatalError==null?"ready":"error",message=!Relay.CanAdmitLocal(LocalCertificateSha256)?"Printer registration needs owner attention in Pilot":FatalError,registeredPrinter=context.Request.IsHttps?Relay.RegisteredLocalIdentity(LocalCertificateSha256):null}));
  // A config is available only when the relay admits local jobs, the queue is healthy, and
  // printer, paper, output spec and both dimensions are all set.
  app.MapGet("/v1/configs",()=>Results.Ok(Settings.Configs.Select(c=>new{c.Name,available=Relay.CanAdmitLocal(LocalCertificateSha256)&&FatalError==null&&!string.IsNullOrWhiteSpace(c.Printer)&&!string.IsNullOrWhiteSpace(c.Paper)&&!string.IsNullOrWhiteSpace(c.OutputSpec)&&c.Width>0&&c.Height>0,c.Printer,c.Paper,cutter=c.Cutter,c.Copies,c.OutputSpec,c.Width,c.Height,c.Label})));
  // A missing key query gives an empty string, which matches a job only if it was queued with an
  // empty key.
  app.MapGet("/v1/jobs",(HttpContext ctx)=>Queue.Snapshot().FirstOrDefault(j=>j.IdempotencyKey==ctx.Request.Query["key"].ToString()) is {} j?Results.Ok(Receipt(j)):Results.NotFound());
  app.MapGet("/v1/jobs/{id}",(string id)=>Queue.Snapshot().FirstOrDefault(j=>j.Id==id) is {} j?Results.Ok(Receipt(j)):Results.NotFound());
   app.MapPost("/v1/jobs",async(HttpContext ctx)=>
  {if(!ctx.Request.IsHttps||!Relay.CanAdmitLocal(LocalCertificateSha256))return Results.StatusCode(StatusCodes.Status403Forbidden);if(FatalError!=null)return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
   if(!await admission.WaitAsync(0,ctx.RequestAborted))return Results.StatusCode(StatusCodes.Status429TooManyRequests);
   try{
   if(!ctx.Request.HasFormContentType)return Results.BadRequest(new{error="Expected multipart/form-data"});
   var form=await ctx.Request.ReadFormAsync(ctx.RequestAborted);var file=form.Files.GetFile("image");if(file==null||file.Length>RelayValidation.MaxImageBytes)return Results.BadRequest(new{error="Image required, maximum 30 MiB"});
   // A retried key whose config name no longer exists reuses the earlier job's destination, so the
   // retry can still return that job.
   var key=form["idempotency_key"].ToString();var requestedConfig=form["config_name"].ToString();var previous=Queue.Snapshot().FirstOrDefault(j=>j.IdempotencyKey==key);var config=Settings.Configs.FirstOrDefault(c=>c.Name==requestedConfig)??previous?.Destination;if(config==null)return Results.BadRequest(new{error="Unknown config"});
   // The token is checked again inside the admission callback, so a token rotated during the
   // upload is refused with 403 before anything is queued.
   using var memory=new MemoryStream();await file.CopyToAsync(memory,ctx.RequestAborted);var existed=previous!=null;var job=Relay.AdmitLocal(LocalCertificateSha256,()=>{if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ctx.Request.Headers.Authorization.ToString()),Encoding.UTF8.GetBytes("Bearer "+Settings.PairingToken)))throw new UnauthorizedAccessException();return Queue.Enqueue(key,requestedConfig,memory.ToArray(),config,form["output_spec"].ToString(),false);});
   // A repeated idempotency key answers 200 with the existing receipt; a new job gets 201 and its
   // location; the admission slot is released on every path.
   return existed?Results.Ok(Receipt(job)):Results.Created("/v1/jobs/"+job.Id,Receipt(job));}catch(UnauthorizedAccessException){return Results.StatusCode(StatusCodes.Status403Forbidden);}catch(InvalidOperationException ex){return Results.Conflict(new{error=ex.Message});}catch(ArgumentException ex){return Results.BadRequest(new{error=ex.Message});}catch(InvalidDataException){return Results.BadRequest(new{error="Invalid multipart request"});}finally{admission.Release();}});
  await app.StartAsync();
  // Each round advertises, tries relay registration with a 10-second limit, then advertises again
  // so a newly registered identity is announced in the same round; failures are ignored and
  // retried after 3 seconds.
  discoveryWorker=Task.Run(async()=>{while(!stop.IsCancellationRequested){DiscoveryAdvertised=discovery.Refresh(Settings.Name,HttpsPort,Relay.RegisteredLocalIdentity(LocalCertificateSha256));try{using var registrationTimeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);registrationTimeout.CancelAfter(TimeSpan.FromSeconds(10));await Relay.RegisterLocalIdentityAsync(LocalCertificateSha256,relayTransport,registrationTimeout.Token);}catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}catch{}DiscoveryAdvertised=discovery.Refresh(Settings.Name,HttpsPort,Relay.RegisteredLocalIdentity(LocalCertificateSha256));try{await Task.Delay(TimeSpan.FromSeconds(3),stop.Token);}catch(OperationCanceledException){break;}}});
  // Any exception other than cancellation on shutdown ends this loop for good and sets FatalError,
  // which stops job posts, relay polling and relay destination lookups.
  worker=Task.Run(async()=>{try{while(!stop.IsCancellationRequested){await Queue.ProcessOnce(adapter,stop.Token,BeforeRelayHandoff);await Task.Delay(500,stop.Token);}}catch(OperationCanceledException) when(stop.IsCancellationRequested){}catch(Exception ex){Volatile.Write(ref fatalError,"Queue stopped: "+ex.Message+". Resolve storage error and restart; inspect OS queue before reprinting uncertain jobs.");}});
  // Relay errors are swallowed and polling retries every 3 seconds, skipping polls while
  // FatalError is set.
  relayWorker=Task.Run(async()=>{while(!stop.IsCancellationRequested){try{if(FatalError==null)await Relay.PollOnceAsync(stop.Token);}catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}catch{}try{await Task.Delay(TimeSpan.FromSeconds(3),stop.Token);}catch(OperationCanceledException){break;}}});}
 /// <summary>
 /// Starts authorization on the first call for a job and answers false until it finishes; e.g. call
 /// one starts it, call two sees it running, call three returns its result. A failed authorization
 /// answers false and is removed, so the next call starts a new one.
 /// </summary>
 async Task<bool> BeforeRelayHandoff(PrintJob job,CancellationToken token)
 {if(!relayAuthorizations.TryGetValue(job.Id,out var pending)){relayAuthorizations[job.Id]=Relay.AuthorizeHandoff(job,token);return false;}if(!pending.IsCompleted)return false;
  relayAuthorizations.TryRemove(job.Id,out _);try{return await pending;}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}catch{return false;}}
 public async ValueTask DisposeAsync()
 {if(Interlocked.Exchange(ref disposed,1)!=0)return;try{await Registration.DisposeAsync();stop.Cancel();if(discoveryWorker!=null)await discoveryWorker.ConfigureAwait(false);discovery.Dispose();if(relayWorker!=null)await relayWorker.ConfigureAwait(false);if(worker!=null)try{await worker.ConfigureAwait(false);}catch(Exception ex){Volatile.Write(ref fatalError,"Queue shutdown: "+ex.Message);}foreach(var task in relayAuthorizations.Values)try{await task.ConfigureAwait(false);}catch{}}
  finally{try{if(app!=null)await app.DisposeAsync().ConfigureAwait(false);}finally{relayTransport.Dispose();localCertificate.Dispose();instanceLock.Dispose();stop.Dispose();admission.Dispose();}}}
 /// <summary>
 /// Any state other than the three named ones is reported as needs_operator. updated_at is the last
 /// state change, or the creation time while the job has had none.
 /// </summary>
 static object Receipt(PrintJob j)=>new{id=j.Id,idempotency_key=j.IdempotencyKey,config_name=j.Config,state=j.State switch{JobState.Queued=>"queued",JobState.HandingToOs=>"handing_to_os",JobState.SubmittedToOs=>"submitted_to_os",_=>"needs_operator"},detail_code=j.Detail,updated_at=j.Updated??j.Created};}
