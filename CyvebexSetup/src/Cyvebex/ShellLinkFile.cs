/*
 * Writes and reads Windows .lnk shortcut files through the shell's COM link object. Each call
 * makes its own object with NewLink, uses IShellLinkW for the shortcut's fields and IPersistFile
 * for loading and saving, and releases the object in a finally block. Create confirms its work by
 * calling Read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
namespace Cyvebex {
 /// <summary>يقرأ وينشئ اختصار .lnk عبر خدمة اختصارات ويندوز.</summary>
 public static class ShellLinkFile {
 /// <summary>
 /// Values that Read copies out of a shortcut; IconIndex picks an icon within the file named by
 /// IconPath.
 /// </summary>
 public sealed class Info { public string Target; public string WorkingDirectory; public string Arguments; public string IconPath; public int IconIndex; }
 public static Info Read(string path) {
  object link=NewLink();
  // Loads the file by absolute path, then copies each field into a 32768-character buffer whose
  // capacity caps what the shell writes; COM failures are rethrown as IOException.
  try { PersistFile(link).Load(Path.GetFullPath(path),0); var s=(IShellLinkW)link; var t=new StringBuilder(32768);var w=new StringBuilder(32768);var a=new StringBuilder(32768);var ic=new StringBuilder(32768);int iconIndex;
   s.GetPath(t,t.Capacity,IntPtr.Zero,0x4); s.GetWorkingDirectory(w,w.Capacity); s.GetArguments(a,a.Capacity); s.GetIconLocation(ic,ic.Capacity,out iconIndex);
   return new Info{Target=t.ToString(),WorkingDirectory=w.ToString(),Arguments=a.ToString(),IconPath=ic.ToString(),IconIndex=iconIndex};
  } catch(COMException e){ throw new IOException("تعذر قراءة الاختصار.",e);} finally { Marshal.FinalReleaseComObject(link); }
 }
 public static void Create(string path,string target,string work,string icon=null,string description=null) {
  object link=NewLink();
  // A null description gets fixed text, the icon is set only when a path is given and always at
  // index 0, and arguments are never set.
  try { var s=(IShellLinkW)link; s.SetPath(target); s.SetWorkingDirectory(work); s.SetDescription(description??"Cyvebex shortcut"); if(!string.IsNullOrEmpty(icon))s.SetIconLocation(icon,0); PersistFile(link).Save(Path.GetFullPath(path),true); }
  finally { Marshal.FinalReleaseComObject(link); }
  // Read uses a fresh link object, and the stored target must equal the absolute target ignoring
  // case, so C:\App\Cyvebex.exe read back as c:\app\cyvebex.exe passes.
  if(!File.Exists(path)||!string.Equals(Read(path).Target,Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase))throw new IOException("تعذر التحقق من الاختصار.");
 }
 static object NewLink(){try{ return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))); } catch(COMException e){ throw new IOException("تعذر فتح خدمة اختصارات ويندوز.",e); } }
 static System.Runtime.InteropServices.ComTypes.IPersistFile PersistFile(object l)=>(System.Runtime.InteropServices.ComTypes.IPersistFile)l;
 /// <summary>
 /// Keep every method in COM vtable order, unused ones included, since calls go by slot position,
 /// not by name.
 /// </summary>
 [ComImport][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)][Guid("000214F9-0000-0000-C000-000000000046")]
 private interface IShellLinkW {
  void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int count,IntPtr findData,uint flags); void GetIDList(out IntPtr idList); void SetIDList(IntPtr idList);
  void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder text,int count); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
  void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int count); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
  void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder text,int count); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
  void GetHotkey(out short key); void SetHotkey(short key); void GetShowCmd(out int command); void SetShowCmd(int command);
  void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int count,out int index); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path,int index);
  void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path,uint reserved); void Resolve(IntPtr window,uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
 }
}
}
