/*
 * Fetches a release description, accepts it only if its base64 payload carries a valid RSA SHA-256
 * signature under the embedded key and every field passes checks, then streams the named installer
 * into a fresh random folder while hashing it. Download expects a manifest returned by Verify
 * through Check. The file is written under a partial name and renamed only after its length and
 * SHA-256 match, so any failure deletes the partial file.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace Cyvebex {
public sealed class ReleaseManifest { public string version,url,sha256,notes; public long bytes; }
public sealed class SignedRelease { public string payload,signature; }
public static class UpdateClient {
 /// <summary>
 /// Upper bound in bytes on the installer size a manifest may declare, enforced in Verify.
 /// </summary>
 const long MaxBytes=67108864;
 /// <summary>
 /// Redirects are not followed, so each request stays on the host in the URI it was given.
 /// </summary>
 static HttpWebRequest Request(Uri uri){var r=(HttpWebRequest)WebRequest.Create(uri);r.AllowAutoRedirect=false;r.Timeout=20000;r.ReadWriteTimeout=30000;r.UserAgent="Cyvebex/"+ReleaseInfo.Version;return r;}
 /// <summary>
 /// Throws before a chunk would push the total past max. With max 65536 and full 8192-byte reads,
 /// eight chunks fit and the ninth fails.
 /// </summary>
 static byte[] ReadLimited(Stream stream,int max){using(var memory=new MemoryStream()){var chunk=new byte[8192];int read;while((read=stream.Read(chunk,0,chunk.Length))>0){if(memory.Length+read>max)throw new IOException("ملف التحديث غير صالح.");memory.Write(chunk,0,read);}return memory.ToArray();}}
 /// <summary>
 /// The signature covers the raw payload bytes, so the manifest is parsed only after VerifyData
 /// passes. Bad base64, JSON or signature all surface as the same IOException, except
 /// OutOfMemoryException.
 /// </summary>
 public static ReleaseManifest Verify(string json,string publicKey){try{if(json==null||json.Length>65536)throw new IOException();var envelope=new JavaScriptSerializer().Deserialize<SignedRelease>(json);var payload=Convert.FromBase64String(envelope.payload);var signature=Convert.FromBase64String(envelope.signature);using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new IOException();}
// A two-part version has Build -1, so 1.2 is rejected and 1.2.0 accepted. The URL must be https on
// port 443 under /releases/ and end in .exe, with no user info, query or fragment.
var release=new JavaScriptSerializer().Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(payload));Version parsed;Uri uri,expected=new Uri(ReleaseInfo.UpdateOrigin);if(release==null||!Version.TryParse(release.version,out parsed)||parsed.Major<1||parsed.Build<0||!Uri.TryCreate(release.url,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!=expected.Host||uri.Port!=443||!string.IsNullOrEmpty(uri.UserInfo)||!uri.AbsolutePath.StartsWith("/releases/",StringComparison.Ordinal)||!uri.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)||release.bytes<1||release.bytes>MaxBytes||!System.Text.RegularExpressions.Regex.IsMatch(release.sha256??"","^[a-fA-F0-9]{64}$")||(release.notes??"").Length>2000)throw new IOException();return release;}catch(Exception failure){if(failure is OutOfMemoryException)throw;throw new IOException("تعذر التحقق من توقيع التحديث. لم نغيّر التطبيق.");}}
 /// <summary>
 /// Reads the key XML embedded as a manifest resource under that name.
 /// </summary>
 static string PublicKey(){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ReleaseKey.xml"))using(var reader=new StreamReader(stream))return reader.ReadToEnd();}
 /// <summary>
 /// TLS 1.2 is added to the enabled protocols, and the body is capped at 65536 bytes, matching
 /// Verify's length limit.
 /// </summary>
 public static ReleaseManifest Check(){ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;using(var response=(HttpWebResponse)Request(new Uri(ReleaseInfo.UpdateOrigin+"/release.json")).GetResponse())using(var stream=response.GetResponseStream())return Verify(Encoding.UTF8.GetString(ReadLimited(stream,65536)),PublicKey());}
 /// <summary>
 /// An equal version, 1.0.1, is not newer, so Download refuses to reinstall the running release.
 /// </summary>
 public static bool IsNewer(ReleaseManifest release){return new Version(release.version)>new Version(ReleaseInfo.Version);}
 /// <summary>
 /// Progress fires at most every 250 ms and only on a changed percent. For example, 30000000 of
 /// 60000000 bytes gives 50. Both Content-Length and the running total are checked against
 /// release.bytes.
 /// </summary>
 public static string Download(ReleaseManifest release,string root,Action<int> progress){if(!IsNewer(release))throw new IOException("تستخدم أحدث إصدار من رتّب.");if(Disk.HasReparse(root))throw new IOException("اختر مسار تحديث محليًا وآمنًا.");Directory.CreateDirectory(root);var folder=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);var partial=Path.Combine(folder,"Cyvebex-Setup.partial");var file=Path.Combine(folder,"Cyvebex-Setup.exe");try{using(var response=(HttpWebResponse)Request(new Uri(release.url)).GetResponse())using(var stream=response.GetResponseStream())using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var hash=SHA256.Create()){if(response.ContentLength>=0&&response.ContentLength!=release.bytes)throw new IOException("حجم ملف التحديث غير مطابق.");var buffer=new byte[65536];long total=0;int read,lastReported=-1;var clock=System.Diagnostics.Stopwatch.StartNew();long lastTick=0;while((read=stream.Read(buffer,0,buffer.Length))>0){total+=read;if(total>release.bytes)throw new IOException("حجم ملف التحديث غير مطابق.");output.Write(buffer,0,read);hash.TransformBlock(buffer,0,read,null,0);int percent=(int)(100*total/release.bytes);if(progress!=null&&percent!=lastReported&&clock.ElapsedMilliseconds-lastTick>=250){lastReported=percent;lastTick=clock.ElapsedMilliseconds;progress(percent);}}hash.TransformFinalBlock(new byte[0],0,0);output.Flush(true);if(total!=release.bytes||!string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),release.sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("لم يطابق ملف التحديث النسخة الموثوقة. لم نغيّر التطبيق.");}File.Move(partial,file);if(progress!=null)progress(100);return file;}catch{if(File.Exists(partial))File.Delete(partial);throw;}}
}
}
