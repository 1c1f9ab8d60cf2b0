/*
 * Drives the CUPS command-line tools through OsProcess: lpstat lists printers, lpoptions reports
 * driver options and the default page size, and lp submits jobs. Submit first checks any requested
 * driver options against what the printer's driver reports, then passes the argument list from
 * BuildArguments to lp. Printer, paper and cutter values must pass Safe before they reach the
 * command line.
 */
namespace PhotoBooth.Print;

public sealed class CupsAdapter : IPrinterAdapter {
  public async Task<IReadOnlyList<DriverOption>> Options(string printer,CancellationToken token){
    if(!Safe(printer))throw new ArgumentException("Invalid printer name");
    return DriverOptions.ParseCups(await OsProcess.Run("/usr/bin/lpoptions",new[]{"-p",printer,"-l"},token));
  }
  /// <summary>
  /// Takes the first line starting with "PageSize/" or "PageSize:", keeps the text after its first
  /// colon, and returns the space-separated value marked with '*' without the star. For example,
  /// "PageSize/Media Size: A4 *Letter" yields "Letter". Returns null when there is no such line or
  /// no starred value.
  /// </summary>
  public async Task<string?> DefaultPaper(string printer,CancellationToken token)
    => (await OsProcess.Run("/usr/bin/lpoptions",new[]{"-p",printer,"-l"},token))
      .Split('\n').FirstOrDefault(l=>l.StartsWith("PageSize/",StringComparison.Ordinal)
        ||l.StartsWith("PageSize:",StringComparison.Ordinal))?.Split(':',2)[^1]
      .Split(' ',StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(v=>v.StartsWith('*'))?.TrimStart('*');
  public async Task<IReadOnlyList<string>> Printers(CancellationToken token)
    => (await OsProcess.Run("/usr/bin/lpstat",new[]{"-e"},token)).Split('\n',StringSplitOptions.RemoveEmptyEntries);
  public async Task<string> Submit(PrintJob job,CancellationToken token){
    if(job.Destination.DriverOptions is{Count:>0} opts){
      var descriptors=await Options(job.Destination.Printer,token);
      DriverOptions.ValidateAgainstDriver(opts,descriptors);
    }
    return await OsProcess.Run("/usr/bin/lp",BuildArguments(job),token);
  }
  public static IReadOnlyList<string> BuildArguments(PrintJob job){
    var p=job.Destination; DriverOptions.ValidateSelections(p.DriverOptions);
    if(p.Copies is<1 or>20) throw new ArgumentException("Copies must be 1–20");
    if(!Safe(p.Printer)||!Safe(p.Paper)||(!string.IsNullOrEmpty(p.Cutter)&&!Safe(p.Cutter)))
      throw new ArgumentException("Invalid driver option");
    var args=new List<string>{"-d",p.Printer,"-n",p.Copies.ToString(),"-t","PhotoBooth "+job.Id,"-o","PageSize="+p.Paper};
    if(!string.IsNullOrEmpty(p.Cutter)){args.Add("-o");args.Add("Cutter="+p.Cutter);}
    // Driver options are appended in ordinal key order, so the same selection always produces the
    // same argument list.
    if(p.DriverOptions is not null) foreach(var pair in p.DriverOptions.OrderBy(x=>x.Key,StringComparer.Ordinal)){args.Add("-o");args.Add(pair.Key+"="+pair.Value);}
    args.AddRange(new[]{"-o","fit-to-page",job.ImagePath});
    return args;
  }
  /// <summary>
  /// Accepts 1–160 letters, digits, underscores, hyphens, spaces or dots. An empty string fails, so
  /// Printer and Paper must be non-empty, while Cutter may be empty and is then left out.
  /// </summary>
  private static bool Safe(string v)=>v.Length is>0and<=160&&v.All(c=>char.IsLetterOrDigit(c)||"_- .".Contains(c));
}
