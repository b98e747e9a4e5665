/*
 * Chooses between a bundled web renderer and downloaded versions of it kept in folders under root,
 * and records that choice as key=value lines in state.txt. CheckAsync reads a small manifest and
 * downloads the named zip when its version is new. Stage then checks the zip's size and SHA-256,
 * unpacks it under entry limits and moves it into a folder named by the version as the staged
 * candidate. BeginTrial points Current at the candidate, and Confirm or Rollback settles it. All
 * state changes happen under the gate lock.
 */
namespace ValnoRex.Screensaver;

using System.Linq;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;
/// <summary>
/// state uses the keys base, active, previous, staged, inflight and rejected, and each value is a
/// 64-character lowercase hex version.
/// </summary>
public sealed class RendererCache{public const int Protocol=1;public const long DownloadLimit=64L*1024*1024;public const long ExpandedLimit=128L*1024*1024;readonly string root,bundled,embedded,server;readonly object gate=new();readonly Dictionary<string,string>state=new();
public string Current{get;private set;}="";
public bool HasStaged{get{lock(gate)return Get("staged").Length>0;}}
public RendererCache(string root,string bundled,string server="https://runtime.example/api/player-runtime/"){this.root=Path.GetFullPath(root);this.bundled=bundled;this.server=server;Directory.CreateDirectory(root);
embedded=File.Exists(Path.Combine(bundled,"renderer-version.txt"))?File.ReadAllText(Path.Combine(bundled,"renderer-version.txt")).Trim():"";
// A missing or malformed state file leaves state empty, and entries whose value is not a version
// are dropped.
try{foreach(var e in Properties(File.ReadAllText(Path.Combine(root,"state.txt"))))if(Id(e.Value))state[e.Key]=e.Value;}catch(IOException){}catch(ArgumentException){}
// When the bundled version differs from the recorded base, every recorded choice is discarded.
if(Get("base")!=embedded){state.Clear();state["base"]=embedded;}
// An inflight value at startup means a trial never reached Confirm or CancelTrial, so that version
// is rejected and CheckAsync will not fetch it again.
if(Get("inflight").Length>0){state["rejected"]=Get("inflight");state.Remove("staged");state.Remove("inflight");}
// If the active folder is incomplete, the previous folder is tried next; if that also fails,
// Current becomes empty and the bundled folder is used.
Current=Get("active");if(Current.Length>0&&!Complete(Folder)){Current=Get("previous");if(Current.Length>0&&!Complete(Folder))Current="";state["active"]=Current;state.Remove("previous");}Save();}
public string Folder=>Current.Length==0?bundled:Path.Combine(root,Current);
static bool Complete(string path)=>File.Exists(Path.Combine(path,"index.html"))&&File.Exists(Path.Combine(path,"app.js"))&&File.Exists(Path.Combine(path,"_framework","blazor.webassembly.js"));
public static bool Id(string value)=>Regex.IsMatch(value,@"^[a-f0-9]{64}$");
string Get(string key)=>state.GetValueOrDefault(key,"");
/// <summary>
/// Empty values are skipped, and the temporary file replaces state.txt with an overwriting move.
/// </summary>
void Save(){File.WriteAllLines(Path.Combine(root,"state.tmp"),state.Where(p=>p.Value.Length>0).Select(p=>p.Key+"="+p.Value));File.Move(Path.Combine(root,"state.tmp"),Path.Combine(root,"state.txt"),true);}
/// <summary>
/// Each line is split at its first '=', so "a=b=c" gives key a and value "b=c"; a line with no '='
/// or a repeated key throws.
/// </summary>
public static Dictionary<string,string>Properties(string text){var r=new Dictionary<string,string>();foreach(var line in text.Split('\n',StringSplitOptions.RemoveEmptyEntries)){var p=line.Trim().Split('=',2);if(p.Length!=2||!r.TryAdd(p[0],p[1]))throw new ArgumentException("Ongeldig webspelerbericht.");}return r;}
public static Manifest Parse(string text)
{
    var file=Properties(text);
    // The manifest must hold exactly protocol, version, sha256 and bytes, and bytes must be
    // between 1 and DownloadLimit.
    var unsupported=!long.TryParse(file.GetValueOrDefault("bytes"),out var bytes)||file.Count!=4||file.GetValueOrDefault("protocol")!=Protocol.ToString()||!Id(file.GetValueOrDefault("version",""))||!Id(file.GetValueOrDefault("sha256",""))||bytes<1||bytes>DownloadLimit;
    if(unsupported)throw new ArgumentException("Niet ondersteund webspelerpakket.");
    return new(file["version"],file["sha256"],bytes);
}
public sealed record Manifest(string Version,string Hash,long Bytes);
public async Task CheckAsync(CancellationToken cancellation)
{
using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(3)};
using var manifest=await client.GetAsync(server+"manifest",HttpCompletionOption.ResponseHeadersRead,cancellation);
manifest.EnsureSuccessStatusCode();
await using var input=await manifest.Content.ReadAsStreamAsync(cancellation);
// One byte more than the 4096-byte limit is read so that an oversized manifest can be detected
// rather than silently cut off.
var buffer=new byte[4097];int used=0;
while(used<buffer.Length){var n=await input.ReadAsync(buffer.AsMemory(used),cancellation);if(n==0)break;used+=n;}if(used>4096)throw new IOException("Webspelerbericht te groot.");
var found=Parse(Encoding.UTF8.GetString(buffer,0,used));
lock(gate)if(found.Version==embedded||found.Version==Get("active")||found.Version==Get("staged")||found.Version==Get("rejected"))return;
var archive=Path.Combine(root,"download.tmp");try{
using var response=await client.GetAsync(server+found.Version+".zip",HttpCompletionOption.ResponseHeadersRead,cancellation);
response.EnsureSuccessStatusCode();
await using var source=await response.Content.ReadAsStreamAsync(cancellation);
await using(var file=File.Create(archive)){var content=new byte[65536];long total=0;int n;
// The body must match the manifest's byte count exactly; a longer body stops as soon as it passes
// the limit.
while((n=await source.ReadAsync(content,cancellation))>0){total+=n;if(total>found.Bytes)throw new IOException("Pakket te groot.");await file.WriteAsync(content.AsMemory(0,n),cancellation);}if(total!=found.Bytes)throw new IOException("Pakket onvolledig.");}
Stage(found,archive);}finally{if(File.Exists(archive))File.Delete(archive);}
}
public void Stage(Manifest manifest,string archive)
{
using(var file=File.OpenRead(archive))if(file.Length!=manifest.Bytes||Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()!=manifest.Hash)throw new IOException("Webspelercontrole mislukt.");
var staging=Path.Combine(root,"staging");if(Directory.Exists(staging))Directory.Delete(staging,true);Directory.CreateDirectory(staging);
try{using(var zip=System.IO.Compression.ZipFile.OpenRead(archive)){long expanded=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
if(zip.Entries.Count>1000)throw new IOException("Te veel bestanden.");
foreach(var entry in zip.Entries){var name=entry.FullName;
// Names are compared without regard to case. The running total of declared lengths is capped at
// ExpandedLimit before any bytes are written.
if(!SafeEntry(name)||!seen.Add(name)||entry.Length>DownloadLimit||(expanded+=entry.Length)>ExpandedLimit)throw new IOException("Ongeldig webspelerbestand.");
var output=Path.Combine(staging,name.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(output)!);
using var source=entry.Open();using var target=File.Create(output);var copy=new byte[65536];long written=0;int n;
// The bytes actually copied must equal the entry's declared length, so the size checks above
// cannot be bypassed.
while((n=source.Read(copy))>0){written+=n;if(written>entry.Length)throw new IOException("Onjuiste bestandsgrootte.");target.Write(copy,0,n);}if(written!=entry.Length)throw new IOException("Onvolledig bestand.");}}
// A missing renderer-version.txt makes ReadAllText throw, which also rejects the package.
if(!Complete(staging)||File.ReadAllText(Path.Combine(staging,"renderer-version.txt")).Trim()!=manifest.Version)throw new IOException("Onvolledige webspeler.");
// An existing folder for the running version is kept as is. A previous version's folder is reused
// as the staged one, and any other folder is replaced.
lock(gate){var target=Path.Combine(root,manifest.Version);if(Directory.Exists(target)){if(manifest.Version==Current)return;if(manifest.Version==Get("previous")){state["staged"]=manifest.Version;Save();return;}Directory.Delete(target,true);}Directory.Move(staging,target);state["staged"]=manifest.Version;Save();Clean();}
}finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
}
/// <summary>
/// Directory entries end in '/', so their last part is empty and they are rejected, as are "." and
/// ".." parts.
/// </summary>
public static bool SafeEntry(string name)=>name.Length<=240&&name.Split('/').All(p=>p.Length>0&&p is not ("."or"..")&&p.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_'))&&Path.GetExtension(name).ToLowerInvariant()switch{".html" or ".json"or".wasm"or".jpeg"or".js"or".md"or".css"or".dat"or".pdb"or".png"or".jpg"or".svg"or".ico"or".ttf"or".txt"or".woff2"=>true,_=>false};
/// <summary>
/// inflight is saved before Current changes, so a crash during the trial leads the constructor to
/// reject this version.
/// </summary>
public bool BeginTrial(){lock(gate){var value=Get("staged");if(value.Length==0)return false;state["inflight"]=value;Save();Current=value;return true;}}
/// <summary>
/// previous takes the old active value, so a later Rollback can step back one version.
/// </summary>
public void Confirm(){lock(gate){if(Current!=Get("inflight")||Current.Length==0)return;state["previous"]=Get("active");state["active"]=Current;state.Remove("staged");state.Remove("inflight");Save();Clean();}}
/// <summary>
/// A trial version falls back to active, while a failing active version falls back to previous.
/// With Current empty, nothing is rejected and false is returned.
/// </summary>
public bool Rollback(){lock(gate){if(Current.Length==0)return false;state["rejected"]=Current;if(Current==Get("inflight")){state.Remove("staged");state.Remove("inflight");Current=Get("active");}else{Current=Get("previous");state["active"]=Current;state.Remove("previous");}Save();return true;}}
/// <summary>
/// Current and staged are left unchanged, and only the crash marker is removed.
/// </summary>
public void CancelTrial(){lock(gate){state.Remove("inflight");Save();}}
/// <summary>
/// Only folders named like a version are deleted, so staging and other folders stay; a folder that
/// cannot be deleted is left for a later call.
/// </summary>
void Clean(){var keep=new[]{Get("active"),Get("previous"),Get("staged"),Current};foreach(var folder in Directory.GetDirectories(root)){var name=Path.GetFileName(folder);if(Id(name)&&!keep.Contains(name))try{Directory.Delete(folder,true);}catch(IOException){}}}
}
