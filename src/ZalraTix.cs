/*
 * A launcher bootstrap that checks for a newer release, installs it, and then starts the installed
 * program while an update window is shown. Main holds a mutex for this install folder and runs Run
 * on a background task once the window appears. Run fetches an offer, stages and hash-checks the
 * package in a temp folder, and passes it to UpdateTransaction.Apply. After an update, the child
 * gets a nonce and must write a receipt file before ConfirmLaunch is called. Otherwise Recover
 * rolls back. The static fields root, window and child are shared across these steps, and root
 * must be set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TalroNex.Update;

/// <summary>
/// Deserialized from latest.json; Stage requires schema 1, a package size from 1 byte to 256 MiB
/// and a 64-character lowercase hex SHA-256.
/// </summary>
internal sealed class UpdateOffer
{
 public int schema;
 public ReleaseManifest manifest;
 public string packageUrl;
 public long bytes;
 public string sha256;
}

internal static class StartupReceiptWait
{
 /// <summary>
 /// Polls through injected delegates and returns true once the trimmed receipt equals expected. It
 /// returns false if the process has exited without a matching receipt, or when the timeout passes.
 /// With a 120000 ms timeout and 100 ms pauses, that is about 1200 polls.
 /// </summary>
 public static bool Wait(Func<bool> exited,Func<string> read,Func<long> elapsed,Action<int> pause,Action delayed,string expected,int timeoutMs)
 {
  bool delayedShown=false;
  while(elapsed()<timeoutMs)
  {
   // Exit is sampled before the read, so a receipt written just before the child exits still
   // counts as confirmation.
   bool ended=exited();string observed=null;
   // A receipt that is locked or still being written counts as not yet present.
   try{observed=read();}
   catch(IOException){}
   catch(UnauthorizedAccessException){}
   if(observed!=null&&observed.Trim()==expected)return true;
   if(ended)return false;
   // The delayed callback fires at most once, after 20 seconds.
   if(!delayedShown&&elapsed()>=20000){delayedShown=true;delayed();}
   pause(100);
  }
  return false;
 }
}

internal sealed class UpdateWindow:Form
{
 private readonly Label status;private readonly ProgressBar bar;private readonly Button cancel;
 /// <summary>
 /// Run reads this token, and the skip button cancels it.
 /// </summary>
 public readonly CancellationTokenSource Stop=new CancellationTokenSource();
 public UpdateWindow()
 {
  Text="TalroNex · 업데이트";ClientSize=new Size(490,170);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ControlBox=false;BackColor=Color.FromArgb(242,246,249);
  Label header=new Label{Text="프로그램을 준비하고 있습니다",Font=new Font("맑은 고딕",14,FontStyle.Bold),AutoSize=true,Location=new Point(24,20)};Controls.Add(header);
  status=new Label{Text="새 버전을 확인하고 있습니다…",Location=new Point(26,60),Size=new Size(438,35)};Controls.Add(status);
  bar=new ProgressBar{Location=new Point(26,102),Size=new Size(438,10),Style=ProgressBarStyle.Marquee};Controls.Add(bar);
  cancel=new Button{Text="업데이트 건너뛰기",Location=new Point(316,127),Size=new Size(148,28)};cancel.Click+=delegate{Stop.Cancel();cancel.Enabled=false;status.Text="업데이트 확인을 취소하고 기존 버전을 준비합니다…";};Controls.Add(cancel);
 }
 /// <summary>
 /// Called from the background task, so the update is marshalled to the UI thread. applying=true
 /// disables the skip button, because Apply is never given the token.
 /// </summary>
 public void Report(string text,bool applying=false){if(IsDisposed)return;BeginInvoke(new Action(delegate{status.Text=text;if(applying)cancel.Enabled=false;}));}
}

internal class ZalraTix
{
 /// <summary>
 /// The 1 MiB limit matches the size cap Run passes to Fetch for the offer.
 /// </summary>
 private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=12};
 private static string root;private static UpdateWindow window;private static Process child;
 /// <summary>
 /// Accepts only HTTPS on port 443 at the fixed host, with no user info, query or fragment, under
 /// /updates/&lt;product&gt;/. Any percent sign or ".." is rejected. For example, a "?x=1" suffix
 /// fails.
 /// </summary>
 private static bool IsAllowed(Uri uri,string product){return uri.Scheme=="https"&&uri.Host=="download.launcher-host.example"&&uri.Port==443&&uri.UserInfo==""&&uri.Query==""&&uri.Fragment==""&&uri.AbsolutePath.StartsWith("/updates/"+product+"/",StringComparison.Ordinal)&&!uri.AbsolutePath.Contains("%")&&!uri.AbsolutePath.Contains("..");}
 private static byte[] Fetch(Uri uri,long maximum,CancellationToken token)
 {
  // Redirects are disabled, so the final URL is always the one IsAllowed checked.
  HttpWebRequest req=(HttpWebRequest)WebRequest.Create(uri);req.AllowAutoRedirect=false;req.Timeout=8000;req.ReadWriteTimeout=8000;req.UserAgent="TalroNexBootstrap/1.0";
  // Cancelling the token aborts the request, even when it is blocked in GetResponse.
  using(token.Register(delegate{req.Abort();}))using(HttpWebResponse response=(HttpWebResponse)req.GetResponse())
  {
   // ContentLength is -1 when unknown, which passes this check. The loop below enforces the cap on
   // bytes actually read.
   if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>maximum)throw new InvalidDataException("DOWNLOAD_INVALID");
   using(Stream input=response.GetResponseStream())using(MemoryStream output=new MemoryStream())
   {
    byte[] chunk=new byte[65536];int n;
    while((n=input.Read(chunk,0,chunk.Length))>0)
    {
     token.ThrowIfCancellationRequested();
     if(output.Length+n>maximum)throw new InvalidDataException("DOWNLOAD_TOO_LARGE");
     output.Write(chunk,0,n);
    }
    return output.ToArray();
   }
  }
 }
 /// <summary>
 /// Lowercase hex without dashes, the format the offer regex demands.
 /// </summary>
 private static string Sha(byte[] b){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Returns a fresh temp folder holding the verified files. The caller owns it and must delete it
 /// if Apply fails. On any failure here, the folder is removed before rethrowing.
 /// </summary>
 private static string Stage(UpdateOffer offer,CancellationToken token)
 {
  // 268435456 is 256 MiB.
  if(offer.schema!=1||offer.bytes<=0||offer.bytes>268435456L||offer.sha256==null||!Regex.IsMatch(offer.sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("OFFER_INVALID");
  Uri packageUri=new Uri(offer.packageUrl);if(!IsAllowed(packageUri,offer.manifest.product))throw new InvalidDataException("DOWNLOAD_SOURCE_DENIED");
  window.Report("새 버전 파일을 다운로드하고 있습니다…");
  // Fetch caps the download at offer.bytes, and the exact length is then required too, so a
  // shorter body also fails.
  byte[] package=Fetch(packageUri,offer.bytes,token);if(package.LongLength!=offer.bytes||Sha(package)!=offer.sha256)throw new InvalidDataException("DOWNLOAD_HASH_MISMATCH");
  // The try starts only after the folder exists, so the catch can always delete it.
  string staging=Path.Combine(Path.GetTempPath(),"TalroNexUpdate-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);try{
  // ToDictionary throws on duplicate manifest paths. The seen set is case-insensitive, so archive
  // names differing only by case fail as duplicates.
  Dictionary<string,ReleaseFile> expected=offer.manifest.files.ToDictionary(x=>x.path,StringComparer.Ordinal);HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  using(ZipArchive zip=new ZipArchive(new MemoryStream(package),ZipArchiveMode.Read))
  {
   // Equal counts plus a distinct manifest match for each entry mean every manifest file appears
   // exactly once.
   if(zip.Entries.Count!=expected.Count)throw new InvalidDataException("ZIP_FILE_COUNT");
   foreach(ZipArchiveEntry entry in zip.Entries)
   {
    token.ThrowIfCancellationRequested();ReleaseFile expectedFile;
    // The upper 16 bits of ExternalAttributes hold the Unix mode, and type bits 0xA000 mark a
    // symbolic link.
    if(!expected.TryGetValue(entry.FullName,out expectedFile)||!seen.Add(entry.FullName)||entry.Length!=expectedFile.bytes||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("ZIP_ENTRY_INVALID");
    // The destination is built from the manifest path. CreateNew below fails if a file already
    // exists there.
    string destination=Path.Combine(staging,expectedFile.path.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(destination));
    // Bytes are counted while copying because the decompressed stream may differ from the declared
    // entry.Length.
    using(Stream input=entry.Open())using(FileStream fs=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    {byte[] chunk=new byte[65536];long total=0;int n;while((n=input.Read(chunk,0,chunk.Length))>0){token.ThrowIfCancellationRequested();total+=n;if(total>expectedFile.bytes)throw new InvalidDataException("ZIP_LENGTH");fs.Write(chunk,0,n);}if(total!=expectedFile.bytes)throw new InvalidDataException("ZIP_LENGTH");}
    if(UpdateTransaction.Digest(destination)!=expectedFile.sha256)throw new InvalidDataException("ZIP_HASH_MISMATCH");
   }
  }}catch{Directory.Delete(staging,true);throw;}
  return staging;
 }
 private static void Log(string text){Directory.CreateDirectory(Path.Combine(root,".updates"));File.AppendAllText(Path.Combine(root,".updates","launcher.log"),DateTime.UtcNow.ToString("o")+" "+text+Environment.NewLine);}
 /// <summary>
 /// Applies Windows argument quoting. Backslashes before a quote are doubled plus one, and trailing
 /// backslashes are doubled before the closing quote. For example, C:\a b\ becomes "C:\a b\\".
 /// </summary>
 private static string QuoteArgument(string arg){StringBuilder result=new StringBuilder("\"");int backslashes=0;foreach(char ch in arg){if(ch=='\\')backslashes++;else{if(ch=='"'){result.Append('\\',backslashes*2+1);result.Append(ch);}else{result.Append('\\',backslashes);result.Append(ch);}backslashes=0;}}result.Append('\\',backslashes*2);result.Append('"');return result.ToString();}
 /// <summary>
 /// Normalizes viewer input to --open "&lt;full path&gt;" plus one tab option, defaulting to
 /// --new-tab. No arguments yield "", and a lone --help or /? passes through. Duplicate or unknown
 /// options throw ArgumentException.
 /// </summary>
 private static string ViewerArguments(string[] args)
 {
  if(args.Length==0)return "";
  if(args.Length==1&&(args[0]=="--help"||args[0]=="/?"))return args[0];
  string path=null,tab=null;
  for(int i=0;i<args.Length;i++)
  {
   string a=args[i];
   if(a=="--new-tab"||a=="--current-tab"){if(tab!=null)throw new ArgumentException("탭 옵션 중복");tab=a;}
   else
   {
    // --open consumes the next argument even if it starts with "-".
    if(a=="--open"){if(++i>=args.Length)throw new ArgumentException("파일 경로 필요");a=args[i];}
    else if(a.StartsWith("-",StringComparison.Ordinal))throw new ArgumentException("지원하지 않는 옵션");
    // Rejects a second path, and line breaks, NUL or quotes that would break the quoted command
    // line.
    if(path!=null||a.IndexOfAny(new char[]{'\r','\n','\0','"'})>=0)throw new ArgumentException("파일 경로 오류");
    path=Path.GetFullPath(a);
   }
  }
  if(path==null)throw new ArgumentException("파일 경로 필요");
  return "--open "+QuoteArgument(path)+" "+(tab??"--new-tab");
 }
 private static Process Launch(ReleaseManifest current,string nonce,string[] arguments)
 {
  string path=Path.Combine(root,current.entryPoint.Replace('/',Path.DirectorySeparatorChar));ProcessStartInfo info=new ProcessStartInfo{FileName=path,WorkingDirectory=Path.GetDirectoryName(path),UseShellExecute=false};
  // Other products get arguments only for the exact form --open <path>, and nothing otherwise.
  if(current.product=="tcad-viewer")info.Arguments=ViewerArguments(arguments);
  else if(arguments.Length==2&&arguments[0]=="--open"&&!arguments[1].Contains('"'))info.Arguments="--open "+QuoteArgument(Path.GetFullPath(arguments[1]));
  // Removing the variable when there is no nonce keeps an inherited value from reaching a child
  // that was not just updated.
  if(nonce!=null)info.EnvironmentVariables["TALRONEX_UPDATE_NONCE"]=nonce;else info.EnvironmentVariables.Remove("TALRONEX_UPDATE_NONCE");
  return Process.Start(info);
 }
 private static void Run(string[] arguments)
 {
  // Recover runs before the installed manifest is read, so any interrupted earlier transaction is
  // settled first.
  UpdateTransaction tx=new UpdateTransaction(root,p=>window.Report("업데이트 적용 중 · "+Path.GetFileName(p),true),null);tx.Recover();ReleaseManifest installed=UpdateTransaction.ReadManifest(Path.Combine(root,"installed-release.json"));
  bool changed=false;
  try
  {
   Uri offerUri=new Uri("https://download.launcher-host.example/updates/"+installed.product+"/beta/latest.json");
   UpdateOffer offer=Json.Deserialize<UpdateOffer>(Encoding.UTF8.GetString(Fetch(offerUri,1048576,window.Stop.Token)));
   // The manifest is validated before its product and version are trusted.
   if(offer==null||offer.manifest==null)throw new InvalidDataException("OFFER_INVALID");UpdateTransaction.Validate(offer.manifest);
   if(offer.manifest.product!=installed.product)throw new InvalidDataException("PRODUCT_MISMATCH");
   // Updates only to a strictly newer version. An unparsable version throws and is logged as a
   // skip.
   if(new Version(offer.manifest.version)>new Version(installed.version))
   {
    // A final cancellation check comes before Apply. After that point the skip button has no
    // effect.
    string staging=Stage(offer,window.Stop.Token);try{window.Stop.Token.ThrowIfCancellationRequested();window.Report("프로그램 파일을 안전하게 교체하고 있습니다…",true);
    tx.Apply(staging,offer.manifest);}catch{Directory.Delete(staging,true);throw;}installed=offer.manifest;changed=true;Log("APPLIED "+installed.version);
   }
  }
  catch(Exception ex)
  {
   // Any failure, including cancellation, recovers and re-reads the manifest. The existing version
   // then launches without a nonce.
   tx.Recover();changed=false;installed=UpdateTransaction.ReadManifest(Path.Combine(root,"installed-release.json"));
   Log("CHECK_OR_UPDATE_SKIPPED "+ex.GetType().Name);
  }
  string nonce=changed?Guid.NewGuid().ToString("N"):null;
  window.Report((installed.product=="pattern-studio"?"Pattern Studio":installed.product=="tcad-viewer"?"TCAD Viewer":"TCAD")+"를 시작하고 있습니다…",true);
  child=Launch(installed,nonce,arguments);
  if(changed)
  {
   // The receipt name carries the nonce, and its expected content is "<child pid>|<product>". For
   // example, "4120|tcad-viewer".
   string receipt=Path.Combine(root,".updates","ready-"+nonce+".txt");Stopwatch startup=Stopwatch.StartNew();
   bool confirmed=StartupReceiptWait.Wait(delegate{return child.HasExited;},delegate{
    // Files over 128 bytes and reparse points are ignored and treated as absent.
    if(!File.Exists(receipt))return null;FileInfo info=new FileInfo(receipt);if(info.Length>128||(info.Attributes&FileAttributes.ReparsePoint)!=0)return null;return File.ReadAllText(receipt);
   },delegate{return startup.ElapsedMilliseconds;},delegate(int ms){Thread.Sleep(ms);},delegate{window.Report("첫 실행을 준비하고 있습니다. 시작 확인을 기다려주세요…",true);},child.Id+"|"+installed.product,120000);
   // Without confirmation, a child that has exited triggers rollback and a relaunch of the
   // recovered version. A child still running is left alone with only a notice.
   if(confirmed){tx.ConfirmLaunch();Log("CONFIRMED "+installed.version);}
   else if(child.HasExited)
   {
    tx.Recover();installed=UpdateTransaction.ReadManifest(Path.Combine(root,"installed-release.json"));Log("STARTUP_ROLLBACK "+installed.version);child=Launch(installed,null,arguments);
   }
   else
   {
    Log("STARTUP_UNCONFIRMED_WAIT_FOR_CLOSE");
    // Invoke is used because this runs on the background task and the message box needs the
    // window's thread.
    window.Invoke(new Action(delegate{MessageBox.Show("새 버전의 시작 확인이 지연되고 있습니다. 프로그램을 정상 종료한 뒤 다시 실행하면 이전 버전으로 복구됩니다.","업데이트 확인",MessageBoxButtons.OK,MessageBoxIcon.Information);}));
   }
  }
 }
 [STAThread]
 private static int Main(string[] arguments)
 {
  // The trailing separator is trimmed so root has one form for path joins and for the mutex name.
  root=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  try
  {
   // The mutex name hashes the lower-cased root, so every launcher for the same folder shares it
   // regardless of path casing.
   string mutexName="Local\\ZalraTix-"+Sha(Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
   using(Mutex gate=new Mutex(false,mutexName))
   {
    // An abandoned mutex still grants ownership.
    bool owned;try{owned=gate.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
    if(!owned)
    {
     ReleaseManifest current=UpdateTransaction.ReadManifest(Path.Combine(root,"installed-release.json"));
     string expectedPath=Path.GetFullPath(Path.Combine(root,current.entryPoint.Replace('/',Path.DirectorySeparatorChar)));
     bool sameRunning=false;
     // Looks for a running TCADViewer whose main module is this install's entry point. Processes
     // whose module cannot be read are skipped.
     foreach(Process p in Process.GetProcessesByName("TCADViewer")){using(p){try{if(String.Equals(p.MainModule.FileName,expectedPath,StringComparison.OrdinalIgnoreCase))sameRunning=true;}catch{}}}
     // A second launch with arguments for a running viewer starts the viewer directly, without a
     // nonce, and returns its exit code.
     if(current.product=="tcad-viewer"&&arguments.Length>0&&sameRunning)
     {
      using(Process handoff=Launch(current,null,arguments)){handoff.WaitForExit();return handoff.ExitCode;}
     }
     MessageBox.Show("이 설치 폴더의 프로그램이 이미 실행 중입니다.","TalroNex");return 0;
    }
    try
    {
     // Run starts only once the window is shown. Closing the window through BeginInvoke in the
     // finally block ends Application.Run even when Run throws, and the failure is reported
     // afterwards.
     window=new UpdateWindow();Exception failure=null;window.Shown+=delegate{Task.Run(delegate{try{Run(arguments);}catch(Exception e){failure=e;}finally{window.BeginInvoke(new Action(delegate{window.Close();}));}});};Application.Run(window);
     if(failure!=null){MessageBox.Show("프로그램 파일을 안전하게 확인하지 못했습니다. 기존 파일을 보존했습니다. 설치 복구가 필요합니다.\n"+failure.GetType().Name,"TalroNex",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}
     // Main keeps the mutex until the child exits, so another launch from this folder sees it as
     // busy.
     if(child!=null){child.WaitForExit();child.Dispose();}
     return 0;
    }
    finally{gate.ReleaseMutex();}
   }
  }
  catch(Exception e){MessageBox.Show("프로그램을 시작하지 못했습니다. "+e.GetType().Name,"TalroNex");return 1;}
 }
}
