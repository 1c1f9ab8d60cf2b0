/*
 * Keeps a durable journal of print jobs in one folder and hands queued jobs to a printer adapter.
 * Enqueue checks a JPEG against its destination, stores the image and adds a Queued job; a retried
 * idempotency key returns the earlier job. Every change of the job list happens under one lock and
 * rewrites jobs.json, and the in-memory change is undone if that write fails. ProcessOnce runs one
 * pass per printer, and a semaphore for each printer keeps passes for the same printer from
 * overlapping, moving each job from HandingToOs to SubmittedToOs or NeedsOperator.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;
namespace PhotoBooth.Print;
public sealed class PrintQueue
{
    private readonly string root; private readonly List<PrintJob> jobs; private readonly object sync=new();
    private readonly Dictionary<string,SemaphoreSlim> printers=new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    /// <summary>
    /// A job still in HandingToOs at startup may or may not have reached the OS, so it becomes
    /// NeedsOperator instead of Queued to avoid printing it twice; a missing journal starts an
    /// empty list.
    /// </summary>
    public PrintQueue(string root){ this.root=root; Directory.CreateDirectory(root); if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(root,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute); var path=Path.Combine(root,"jobs.json"); jobs=File.Exists(path)?(JsonSerializer.Deserialize<List<PrintJob>>(File.ReadAllText(path))??throw new InvalidDataException("Invalid journal")):[]; for(int i=0;i<jobs.Count;i++) if(jobs[i].State==JobState.HandingToOs) jobs[i]=jobs[i] with{State=JobState.NeedsOperator,Detail="Server restarted during OS handoff. Check OS queue before explicitly creating a reprint.",Updated=DateTimeOffset.UtcNow}; Persist(); }
    /// <summary>
    /// The temp file is flushed to disk before the move replaces jobs.json, so a crash leaves
    /// either the old or the new journal whole. Callers hold sync, or run it before the queue is
    /// shared.
    /// </summary>
    private void Persist(){ var path=Path.Combine(root,"jobs.json"); var temp=path+".tmp"; using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){ JsonSerializer.Serialize(stream,jobs,Json); stream.Flush(true); } File.Move(temp,path,true); }
    /// <summary>
    /// Callers get a copy they can walk without holding the lock while jobs change.
    /// </summary>
    public IReadOnlyList<PrintJob> Snapshot(){ lock(sync) return jobs.ToArray(); }
    public PrintJob Enqueue(string key,string config,byte[] image,PrinterConfig destination,string outputSpec="",bool relayManaged=false)
    {
        if(key.Length<8||key.Length>128||key.Any(char.IsControl)) throw new ArgumentException("Idempotency-Key must be 8–128 characters");
        // FF D8 and FF D9 are the JPEG start and end markers, so a truncated upload fails here
        // before decoding.
        if(image.Length<4||image.Length>RelayValidation.MaxImageBytes||image[0]!=0xff||image[1]!=0xd8||image[^2]!=0xff||image[^1]!=0xd9) throw new ArgumentException("Expected a complete JPEG, maximum 30 MiB");
        int width,height;
        using(var data=SKData.CreateCopy(image))using(var codec=SKCodec.Create(data))
        {
            // The long cast keeps large dimensions from overflowing: 8000×5000 is exactly
            // 40,000,000 and passes, while 8001×5000 fails.
            if(codec is null||codec.EncodedFormat!=SKEncodedImageFormat.Jpeg||codec.Info.Width<1||codec.Info.Height<1||(long)codec.Info.Width*codec.Info.Height>40000000L)
                throw new ArgumentException("Invalid JPEG or image exceeds 40 megapixels");
            // A full decode catches damage that the header alone does not show.
            width=codec.Info.Width;height=codec.Info.Height;using(var bitmap=new SKBitmap(codec.Info))if(codec.GetPixels(bitmap.Info,bitmap.GetPixels())!=SKCodecResult.Success)throw new ArgumentException("Incomplete or damaged JPEG");
        }
        // The NUL separators keep fields apart, so config "ab" with spec "" hashes differently
        // from config "a" with spec "b".
        string fingerprint=Convert.ToHexString(SHA256.HashData(image.Concat(Encoding.UTF8.GetBytes("\0"+config+"\0"+outputSpec)).ToArray()));
        lock(sync){
            // A replay is matched before the destination checks, so a retry with the same content
            // succeeds even if the printer config has changed since.
            var existing=jobs.FirstOrDefault(j=>j.IdempotencyKey==key); if(existing is not null){ if(existing.Fingerprint!=fingerprint) throw new InvalidOperationException("Idempotency key already used for different image/config"); return existing; }
            if(width!=destination.Width||height!=destination.Height) throw new ArgumentException("JPEG geometry does not match the declared output spec");
            if(string.IsNullOrWhiteSpace(destination.OutputSpec)||destination.OutputSpec!=outputSpec||destination.Width<1||destination.Height<1) throw new ArgumentException("Output spec does not match the assigned printer config");
            if(string.IsNullOrWhiteSpace(destination.Printer)||string.IsNullOrWhiteSpace(destination.Paper))throw new ArgumentException("Config is not assigned to a printer and paper size");
            if(destination.Copies<1||destination.Copies>20)throw new ArgumentException("Copies must be 1–20");
            string id=Guid.NewGuid().ToString("N"); string file=Path.Combine(root,id+".jpg");
            // CreateNew fails rather than overwrite an existing file.
            using(var stream=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(image);stream.Flush(true);}
            // Copying DriverOptions keeps later changes to the caller's dictionary out of the
            // stored job.
            var verifiedDestination=destination with{DriverOptions=destination.DriverOptions is null?null:new Dictionary<string,string>(destination.DriverOptions,StringComparer.Ordinal)};
            var job=new PrintJob(id,key,fingerprint,config,file,verifiedDestination,DateTimeOffset.UtcNow,JobState.Queued,"",relayManaged); jobs.Add(job); try{Persist();}catch{jobs.Remove(job);try{File.Delete(file);}catch{}throw;} return job;
        }
    }
    // Intentionally synchronous and lock-only: callers must not retain the lock across awaited adapter work.
    public void SetState(string id,JobState state,string detail)
    { lock(sync){ int i=jobs.FindIndex(j=>j.Id==id); if(i<0)throw new KeyNotFoundException(); var old=jobs[i]; jobs[i]=old with{State=state,Detail=detail,Updated=DateTimeOffset.UtcNow}; try{Persist();}catch{jobs[i]=old;throw;} } }
    /// <summary>
    /// The check and the change share one lock, so only one caller moves a job out of Queued.
    /// SetState takes the same lock again, which Monitor allows.
    /// </summary>
    private bool BeginHandoff(string id) { lock(sync) { if(jobs.Single(j=>j.Id==id).State!=JobState.Queued) return false; SetState(id,JobState.HandingToOs,"OS handoff started"); return true; } }
    public async Task ProcessOnce(IPrinterAdapter adapter, CancellationToken token=default, Func<PrintJob,CancellationToken,Task<bool>>? beforeRelayHandoff=null)
    {
        var groups=Snapshot().Where(j=>j.State==JobState.Queued).Select(j=>j.Destination.Printer).Distinct(StringComparer.Ordinal);
        await Task.WhenAll(groups.Select(async printer=>
        {
            SemaphoreSlim gate;lock(sync)if(!printers.TryGetValue(printer,out gate!))printers[printer]=gate=new SemaphoreSlim(1,1);
            await gate.WaitAsync(token);
            // A fresh snapshot is taken after the gate is acquired, because an earlier pass may
            // already have handed some jobs off.
            try{foreach(var job in Snapshot().Where(j=>j.State==JobState.Queued&&j.Destination.Printer==printer)){
                token.ThrowIfCancellationRequested();
                // A relay job that is not approved stays Queued and is tried again on the next
                // pass.
                if(job.RelayManaged&&(beforeRelayHandoff is null||!await beforeRelayHandoff(job,token)))continue;
                if(!BeginHandoff(job.Id))continue;
                // Any failure, cancellation included, leaves the job in NeedsOperator, because the
                // OS may already hold it.
                try{string output=await adapter.Submit(job,token);SetState(job.Id,JobState.SubmittedToOs,output+" — OS submission only; physical printing is not confirmed");}
                catch(Exception ex){SetState(job.Id,JobState.NeedsOperator,"OS handoff uncertain: "+ex.Message+". Check OS queue; no automatic retry.");}
            }}
            finally{gate.Release();}
        }));
    }
}
