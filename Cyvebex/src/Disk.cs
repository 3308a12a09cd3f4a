/*
 * Defines the persisted settings and record shapes, along with the disk helpers the tool uses for
 * them. Save writes JSON to a temporary sibling file, flushes it, and swaps it in, keeping the
 * previous copy as .bak. Read loads the JSON back with the same serializer limits. The path
 * helpers normalize paths, test containment, walk up through ancestors to refuse reparse points
 * and hidden or system folders, hash file contents, and pick a free name.
 */
namespace Cyvebex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
/// <summary>
/// Field initializers supply the defaults, so fields absent from older JSON keep them when
/// deserialized.
/// </summary>
public class Settings { public int Version=1; public bool Enabled=true; public List<string> Roots=new List<string>(); public Dictionary<string,string> Destinations=new Dictionary<string,string>(); public List<string> Exclusions=new List<string>(); public bool DarkMode,DisableAnimations,IconThemeInitialized; public string Language="ar"; public string IconTheme="classic"; public List<string> NativeIcons=new List<string>(); public string DestinationContainer; public List<string> SortExclusions=new List<string>(); public bool SortFolders=true,SortPrograms=true; public string DestinationLayout="nested"; public Dictionary<string,List<string>> CustomRules=new Dictionary<string,List<string>>(); public Dictionary<string,string> Icons=new Dictionary<string,string>(); public Dictionary<string,IconBackup> IconBackups=new Dictionary<string,IconBackup>(); }
public class Entry { public string Id,Source,Destination,Hash,Category,Status,Reason,AccessKind,AccessHash; public int OriginalAttributes; public DateTime Time; }
/// <summary>
/// Length starts at -1, a value no real file length takes.
/// </summary>
public class Candidate { public string Path; public long Length=-1; public DateTime Seen,Changed,Attempt; }
public class Detection { public string Path,State; public DateTime Time; }
public static class Disk {
	public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16777216 }; }
	public static T Read<T>(string p){ return Json().Deserialize<T>(File.ReadAllText(p,Encoding.UTF8)); }
	/// <summary>
	/// A random GUID in the temporary name keeps concurrent saves apart, and Flush(true) pushes the
	/// bytes to disk before any swap happens.
	/// </summary>
	public static void Save(string p,object o){ string t=p+"."+Guid.NewGuid().ToString("N")+".tmp"; byte[] bytes; using(var stream=new FileStream(t,FileMode.Create,FileAccess.Write,FileShare.None)){ bytes=Encoding.UTF8.GetBytes(Json().Serialize(o)); stream.Write(bytes,0,bytes.Length); stream.Flush(true); } try { if(File.Exists(p)){ // Keep the predecessor readable as a separate recovery snapshot too.
				// Clears attributes on the old backup, since a read-only .bak would make Replace
				// fail.
				try { if(File.Exists(p+".bak")) File.SetAttributes(p+".bak",FileAttributes.Normal); } catch {}
				File.Replace(t,p,p+".bak"); } else File.Move(t,p); }
		catch { // Move can fail when a search indexer opens the target at the exact swap moment.
		        // Use a byte copy and fail closed.
			try { if(File.Exists(p)) File.SetAttributes(p,FileAttributes.Normal); File.Copy(t,p,true); try { File.Delete(t); } catch {} }
			catch { try { if(File.Exists(t)) File.Delete(t); } catch {} throw; } } }
	/// <summary>
	/// Trims the trailing separator so C:\data\ and C:\data compare equal. A path that is too long
	/// is retried once with the \\?\ prefix, unless it already starts with \\.
	/// </summary>
	public static string Full(string p){ if(p==null)return null; try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);} catch(PathTooLongException) { if(!p.StartsWith(@"\\?\") && !p.StartsWith(@"\\")) return Path.GetFullPath(@"\\?\"+p).TrimEnd(Path.DirectorySeparatorChar); throw; } }
	/// <summary>
	/// The separator in the prefix test keeps C:\data2 from counting as under C:\data, while a path
	/// equal to the root counts as under it.
	/// </summary>
	public static bool Under(string p,string root){ p=Full(p); root=Full(root); return p.Equals(root,StringComparison.OrdinalIgnoreCase)||p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
	/// <summary>
	/// Shares read, write and delete so that files other processes hold open can still be hashed.
	/// </summary>
	public static string Hash(string p){ using(var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete)) return Hash(s); }
	public static string Hash(System.IO.Stream s){ using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-",""); }
	// Reparse points are intentionally blocked: a symlink/junction can make a removable scan or hash changed file outside the user's selected tree.
	public static bool ReparseOrHidden(string p){ try { string[] levels=new string[] { Full(p) };
		while (!string.IsNullOrEmpty(levels[0])) {
			if (Directory.Exists(levels[0]) || File.Exists(levels[0])) {
				FileAttributes attributes;
				try { attributes=File.GetAttributes(levels[0]); }
				catch (UnauthorizedAccessException) { return true; }
				catch (System.Security.SecurityException) { return true; }
				catch (IOException) { attributes=0; }
				if ((attributes & FileAttributes.ReparsePoint) != 0) return true;
				// A path with no parent directory, such as a root, is exempt from the hidden and
				// system test.
				if (Path.GetDirectoryName(levels[0])!=null && (attributes & (FileAttributes.Hidden|FileAttributes.System))!=0) return true;
			}
			string parent=Path.GetDirectoryName(levels[0]);
			if (string.IsNullOrEmpty(parent) || string.Equals(parent,levels[0],StringComparison.OrdinalIgnoreCase)) break;
			levels[0]=parent;
		}
		return false; }
	catch { return true; } }
	/// <summary>
	/// Uses the same upward walk as ReparseOrHidden, but only reparse points count, and an
	/// IOException on a level is skipped.
	/// </summary>
	public static bool HasReparse(string p){ try { string n=Full(p); while(!string.IsNullOrEmpty(n)){ if(Directory.Exists(n)||File.Exists(n)){ try { if((File.GetAttributes(n)&FileAttributes.ReparsePoint)!=0) return true; } catch(UnauthorizedAccessException) { return true; } catch(System.Security.SecurityException) { return true; } catch(IOException) {} }
		string x=Path.GetDirectoryName(n); if(string.IsNullOrEmpty(x)||string.Equals(x,n,StringComparison.OrdinalIgnoreCase))break; n=x; } return false; } catch { return true; } }
	public static void DeleteSafe(string p){ if(!File.Exists(p))return; try { File.SetAttributes(p,FileAttributes.Normal); } catch {} File.Delete(p); }
	/// <summary>
	/// For report.pdf this tries report (2).pdf, report (3).pdf and so on up to 9999, skipping
	/// names already held by files or folders.
	/// </summary>
	public static string Unique(string p){ if(!File.Exists(p)&&!Directory.Exists(p))return p; string d=Path.GetDirectoryName(p),n=Path.GetFileNameWithoutExtension(p),e=Path.GetExtension(p); for(int i=2;i<10000;i++){ string c=Path.Combine(d,n+" ("+i+")"+e); if(!File.Exists(c)&&!Directory.Exists(c))return c;} throw new IOException("أسماء متكررة كثيرة؛ اختر وجهة أخرى."); }
}
