// Stand-in for the launcher's update server (Updater.Origin), which can't be had here. It is an
// HttpMessageHandler, handed to Updater through its transport parameter, and does that server's
// work from what it is given: it signs release manifests with an RSA key pair of its own, serves
// the signed envelope, the published files by hash (honouring Range) and the status at
// /launcher/info. Taken offline, every request fails as a network failure does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyraTix
{
 public sealed class UpdateServer:HttpMessageHandler
 {
  readonly RSACryptoServiceProvider key=new RSACryptoServiceProvider(2048);
  readonly Dictionary<string,byte[]>files=new Dictionary<string,byte[]>();
  string envelope;
  public bool Offline,GameOnline=true;
  public LauncherNews[] News=new LauncherNews[0];
  /// <summary>Each request served, as its path, with " from N" when it asked for a range.</summary>
  public readonly List<string> Requests=new List<string>();
  public string PublicKey{get{return key.ToXmlString(false);}}
  /// <summary>
  /// Publishes every file under folder, by its path relative to it, with the client's
  /// system/L2.exe, Engine.dll and Core.dll hashes as compatibility, and serves the signed manifest.
  /// </summary>
  public Manifest Publish(long release,string folder,string client)
  {var m=new Manifest{schema=1,release=release,created=DateTimeOffset.UtcNow.ToString("o"),expires=DateTimeOffset.UtcNow.AddDays(30).ToString("o"),compatibility=new Dictionary<string,string>()};
   var list=new List<PatchFile>();foreach(var path in Directory.GetFiles(folder,"*",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.Ordinal)){var bytes=File.ReadAllBytes(path);var f=new PatchFile{path=path.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar,'/'),size=bytes.Length,sha256=Updater.HashBytes(bytes)};files[f.sha256]=bytes;list.Add(f);}
   m.files=list.ToArray();foreach(var name in new[]{"L2.exe","Engine.dll","Core.dll"})m.compatibility[name]=Updater.HashBytes(File.ReadAllBytes(Path.Combine(client,"system",name)));Sign(m);return m;}
  /// <summary>Signs the manifest's payload bytes with SHA256, serves the envelope and returns it.</summary>
  public string Sign(Manifest m)
  {var payload=Encoding.UTF8.GetBytes(Json.Write(m));return envelope=Json.Write(new Envelope{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(key.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))});}
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)
  {ct.ThrowIfCancellationRequested();if(Offline)throw new HttpRequestException("The update server is offline.");
   var path=request.RequestUri.AbsolutePath;var range=request.Headers.Range==null?null:request.Headers.Range.Ranges.First().From;
   lock(Requests)Requests.Add(path+(range==null?"":" from "+range));
   var response=new HttpResponseMessage(HttpStatusCode.NotFound){RequestMessage=request};byte[]bytes;var get=request.Method==HttpMethod.Get;
   if(get&&path==Updater.ManifestRoute&&envelope!=null)Text(response,envelope);
   else if(get&&path=="/launcher/info")Text(response,Json.Write(new LauncherInfo{game_online=GameOnline,checked_at=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),news=News}));
   else if(get&&path.StartsWith("/launcher/files/")&&files.TryGetValue(path.Substring(16),out bytes))
   {long from=range??0;if(range>=bytes.Length){response.StatusCode=HttpStatusCode.RequestedRangeNotSatisfiable;return Task.FromResult(response);}
    response.StatusCode=range==null?HttpStatusCode.OK:HttpStatusCode.PartialContent;response.Content=new ByteArrayContent(bytes,(int)from,bytes.Length-(int)from);
    if(range!=null)response.Content.Headers.ContentRange=new ContentRangeHeaderValue(from,bytes.Length-1,bytes.Length);}
   return Task.FromResult(response);}
  static void Text(HttpResponseMessage response,string text){response.StatusCode=HttpStatusCode.OK;response.Content=new StringContent(text,Encoding.UTF8,"application/json");}
 }
}
