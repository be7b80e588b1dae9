/*
 * Keeps a game client folder in step with a signed release manifest. LoadManifest fetches the
 * manifest over HTTP, or falls back to the newest verified local copy, and Verify checks its RSA
 * signature, dates, release number and file list before anything in it is used. Check compares
 * each listed file with the client by size and SHA-256. Apply stages the differing files in the
 * cache, then swaps them in one at a time under a journal, so Recover can undo an unfinished
 * install. Target and NoLinks keep patched paths on the allowlist, under Root and free of reparse
 * points, and release.txt in the cache raises the lowest release accepted on later runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;
namespace SyraTix
{
 public sealed class Updater:IDisposable
 {
  public const string Origin="https://updates.example",ManifestRoute="/launcher/v8/stable.json";
  /// <summary>
  /// When set, system/l2.ini is left out of Check and Apply refuses any change list that contains
  /// it.
  /// </summary>
  public readonly string Root,Cache;public bool PreserveConnection;
  /// <summary>
  /// Set by LoadManifest only when the online manifest could not be fetched or verified and a
  /// cached, bundled or embedded copy was used instead.
  /// </summary>
  public bool UsedOfflineManifest;
  public static string EmbeddedText(string name){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){if(s==null)throw new IOException("Bundled release missing.");using(var r=new StreamReader(s))return r.ReadToEnd();}}
  /// <summary>
  /// report takes a status text and a percentage. ensureClosed is called before each step that
  /// touches client files and is expected to throw if the client must not be changed yet.
  /// </summary>
  readonly string publicKey;readonly HttpClient http;readonly Action<string,double>report;readonly Action ensureClosed;
  /// <summary>
  /// Lowest release number Verify accepts even when release.txt is missing, unreadable or lower.
  /// </summary>
  public long ReleaseFloor=1;
  public Updater(string root,string cache,string key,Action<string,double>progress,Action guard,HttpMessageHandler transport=null)
  {Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);Cache=Path.GetFullPath(cache);publicKey=key;report=progress;ensureClosed=guard;http=new HttpClient(transport??new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(45);http.DefaultRequestHeaders.UserAgent.ParseAdd("L2SyraTix/5.0");Directory.CreateDirectory(Cache);}
  /// <summary>
  /// Produces lowercase hex without dashes, the same form that Verify requires of manifest hashes,
  /// so the two compare as plain strings.
  /// </summary>
  public static string Hash(string file){using(var h=SHA256.Create())using(var f=File.OpenRead(file))return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  public static readonly HashSet<string>Allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"systextures/TalratorAutoFarm2026.utx","staticmeshes/M1.usx","system/SHEV_Dynasty_00.u","system/FendaRex_Weapons.u","system/Engine.dll","systextures/L2Font-e.utx","systextures/FendaRex_Server_Icon.utx","system/armorgrp.dat","system/D3DDrv.dll","system/LineageMonster.u","system/npcgrp.dat","system/skillgrp.dat","system/skillname-e.dat","system/weapongrp.dat","system/Window.dll","maps/Lobby.unr","systextures/lineagemonsterstex21.utx","system/NWindow.dll","system/l2.ini","system/interface.xdat","system/interface.u","system/etcitemgrp.dat","system/itemname-e.dat","system/servername-e.dat","system/sysstring-e.dat","system/systemmsg-e.dat","system/npcname-e.dat","system/l2.int","systextures/TalratorBoardDetailV5.utx","systextures/TalratorCoin2026.utx","systextures/TalratorCommunity2026.utx","systextures/TalratorRacePortraits2026.utx"};
  /// <summary>
  /// Writes UTF-8 without a byte order mark to a ".new" sibling, then replaces or moves it into
  /// place, so a reader never sees a half-written file.
  /// </summary>
  public static void AtomicText(string path,string text){var tmp=path+".new";File.WriteAllText(tmp,text,new System.Text.UTF8Encoding(false));if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
  /// <summary>
  /// Walks from the path up to the filesystem root and throws on the first existing entry that is a
  /// reparse point. Parts of the path that do not exist yet are skipped, not rejected.
  /// </summary>
  public static void NoLinks(string path){var full=Path.GetFullPath(path);while(true){if(File.Exists(full)||Directory.Exists(full))if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked folders are not supported: "+full);var parent=Path.GetDirectoryName(full);if(string.IsNullOrEmpty(parent))break;if(parent==full)return;full=parent;}}
  /// <summary>
  /// A path must be on the allowlist and must also pass the character checks and the prefix check
  /// before it is returned. For example, "system/l2.ini" under Root "C:\game" becomes
  /// "C:\game\system\l2.ini".
  /// </summary>
  public string Target(string relative){if(string.IsNullOrEmpty(relative)||!Allowed.Contains(relative)||relative.Contains("\\")||relative.Contains(":")||relative.Contains(".."))throw new IOException("Unapproved patch path.");var full=Path.GetFullPath(Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid patch path.");NoLinks(full);return full;}
  public static string HashBytes(byte[] b){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The signature is checked over the raw decoded payload bytes before any JSON is parsed from
  /// them. A bad signature throws IOException, which LoadManifest treats as "try another source".
  /// </summary>
  public Manifest Verify(string envelope,long minimum)
  {var e=Json.Read<Envelope>(envelope);var payload=Convert.FromBase64String(e.payload);var signature=Convert.FromBase64String(e.signature);using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new IOException("Update signature is not valid.");}
   // created may be at most 24 hours in the future, which allows for clock skew. expires must
   // still be in the future, and release must be at least minimum so an older signed manifest
   // cannot be replayed.
   var m=Json.Read<Manifest>(System.Text.Encoding.UTF8.GetString(payload));DateTimeOffset expires,created;if(m.schema!=1||m.release<minimum||m.files==null||m.files.Length<1||m.files.Length>Allowed.Count||!DateTimeOffset.TryParse(m.expires,out expires)||!DateTimeOffset.TryParse(m.created,out created)||expires<=DateTimeOffset.UtcNow||created>DateTimeOffset.UtcNow.AddHours(24))throw new IOException("Invalid, expired or older update manifest.");
   // Each file is capped at 64 MiB, or 160 MiB for staticmeshes/M1.usx. The whole release is
   // capped at 512 MiB, and duplicate paths are rejected case-insensitively.
   var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var f in m.files){Target(f.path);long cap=f.path.Equals("staticmeshes/M1.usx",StringComparison.OrdinalIgnoreCase)?160L*1024*1024:64L*1024*1024;if(!names.Add(f.path)||f.size<1||f.size>cap||f.sha256==null||!Regex.IsMatch(f.sha256,"^[0-9a-f]{64}$"))throw new IOException("Invalid update file.");total+=f.size;}if(total>512L*1024*1024)throw new IOException("Update exceeds the supported size.");return m;}
  /// <summary>
  /// Read again on every access. For example, release.txt holding "7" with ReleaseFloor 1 gives 7,
  /// and a missing or non-numeric file gives ReleaseFloor.
  /// </summary>
  public long MinimumRelease{get{long a;return File.Exists(Path.Combine(Cache,"release.txt"))&&long.TryParse(File.ReadAllText(Path.Combine(Cache,"release.txt")),out a)?Math.Max(a,ReleaseFloor):ReleaseFloor;}}
  /// <summary>
  /// The declared Content-Length is rejected early. The running check in the read loop still
  /// applies when the header is absent or understated, so at most limit bytes are ever buffered.
  /// </summary>
  public async Task<string> GetText(string path,int limit,System.Threading.CancellationToken ct)
  {using(var response=await http.GetAsync(Origin+path,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false)){response.EnsureSuccessStatusCode();var declared=response.Content.Headers.ContentLength;if(declared>limit)throw new IOException("Response too large.");
   using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){using(var ms=new MemoryStream()){var buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,0,buffer.Length,ct).ConfigureAwait(false))>0){if(ms.Length+n>limit)throw new IOException("Response too large.");ms.Write(buffer,0,n);}return System.Text.Encoding.UTF8.GetString(ms.ToArray());}}}}
  /// <summary>
  /// Any network, format or verification failure drops to the local fallbacks. A cancellation only
  /// propagates when ct itself was cancelled, so an HttpClient timeout also counts as "offline".
  /// Only a verified online manifest is written to the cache.
  /// </summary>
  public async Task<string> LoadManifest(string bundled,System.Threading.CancellationToken ct)
  {UsedOfflineManifest=false;try{string text=await GetText(ManifestRoute,2*1024*1024,ct).ConfigureAwait(false);Verify(text,MinimumRelease);AtomicText(Path.Combine(Cache,"manifest.json"),text);return text;}catch(OperationCanceledException){if(ct.IsCancellationRequested)throw;}catch(HttpRequestException){}catch(IOException){}catch(FormatException){}catch(ArgumentException){}
   // Starting one below the minimum means any manifest that passes Verify wins. Because the test
   // is strictly greater, ties go to the earlier source: the cache, then the bundled file, then
   // the embedded resource.
   string chosen=null;long best=MinimumRelease-1;
   foreach(string path in new[]{Path.Combine(Cache,"manifest.json"),bundled}){if(!File.Exists(path))continue;try{string s=File.ReadAllText(path);Manifest m=Verify(s,MinimumRelease);if(m.release>best){chosen=s;best=m.release;}}catch(IOException){}catch(FormatException){}catch(ArgumentException){}}
   try{string packaged=EmbeddedText("stable.json");Manifest p=Verify(packaged,MinimumRelease);if(p.release>best){chosen=packaged;best=p.release;}}catch(IOException){}catch(FormatException){}catch(ArgumentException){}
   if(chosen==null)throw new IOException("No valid local update is available. Please check your connection.");
   UsedOfflineManifest=true;report("Using verified local release; online update check unavailable.",0);
   return chosen;}
  public List<PatchFile> Check(Manifest m)
  {var changes=new List<PatchFile>();int done=0;
   // The size is compared before hashing, so a file of the wrong length is never read. Progress
   // counts the files checked, e.g. with 4 files it reports 25, 50, 75 and 100.
   foreach(var f in m.files){if(PreserveConnection&&f.path.Equals("system/l2.ini",StringComparison.OrdinalIgnoreCase))continue;var dest=Target(f.path);report("Checking "+f.path,++done*100.0/m.files.Length);if(!File.Exists(dest)||new FileInfo(dest).Length!=f.size||Hash(dest)!=f.sha256)changes.Add(f);}
   return changes;
  }
  public void CheckCompatibility(Manifest m)
  {
   string[]required={"L2.exe","Engine.dll","Core.dll"};
   // The manifest must carry exactly three hashes, one for each required file and no extras.
   if(m.compatibility==null||m.compatibility.Count!=required.Length)throw new IOException("Missing client compatibility information.");
   foreach(string name in required){string expected;if(!m.compatibility.TryGetValue(name,out expected)||!Regex.IsMatch(expected??"","^[0-9a-f]{64}$"))throw new IOException("Invalid client compatibility information.");string path=Path.Combine(Root,"system",name);NoLinks(path);
    // Engine.dll is not compared when the manifest itself replaces it, because the installed copy
    // is about to change.
    if(name=="Engine.dll"&&m.files.Any(f=>f.path.Equals("system/Engine.dll",StringComparison.OrdinalIgnoreCase))){continue;}
    if(!File.Exists(path)||Hash(path)!=expected)throw new IOException("This system is not the tested L2Talrator client ("+name+"). Select the official L2Talrator Interlude client; do not mix systems from other servers.");}
  }
  async Task Stage(PatchFile f,string bundled,System.Threading.CancellationToken ct)
  {ct.ThrowIfCancellationRequested();var final=Path.Combine(Cache,f.sha256+".bin");var part=final+".part";NoLinks(final);NoLinks(part);if(File.Exists(final)&&new FileInfo(final).Length==f.size&&Hash(final)==f.sha256)return;
   // bundled here is a directory of hash-named files, unlike LoadManifest's bundled, which is a
   // manifest file path.
   var bundledFile=Path.Combine(bundled,f.sha256+".bin");if(File.Exists(bundledFile)&&new FileInfo(bundledFile).Length==f.size&&Hash(bundledFile)==f.sha256){File.Copy(bundledFile,final,true);return;}
   // The resource is written to the ".part" file and checked before it is renamed, so a bad
   // resource never becomes a staged file.
   using(var embedded=Assembly.GetExecutingAssembly().GetManifestResourceStream("patch."+f.sha256)){if(embedded!=null){using(var output=File.Create(part))await embedded.CopyToAsync(output,65536,ct).ConfigureAwait(false);if(new FileInfo(part).Length!=f.size||Hash(part)!=f.sha256)throw new IOException("Bundled patch integrity failed.");if(File.Exists(final))File.Delete(final);File.Move(part,final);return;}}
   for(int attempt=0;attempt<3;attempt++)
   {
    ct.ThrowIfCancellationRequested();
    try
    {
     long existing=File.Exists(part)?new FileInfo(part).Length:0;
     // A partial file that is already as large as the expected size cannot be resumed, so the
     // download restarts from zero.
     if(existing>=f.size){File.Delete(part);existing=0;}
     using(var request=new HttpRequestMessage(HttpMethod.Get,Origin+"/launcher/files/"+f.sha256))
     {
      if(existing>0)request.Headers.Range=new RangeHeaderValue(existing,null);
      using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false))
      {response.EnsureSuccessStatusCode();bool ranged=response.StatusCode==System.Net.HttpStatusCode.PartialContent;
       // A 206 reply must start exactly at the bytes already held and report the full expected
       // length. Otherwise appending would corrupt the file.
       if(ranged&&(response.Content.Headers.ContentRange==null||response.Content.Headers.ContentRange.From!=existing||response.Content.Headers.ContentRange.Length!=f.size))throw new IOException("Invalid download range.");
       // A plain 200 reply sends the whole file, so the partial file is truncated by opening it
       // with Create instead of Append.
       if(!ranged)existing=0;
       using(var s=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(part,existing>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None))
       {var buffer=new byte[65536];int n;while((n=await s.ReadAsync(buffer,0,buffer.Length,ct).ConfigureAwait(false))>0){if(output.Length+n>f.size)throw new IOException("Download exceeds expected size.");await output.WriteAsync(buffer,0,n,ct).ConfigureAwait(false);report("Downloading "+f.path,output.Length*100.0/f.size);}output.Flush(true);}
      }
     }
     // A bad result is deleted so the next attempt starts fresh rather than resuming corrupt
     // bytes.
     if(new FileInfo(part).Length!=f.size||Hash(part)!=f.sha256){File.Delete(part);throw new IOException("Download integrity check failed.");}
     if(File.Exists(final))File.Delete(final);
     File.Move(part,final);return;
    }
    catch(OperationCanceledException){if(ct.IsCancellationRequested)throw;if(attempt==2)throw;}
    catch(HttpRequestException){if(attempt==2)throw;}
    catch(IOException){if(attempt==2)throw;}
    // Backs off 500 ms after the first failure and 1000 ms after the second. A third failure
    // rethrows before reaching this line.
    await Task.Delay(500*(attempt+1),ct).ConfigureAwait(false);
   }
  }
  /// <summary>
  /// A journal with entries that exist but committed false means an install stopped midway. Backups
  /// sit beside it under "previous", using the same relative paths.
  /// </summary>
  string JournalPath{get{return Path.Combine(Root,"L2Talrator-Launcher-Backup","transaction.json");}}
  /// <summary>
  /// Only an uncommitted journal is undone, newest entry first. A file that did not exist before is
  /// deleted rather than restored, and any leftover ".talrator-new" copy is removed.
  /// </summary>
  public void Recover()
  {if(!File.Exists(JournalPath))return;ensureClosed();NoLinks(JournalPath);var j=Json.Read<Journal>(File.ReadAllText(JournalPath));if(j.entries==null||j.entries.Count>Allowed.Count)throw new IOException("Invalid recovery journal.");if(!j.committed)foreach(var e in j.entries.AsEnumerable().Reverse()){var dest=Target(e.path);var backup=Path.Combine(Root,"L2Talrator-Launcher-Backup","previous",e.path.Replace('/',Path.DirectorySeparatorChar));NoLinks(backup);if(e.existed){if(!File.Exists(backup))throw new IOException("Recovery backup missing. Original files must be restored before playing.");File.Copy(backup,dest,true);}else if(File.Exists(dest))File.Delete(dest);var staged=dest+".talrator-new";if(File.Exists(staged))File.Delete(staged);}File.Delete(JournalPath);}
  /// <summary>
  /// All files are staged in the cache before any client file is touched, so a failed download
  /// leaves the client unchanged. Recover first undoes any journal left by an earlier run.
  /// </summary>
  public async Task Apply(Manifest m,List<PatchFile>changes,string bundled,System.Threading.CancellationToken ct)
  {ensureClosed();NoLinks(Cache);Recover();if(PreserveConnection&&changes.Any(f=>f.path.Equals("system/l2.ini",StringComparison.OrdinalIgnoreCase)))throw new IOException("Connection preservation is enabled.");foreach(var f in changes){await Stage(f,bundled,ct).ConfigureAwait(false);}ct.ThrowIfCancellationRequested();ensureClosed();var j=new Journal();NoLinks(JournalPath);Directory.CreateDirectory(Path.GetDirectoryName(JournalPath));
   // Each journal entry is saved before its file is replaced, so an interruption during the swap
   // still leaves a record that Recover can roll back. The staged hash is checked again just
   // before copying.
   try{foreach(var f in changes){ensureClosed();var dest=Target(f.path);var backup=Path.Combine(Root,"L2Talrator-Launcher-Backup","previous",f.path.Replace('/',Path.DirectorySeparatorChar));NoLinks(backup);Directory.CreateDirectory(Path.GetDirectoryName(backup));Directory.CreateDirectory(Path.GetDirectoryName(dest));var existed=File.Exists(dest);if(existed)File.Copy(dest,backup,true);j.entries.Add(new JournalEntry{path=f.path,existed=existed});AtomicText(JournalPath,Json.Write(j));var final=Path.Combine(Cache,f.sha256+".bin");if(Hash(final)!=f.sha256)throw new IOException("Staged file changed.");var tmp=dest+".talrator-new";NoLinks(tmp);File.Copy(final,tmp,true);if(existed)File.Replace(tmp,dest,null);else File.Move(tmp,dest);}
    // committed is written before release.txt, so a failure after that point makes Recover delete
    // the journal without rolling back a verified install. Any earlier failure rolls back every
    // file replaced so far.
    if(Check(m).Count!=0)throw new IOException("Post-install verification failed.");j.committed=true;AtomicText(JournalPath,Json.Write(j));AtomicText(Path.Combine(Cache,"release.txt"),m.release.ToString());File.Delete(JournalPath);}catch{Recover();throw;}}
  public void Dispose(){http.Dispose();}
 }
}
