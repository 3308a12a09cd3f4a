/*
 * The installer's payload: the program's files in a zip embedded in CyvebexSetup.exe as
 * payload.zip, whose manifest.sha256 lists each file's SHA-256 and relative path. Extract writes
 * every entry through SafePath and checks it against the manifest, so a file that is changed,
 * missing or unlisted stops the install before anything reaches the target folder. Hashing and the
 * reparse-point walk are the main program's Disk helpers, compiled into the installer too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Cyvebex;
namespace CyvebexSetup {
 public static class Package {
  /// <summary>
  /// Path is relative to the install folder; Hash is the form Hash returns.
  /// </summary>
  public sealed class Item { public string Path, Hash; }
  public static List<Item> Extract(string folder){
   Directory.CreateDirectory(folder);
   var files=new List<Item>();
   using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
   using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)){
    var list=zip.GetEntry("manifest.sha256"); if(list==null) throw new IOException("Payload manifest missing");
    Dictionary<string,string> manifest;
    // Each line is "<hash>  <path>"; separators are compared as '/' whichever way the build wrote them.
    using(var reader=new StreamReader(list.Open())) manifest=reader.ReadToEnd().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)
     .Select(line=>line.Split(new[]{"  "},2,StringSplitOptions.None)).ToDictionary(pair=>pair[1].Replace('\\','/'),pair=>pair[0],StringComparer.OrdinalIgnoreCase);
    foreach(var entry in zip.Entries){
     var name=entry.FullName.Replace('\\','/'); string expected;
     if(name=="manifest.sha256"||name.EndsWith("/")) continue;
     if(!manifest.TryGetValue(name,out expected)) throw new IOException("Unlisted payload file: "+name);
     var path=SafePath(folder,name); CheckParents(path);
     Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.ExtractToFile(path,true);
     var hash=Hash(path);
     if(!string.Equals(hash,expected,StringComparison.OrdinalIgnoreCase)) throw new IOException("Payload verification failed: "+name);
     files.Add(new Item{Path=name.Replace('/',Path.DirectorySeparatorChar),Hash=hash});
    }
    if(files.Count!=manifest.Count) throw new IOException("Payload files missing");
   }
   return files;
  }
  /// <summary>
  /// Refuses a rooted path and any path that leaves root, such as "../escape.exe".
  /// </summary>
  public static string SafePath(string root,string relative){
   if(string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new IOException("Unsafe package path: "+relative);
   var path=Disk.Full(Path.Combine(root,relative));
   if(!Disk.Under(path,root) || string.Equals(path,Disk.Full(root),StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe package path: "+relative);
   return path;
  }
  public static void CheckParents(string path){ if(Disk.HasReparse(path)) throw new IOException("Install path goes through a link: "+path); }
  public static string Hash(string path){ return Disk.Hash(path); }
 }
}
