using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PhotoBooth.Print;
public sealed record RelayEnrollment([property: JsonPropertyName("company_id")] long CompanyId,[property: JsonPropertyName("site_id")] long SiteId,[property: JsonPropertyName("device_id")] string DeviceId,[property: JsonPropertyName("device_token")] string DeviceToken,[property: JsonPropertyName("endpoint")] string Endpoint)
{
 /// <summary>
 /// The token must be 32–512 characters from '!' to '~', which is printable ASCII without spaces.
 /// </summary>
 public void Validate(){ if(!Uri.TryCreate(Endpoint,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length>0||uri.Fragment.Length>0||uri.Query.Length>0) throw new ArgumentException("Relay endpoint must be HTTPS without credentials, query or fragment"); if(CompanyId<1||SiteId<1||!RelayValidation.IsIdentifier(DeviceId))throw new ArgumentException("Invalid relay enrollment scope"); if(string.IsNullOrEmpty(DeviceToken)||DeviceToken.Length is<32 or>512||DeviceToken.Any(c=>c is<'!'or>'~'))throw new ArgumentException("Invalid relay device credential"); }
 /// <summary>
 /// This replaces the record's generated ToString, which would print DeviceToken.
 /// </summary>
 public override string ToString()=>"Relay enrollment for device "+DeviceId+" (credential hidden)";
}
public sealed record RelayEnvelope([property: JsonPropertyName("job_id")] string JobId,[property: JsonPropertyName("idempotency_key")] string IdempotencyKey,[property: JsonPropertyName("company_id")] long CompanyId,[property: JsonPropertyName("site_id")] long SiteId,[property: JsonPropertyName("device_id")] string DeviceId,[property: JsonPropertyName("config_name")] string ConfigName,[property: JsonPropertyName("output_spec")] string OutputSpec,[property: JsonPropertyName("width")] int Width,[property: JsonPropertyName("height")] int Height,[property: JsonPropertyName("label")] string Label,[property: JsonPropertyName("image_sha256")] string ImageSha256,[property: JsonPropertyName("image_length")] int ImageLength,[property: JsonPropertyName("image_mime")] string ImageMime)
{
 /// <summary>
 /// Company, site and device must all match the pairing. DeviceId is compared ordinally.
 /// </summary>
 public void Validate(RelayEnrollment enrollment){ if(CompanyId!=enrollment.CompanyId||SiteId!=enrollment.SiteId||DeviceId!=enrollment.DeviceId)throw new InvalidDataException("Relay job scope differs from this paired device");
 // The size and pixel limits match Enqueue: 31457280 bytes and 40,000,000 pixels. The key allows
 // only ASCII letters, digits and - _ : . characters. The hash must be 64 hex characters, which is
 // a 32-byte SHA-256 digest.
 if(!RelayValidation.IsIdentifier(JobId)||IdempotencyKey is null||IdempotencyKey.Length is<8 or>128||IdempotencyKey.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'&&c!=':'&&c!='.')||ConfigName is not("Standard"or"Strip")||string.IsNullOrWhiteSpace(OutputSpec)||OutputSpec.Length>128||OutputSpec.Any(char.IsControl)||Width<1||Height<1||(long)Width*Height>40_000_000L||Label is null||Label.Length>200||Label.Any(char.IsControl)||ImageLength is<4 or>RelayValidation.MaxImageBytes||ImageMime!="image/jpeg"||ImageSha256 is null||ImageSha256.Length!=64||ImageSha256.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid relay job metadata"); }
}
/// <summary>
/// This computer's standing with the relay service: its enrollment, the relay jobs it took and the
/// state last acknowledged for each, and the local identity (certificate) registered for it. Each
/// is a state file in the relay folder, owner-only, written to a temporary file, flushed and moved
/// into place. Changes of enrollment and admission take one lock.
/// </summary>
public sealed class RelayClient
{
 sealed record RelayJobLink([property: JsonPropertyName("job_id")] string JobId,[property: JsonPropertyName("local_job_id")] string LocalJobId,[property: JsonPropertyName("acknowledged")] string? Acknowledged);
 sealed record LocalRegistration([property: JsonPropertyName("cert_sha256")] string CertSha256,[property: JsonPropertyName("printer")] RegisteredPrinterMetadata Printer);
 const string EnrollmentFile="enrollment.json",JobsFile="jobs.json",IdentityFile="identity.json";
 readonly string directory;readonly PrintQueue queue;readonly Func<RelayEnvelope,PrinterConfig> resolve;readonly IRelayTransport transport;readonly object sync=new();
 RelayEnrollment? enrollment;LocalRegistration? registration;List<RelayJobLink> links=[];long generation;string? deniedCertificate,refreshFrom;bool refreshPending;
 public event Action? LocalIdentityChanging;
 public RelayStatus Status{get;private set;}
 public RelayClient(string directory,PrintQueue queue,Func<RelayEnvelope,PrinterConfig> resolve,IRelayTransport transport)
 {this.directory=directory;this.queue=queue;this.resolve=resolve;this.transport=transport;
  // A folder or enrollment that cannot be read leaves this client unenrolled; CanStartBrowserEnrollment
  // then reports the storage problem.
  try{enrollment=Load<RelayEnrollment>(EnrollmentFile);enrollment?.Validate();registration=Load<LocalRegistration>(IdentityFile);links=Load<List<RelayJobLink>>(JobsFile)??[];}catch{enrollment=null;}
  Status=enrollment is null?new(false,null,"Not registered with the internet relay"):new(true,enrollment.DeviceId,"Registered with the internet relay · connecting…");}
 /// <summary>
 /// Parses a snake_case enrollment (fields it does not name are ignored) and validates it.
 /// </summary>
 public static RelayEnrollment ReadEnrollment(string json)
 {var enrollment=JsonSerializer.Deserialize<RelayEnrollment>(json)??throw new ArgumentException("Empty relay enrollment");enrollment.Validate();return enrollment;}
 public RelayEnrollment? LocalIdentity{get{lock(sync)return enrollment;}}
 public bool LocalAdmissionDenied{get{lock(sync)return deniedCertificate!=null;}}
 /// <summary>
 /// True only while this certificate is registered for the current enrollment and the relay does
 /// not deny it. The registration stored on disk keeps that true across restarts and while the
 /// relay is unreachable.
 /// </summary>
 public bool CanAdmitLocal(string certSha256){lock(sync)return deniedCertificate!=certSha256&&RegisteredLocalIdentity(certSha256)!=null;}
 /// <summary>
 /// Runs the enqueue under the lock that enrollment changes take, so a pairing token rotated by a
 /// new identity cannot pass in between; refused unless CanAdmitLocal.
 /// </summary>
 public PrintJob AdmitLocal(string certSha256,Func<PrintJob> enqueue){lock(sync){if(!CanAdmitLocal(certSha256))throw new UnauthorizedAccessException();return enqueue();}}
 /// <summary>
 /// False while the relay folder cannot be read or written, or its enrollment cannot be read.
 /// </summary>
 public bool CanStartBrowserEnrollment{get{try{lock(sync){Load<RelayEnrollment>(EnrollmentFile)?.Validate();EnsureDirectory();using var probe=new FileStream(Path.Combine(directory,Guid.NewGuid().ToString("N")+".probe"),FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose);}return true;}catch{return false;}}}
 public long CaptureBrowserEnrollmentGeneration(){lock(sync)return generation;}
 /// <summary>
 /// Takes effect only when no import or disconnect happened since the generation was captured,
 /// nothing is enrolled and the token is not cancelled.
 /// </summary>
 public bool TryImportBrowserEnrollment(RelayEnrollment enrollment,long generation,CancellationToken token)
 {lock(sync){if(generation!=this.generation||this.enrollment!=null||token.IsCancellationRequested)return false;ImportEnrollment(enrollment);return true;}}
 /// <summary>
 /// The new identity replaces any earlier one and forgets all that was registered for it.
 /// LocalIdentityChanging is raised first.
 /// </summary>
 public void ImportEnrollment(RelayEnrollment enrollment)
 {enrollment.Validate();lock(sync){LocalIdentityChanging?.Invoke();Forget();Save(EnrollmentFile,enrollment);this.enrollment=enrollment;Status=new(true,enrollment.DeviceId,"Registered with the internet relay · connecting…");}}
 public void Disconnect(){lock(sync){LocalIdentityChanging?.Invoke();Forget();Status=new(false,null,"Disconnected from the internet relay");}}
 void Forget(){EnsureDirectory();foreach(var file in new[]{EnrollmentFile,IdentityFile,JobsFile})File.Delete(Path.Combine(directory,file));enrollment=null;registration=null;links=[];generation++;deniedCertificate=null;refreshPending=false;}
 /// <summary>
 /// Takes the relay's waiting jobs: each is checked against the enrollment, its row resolved (a
 /// row with no printer leaves the job waiting on the relay, and the reason in Status), downloaded,
 /// checked against its length and SHA-256, enqueued under its idempotency key and acknowledged
 /// with the local job's state; a refused job is acknowledged as rejected. Then every relay job
 /// whose local state moved since its last acknowledgement is acknowledged again.
 /// </summary>
 public async Task PollOnceAsync(CancellationToken token)
 {var current=LocalIdentity;if(current is null)return;
  try{string? waiting=null;
   foreach(var job in await transport.PollAsync(current,token)){
    PrintJob local;
    try{job.Validate(current);
     PrinterConfig destination;try{destination=resolve(job);}catch(InvalidOperationException ex){waiting=ex.Message;continue;}
     var image=await transport.DownloadAsync(current,job,token);
     if(image.Length!=job.ImageLength||!Convert.ToHexString(SHA256.HashData(image)).Equals(job.ImageSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Relay image differs from its job");
     local=queue.Enqueue(job.IdempotencyKey,job.ConfigName,image,destination,job.OutputSpec,relayManaged:true);}
    catch(Exception ex) when(ex is InvalidDataException or ArgumentException or InvalidOperationException)
    {await transport.AcknowledgeAsync(current,new(current.DeviceId,job.JobId??"","","rejected",ex.Message),token);continue;}
    lock(sync){if(enrollment!=current)return;if(!links.Any(l=>l.JobId==job.JobId)){links.Add(new(job.JobId,local.Id,null));Save(JobsFile,links);}}}
   var jobs=queue.Snapshot().ToDictionary(j=>j.Id);
   foreach(var link in LinksOf(current)){
    if(!jobs.TryGetValue(link.LocalJobId,out var local))continue;var state=StateWord(local.State);if(state==link.Acknowledged)continue;
    await transport.AcknowledgeAsync(current,new(current.DeviceId,link.JobId,local.Id,state,local.Detail),token);Acknowledged(current,link.JobId,state);}
   lock(sync)if(enrollment==current)Status=new(true,current.DeviceId,"Internet relay connected"+(waiting is null?"":" · a relay job is waiting: "+waiting));}
  catch(Exception ex) when(!token.IsCancellationRequested){lock(sync)if(enrollment==current)Status=new(true,current.DeviceId,"Internet relay unavailable: "+ex.Message);throw;}}
 /// <summary>
 /// Asks the relay, by acknowledging handing_to_os, whether this relay job may go to the printer
 /// now. Only an answer that repeats this job and state confirms it.
 /// </summary>
 public async Task<bool> AuthorizeHandoff(PrintJob job,CancellationToken token)
 {var current=LocalIdentity;var link=current is null?null:LinksOf(current).FirstOrDefault(l=>l.LocalJobId==job.Id);if(current is null||link is null)return false;
  var answer=await transport.AcknowledgeAsync(current,new(current.DeviceId,link.JobId,job.Id,"handing_to_os","Authorize OS handoff"),token);
  if(answer.DeviceId!=current.DeviceId||answer.JobId!=link.JobId||answer.LocalJobId!=job.Id||answer.State!="handing_to_os")return false;
  Acknowledged(current,link.JobId,"handing_to_os");return true;}
 RelayJobLink[] LinksOf(RelayEnrollment current){lock(sync)return enrollment==current?links.ToArray():[];}
 void Acknowledged(RelayEnrollment current,string jobId,string state){lock(sync){if(enrollment!=current)return;var i=links.FindIndex(l=>l.JobId==jobId);if(i<0)return;links[i]=links[i] with{Acknowledged=state};Save(JobsFile,links);}}
 static string StateWord(JobState state)=>state switch{JobState.Queued=>"queued",JobState.HandingToOs=>"handing_to_os",JobState.SubmittedToOs=>"submitted_to_os",_=>"needs_operator"};
 /// <summary>
 /// Registers this certificate's SHA-256 with the relay when it is not registered for the current
 /// enrollment or a name refresh is pending, and stores the printer the relay answers. A refusal
 /// denies local admission until a later registration is accepted or the enrollment changes.
 /// </summary>
 public async Task RegisterLocalIdentityAsync(string certSha256,RelayHttpTransport transport,CancellationToken token)
 {RelayEnrollment? current;lock(sync){current=enrollment;if(current is null||(!refreshPending&&RegisteredLocalIdentity(certSha256)!=null))return;}
  RegisteredPrinterMetadata printer;
  try{printer=await transport.RegisterLocalIdentityAsync(current,certSha256,token);}
  catch(UnauthorizedAccessException){lock(sync)if(enrollment==current)deniedCertificate=certSha256;return;}
  if(printer.CompanyId!=current.CompanyId||printer.SiteId!=current.SiteId||printer.DeviceId!=current.DeviceId||string.IsNullOrWhiteSpace(printer.DeviceName)||printer.DeviceName.Length>120||printer.DeviceName.Any(char.IsControl))throw new InvalidDataException("Relay returned another printer");
  lock(sync){if(enrollment!=current)return;var stored=new LocalRegistration(certSha256,printer);Save(IdentityFile,stored);registration=stored;deniedCertificate=null;if(refreshPending&&printer.DeviceName!=refreshFrom)refreshPending=false;}}
 public RegisteredPrinterMetadata? RegisteredLocalIdentity(string certSha256){lock(sync)return enrollment is not null&&registration is{} r&&r.CertSha256==certSha256&&r.Printer.DeviceId==enrollment.DeviceId&&r.Printer.CompanyId==enrollment.CompanyId&&r.Printer.SiteId==enrollment.SiteId?r.Printer:null;}
 RegisteredPrinterMetadata? Registered{get{lock(sync)return registration is{} r?RegisteredLocalIdentity(r.CertSha256):null;}}
 public string? RegisteredLocalName=>Registered?.DeviceName;
 public Uri? PrinterRenameUri=>Registered is{} printer?PrinterManagement.RenameUri(printer.DeviceId):null;
 /// <summary>
 /// Makes the following registration passes fetch the name again until the relay answers a new
 /// one; false when nothing is registered.
 /// </summary>
 public bool RequestRegisteredNameRefresh(){lock(sync){if(Registered is not{} printer)return false;refreshFrom=printer.DeviceName;refreshPending=true;return true;}}
 /// <summary>
 /// Asks the relay to confirm the booth's ticket and verifier hash for this device and
 /// certificate, and answers the current pairing token only on confirmation.
 /// </summary>
 public async Task<string> PairLocalAsync(string ticket,string verifierSha256,string certSha256,RelayHttpTransport transport,Func<string> currentToken,CancellationToken token)
 {var current=LocalIdentity;if(current is null||!CanAdmitLocal(certSha256))throw new UnauthorizedAccessException("This printer is not registered");
  if(!await transport.ConfirmLocalPairingAsync(current,ticket,verifierSha256,certSha256,token))throw new UnauthorizedAccessException("Pairing was not confirmed");
  lock(sync){if(enrollment!=current)throw new UnauthorizedAccessException("Registration changed");return currentToken();}}
 void EnsureDirectory(){Directory.CreateDirectory(directory);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(directory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);}
 T? Load<T>(string name) where T:class{var path=Path.Combine(directory,name);return File.Exists(path)?JsonSerializer.Deserialize<T>(File.ReadAllText(path))??throw new InvalidDataException("Invalid relay state"):null;}
 void Save<T>(string name,T value)
 {EnsureDirectory();var path=Path.Combine(directory,name);var temp=path+".tmp";var options=new FileStreamOptions{Mode=FileMode.Create,Access=FileAccess.Write,Share=FileShare.None};if(!OperatingSystem.IsWindows())options.UnixCreateMode=UnixFileMode.UserRead|UnixFileMode.UserWrite;
  using(var stream=new FileStream(temp,options)){JsonSerializer.Serialize(stream,value);stream.Flush(true);}File.Move(temp,path,true);}
}
