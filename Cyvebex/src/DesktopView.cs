/*
 * Reads where the desktop's icons sit and how the monitors are laid out, using the shell's COM
 * interfaces. It also builds and removes folder junctions by writing a reparse buffer by hand, and
 * maps category names to theme icon files. DesktopView.Read switches to an STA thread and takes
 * the monitors from Windows Forms. It then walks the desktop's folder view, converts each icon's
 * position to screen coordinates and tags it with the monitor that contains it.
 * DirectoryAccess.Create and Remove both call Target, so a link's resolved path is compared after
 * it is created and before it is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IOPath = System.IO.Path;
using WF = System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Cyvebex
{
    public static class DesktopView
    {
        /// <summary>
        /// Runs the delegate on the calling thread when that thread is already STA. Otherwise it
        /// starts a background STA thread and blocks on Join until the delegate finishes. Any
        /// exception from the worker is thrown again as an IOException, with the original as its
        /// inner exception.
        /// </summary>
        public static T Sta<T>(Func<T> read)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return read();
            T value = default(T); Exception error = null;
            Thread worker = new Thread(delegate() { try { value = read(); } catch (Exception ex) { error = ex; } });
            worker.SetApartmentState(ApartmentState.STA); worker.IsBackground = true; worker.Start(); worker.Join();
            if (error != null) throw new IOException(error.Message, error);
            return value;
        }

        public static DesktopSnapshot Read()
        {
            return Sta<DesktopSnapshot>(delegate() { return ReadCore(); });
        }

        /// <summary>
        /// Bounds are half-open: for a monitor with X=1920 and Width=1920, x=3839 falls inside and
        /// x=3840 does not. The method returns null when no monitor contains the point, and the
        /// first match when monitors overlap.
        /// </summary>
        public static DesktopMonitor MonitorAt(IEnumerable<DesktopMonitor> monitors, int x, int y)
        {
            return monitors.FirstOrDefault(delegate(DesktopMonitor screen)
            {
                return x >= screen.X && x < screen.X + screen.Width && y >= screen.Y && y < screen.Y + screen.Height;
            });
        }

        private static DesktopSnapshot ReadCore()
        {
            DesktopSnapshot snapshot = new DesktopSnapshot();
            // Every COM object is declared before the try block so the finally block can release
            // whichever ones were actually obtained.
            IntPtr previousDpi = IntPtr.Zero; object shell = null, window = null, browser = null, view = null, folder = null;
            try
            {
                // Changes the thread's DPI awareness so that positions and screen bounds are read
                // in the same pixel units. The missing entry point is ignored, and previousDpi
                // then stays zero, so nothing is restored.
                try { previousDpi = SetThreadDpiAwarenessContext(new IntPtr(-4)); }
                catch (EntryPointNotFoundException) { }
                foreach (WF.Screen screen in WF.Screen.AllScreens)
                    snapshot.Monitors.Add(new DesktopMonitor { Id = screen.DeviceName, Number = int.Parse(Regex.Match(screen.DeviceName, "\\d+$").Value), X = screen.Bounds.X, Y = screen.Bounds.Y, Width = screen.Bounds.Width, Height = screen.Bounds.Height, Primary = screen.Primary });
                shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
                object location = 0, root = null; int count; int handle;
                // FindWindowSW returns the shell window that hosts the desktop. A null result
                // means there is no desktop view to read.
                window = ((dynamic)shell).FindWindowSW(ref location, ref root, 8, out handle, 1);
                if (window == null) throw new IOException("تعذر قراءة مواقع أيقونات سطح المكتب. افتح سطح المكتب ثم أعد المحاولة.");
                Guid topBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
                Guid browserId = typeof(IShellBrowser).GUID;
                Guid folderId = new Guid("000214E6-0000-0000-C000-000000000046");
                Guid shellItemId = typeof(IShellItem).GUID;
                // Goes from the desktop window to its browser, then to the active view. The view
                // is used both as IFolderView and as IOleWindow.
                Marshal.ThrowExceptionForHR(((IServiceProvider)window).QueryService(ref topBrowser, ref browserId, out browser));
                ((IShellBrowser)browser).QueryActiveShellView(out view);
                IFolderView folders = (IFolderView)view;
                folders.GetFolder(ref folderId, out folder);
                IntPtr listView;
                ((IOleWindow)view).GetWindow(out listView);
                folders.ItemCount(2, out count);
                // A GetAutoArrange return of zero is taken to mean auto-arrange is on.
                snapshot.AutoArrange = folders.GetAutoArrange() == 0;
                for (int icon = 0; icon < count; icon++)
                {
                    IntPtr itemId = IntPtr.Zero, nameValue = IntPtr.Zero; IShellItem item = null;
                    try
                    {
                        PointInt point;
                        folders.Item(icon, out itemId); folders.GetItemPosition(itemId, out point);
                        // Converts the client position to screen coordinates so it can be compared
                        // with Screen.Bounds. An icon whose conversion fails is skipped.
                        if (!ClientToScreen(listView, ref point)) continue;
                        if (SHCreateItemWithParent(IntPtr.Zero, folder, itemId, ref shellItemId, out item) < 0) continue;
                        // Asks the shell item for its name in path form. Items that yield no path
                        // are skipped on the next lines.
                        item.GetDisplayName(0x80058000, out nameValue);
                        string path = Marshal.PtrToStringUni(nameValue);
                        if (string.IsNullOrEmpty(path)) continue;
                        DesktopMonitor screen = MonitorAt(snapshot.Monitors, point.X, point.Y);
                        // Monitor stays null when the point lies outside every screen.
                        snapshot.Icons.Add(new DesktopIconPosition { Path = Disk.Full(path), X = point.X, Y = point.Y, Monitor = screen == null ? null : screen.Id });
                    }
                    catch (COMException) { }
                    catch (ArgumentException) { }
                    finally { if (nameValue != IntPtr.Zero) Marshal.FreeCoTaskMem(nameValue); if (itemId != IntPtr.Zero) Marshal.FreeCoTaskMem(itemId); Release(item); }
                }
                return snapshot;
            }
            catch (Exception read) { throw new IOException("تعذر قراءة مواقع أيقونات سطح المكتب. افتح سطح المكتب ثم أعد المحاولة.", read); }
            finally { Release(folder); Release(view); Release(browser); Release(window); Release(shell); if (previousDpi != IntPtr.Zero) SetThreadDpiAwarenessContext(previousDpi); }
        }
        /// <summary>
        /// Only runtime-callable wrappers are released, so null references and plain objects are
        /// ignored.
        /// </summary>
        private static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
        [DllImport("shell32.dll", ExactSpelling = true)] private static extern int SHCreateItemWithParent(IntPtr parentPidl, [MarshalAs(UnmanagedType.IUnknown)] object parent, IntPtr child, ref Guid iid, out IShellItem item);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref PointInt p);
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        private struct PointInt { public int X; public int Y; }
        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IServiceProvider { [PreserveSig] int QueryService(ref Guid service, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object value); }
        /// <summary>
        /// Methods are declared in vtable order. The entries before QueryActiveShellView keep that
        /// method in its slot; only GetWindow's and QueryActiveShellView's positions matter here.
        /// </summary>
        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IShellBrowser { void GetWindow(out IntPtr w); void ContextSensitiveHelp(bool b); void InsertMenusSB(); void SetMenuSB(); void RemoveMenusSB(); void SetStatusTextSB(); void EnableModelessSB(); void TranslateAcceleratorSB(); void BrowseObject(); void GetViewStateStream(); void GetControlWindow(); void SendControlMsg(); void QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object view); }
        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IOleWindow { void GetWindow(out IntPtr w); void ContextSensitiveHelp(bool b); }
        /// <summary>
        /// GetAutoArrange is PreserveSig, so its HRESULT is returned as the value instead of being
        /// thrown.
        /// </summary>
        [ComImport, Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IFolderView { void GetCurrentViewMode(out uint mode); void SetCurrentViewMode(uint mode); void GetFolder(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object folder); void Item(int index, out IntPtr pidl); void ItemCount(uint flags, out int count); void Items(); void GetSelectionMarkedItem(out int index); void GetFocusedItem(out int index); void GetItemPosition(IntPtr pidl, out PointInt point); void GetSpacing(out PointInt p); void GetDefaultSpacing(out PointInt p); [PreserveSig] int GetAutoArrange(); }
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IShellItem { void BindToHandler(); void GetParent(); void GetDisplayName(uint type, out IntPtr name); }
    }
    public static class DirectoryAccess
    {
        /// <summary>
        /// Returns null for a path that is missing or not a reparse point. For a reparse point it
        /// opens the directory and asks for its final path. The "\\?\" prefix is removed so the
        /// result compares against Disk.Full paths.
        /// </summary>
        public static string Target(string link)
        {
            if (!Directory.Exists(link) || (File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0) return null;
            using (SafeFileHandle handle = CreateFile(link, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new IOException("تعذر التحقق من رابط المجلد.");
                StringBuilder target = new StringBuilder(32768); uint length = GetFinalPathNameByHandle(handle, target, (uint)target.Capacity, 0);
                // A zero length means the call failed. A length at or above the capacity means the
                // path did not fit the buffer. Both are treated as an unverifiable link.
                if (length == 0 || length >= target.Capacity) throw new IOException("تعذر التحقق من رابط المجلد.");
                string name = target.ToString();
                return Disk.Full(name.StartsWith(@"\\?\", StringComparison.Ordinal) ? name.Substring(4) : name);
            }
        }
        public static void Create(string link, string original)
        {
            original = Disk.Full(original); link = Disk.Full(link);
            // Preconditions: the original must be an existing, non-reparse directory that is not a
            // UNC path, nothing may exist at the link path yet, and the link's drive must be NTFS.
            // If any of these fail, nothing is created.
            if (!Directory.Exists(original) || Disk.HasReparse(original) || File.Exists(link) || Directory.Exists(link) ||
                original.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(IOPath.GetPathRoot(link)).DriveFormat != "NTFS")
                throw new IOException("تعذر إنشاء وصول آمن مع حفظ المسار؛ بقي المجلد الأصلي في مكانه.");
            // The substitute name carries the "\??\" prefix, and the print name is the plain path.
            // For "C:\A" these are 16 and 8 bytes.
            byte[] substitute = Encoding.Unicode.GetBytes(@"\??\" + original);
            byte[] printed = Encoding.Unicode.GetBytes(original);
            byte[] data;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                // Header layout: the tag, the data length, a reserved field, the substitute offset
                // and length, and the print offset and length. For "C:\A" the data length is
                // 8+16+2+8+2=36, and the print name starts at offset 18, just past the
                // substitute's two-byte terminator.
                w.Write(0xA0000003); w.Write((ushort)(8 + substitute.Length + 2 + printed.Length + 2)); w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)substitute.Length); w.Write((ushort)(substitute.Length + 2)); w.Write((ushort)printed.Length);
                w.Write(substitute); w.Write((ushort)0); w.Write(printed); w.Write((ushort)0); data = stream.ToArray();
            }
            // Creates the empty directory that the reparse data is then written onto.
            if (!CreateDirectory(link, IntPtr.Zero)) throw new IOException("تعذر إنشاء وصول آمن مع حفظ المسار؛ بقي المجلد الأصلي في مكانه.");
            try
            {
                using (SafeFileHandle handle = CreateFile(link, 0x40000000, 7, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero))
                {
                    int returned;
                    if (handle.IsInvalid || !DeviceIoControl(handle, 0x000900a4, data, data.Length, IntPtr.Zero, 0, out returned, IntPtr.Zero))
                        throw new IOException("تعذر إنشاء وصول آمن مع حفظ المسار؛ بقي المجلد الأصلي في مكانه.");
                }
                // Reads the link back and requires it to resolve to the original,
                // case-insensitively, before the call counts as a success.
                if (!string.Equals(Target(link), original, StringComparison.OrdinalIgnoreCase)) throw new IOException("تعذر التحقق من رابط المجلد.");
            }
            catch
            {
                // On any failure the directory just created at the link path is deleted without
                // recursion, and the error is thrown again.
                if (Directory.Exists(link)) Directory.Delete(link, false);
                throw;
            }
        }
        public static void Remove(string link, string expected)
        {
            // Deletes only when the link still resolves to the expected folder. A plain directory
            // or a missing path gives null from Target and throws.
            if (!string.Equals(Target(link), Disk.Full(expected), StringComparison.OrdinalIgnoreCase)) throw new IOException("تغيّر رابط المجلد؛ أوقفنا التراجع لحماية الملفات.");
            Directory.Delete(link, false);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int size, IntPtr output, int outputSize, out int returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateDirectory(string path, IntPtr security);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint size, uint flags);
    }
    public class SortItem
    {
        /// <summary>
        /// Plain data fields. Name is derived from Path on each read.
        /// </summary>
        public string Path, Category, Action, Reason, Monitor; public long Length, Modified; public int Attributes; public bool Excluded;
        public string Name { get { return IOPath.GetFileName(Path); } }
        public override string ToString() { return Name; }
        public string CategoryLabel { get; set; }
        public string ActionLabel { get; set; }
    }
    public class SortResult
    {
        /// <summary>
        /// Errors starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public int Completed, Skipped; public List<string> Errors = new List<string>();
    }
    public class ScreenChoice
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Label is what a list control displays for this choice.
        /// </summary>
        public override string ToString() { return Label; }
    }
    public class FolderTheme
    {
        public string Id, Name, Description; public FolderTheme(string id, string name, string description) { Id = id; Name = name; Description = description; }
    }
    public static class IconThemes
    {
        /// <summary>
        /// The theme ids here are the only values Folder accepts.
        /// </summary>
        public static readonly FolderTheme[] All = new[] {
            new FolderTheme("classic","الأزرق الأصلي","الأيقونات الزرقاء المعتمدة، مع أسماء الأقسام."),
            new FolderTheme("silver","فضي ناعم","درجات فضية ورموز مجسمة هادئة."),
            new FolderTheme("color","دوائر ملوّنة","ألوان مبهجة ومجلدات صفراء لكل قسم."),
            new FolderTheme("mono","أبيض وفحمي","رموز بيضاء واضحة على خلفية فحمية."),
            new FolderTheme("windows","ويندوز الطبيعي","مجلد ويندوز الأصلي باللون الأصفر البيج."),
            new FolderTheme("glass","زجاج شفاف","مربعات زجاجية شفافة بحواف مضيئة ورموز بيضاء.")
        };
        /// <summary>
        /// Maps the Arabic category names to asset file base names. Any other category falls back
        /// to "files".
        /// </summary>
        public static string Asset(string category)
        {
            var names = new Dictionary<string,string> { { "التطبيقات","applications" }, { "الصور","pictures" }, { "ألعاب","games" }, { "الفيديوهات","videos" }, { "الملفات","files" }, { "ملفات الطباعة","printing" }, { "الأصوات","audio" } };
            return names.ContainsKey(category) ? names[category] : "files";
        }
        public static string Folder(string bundle, string id)
        {
            // Rejects ids not listed in All before any path is built from them.
            if (!All.Any(t => t.Id == id)) throw new IOException("الثيم غير موجود.");
            return IOPath.Combine(Disk.Full(bundle), "themes", id);
        }
        public static string Image(string bundle, string id, string category)
        {
            // The "windows" theme has no image file. It returns the marker "windows:" instead of a
            // path.
            if (id == "windows") return "windows:";
            return IOPath.Combine(Folder(bundle, id), Asset(category) + ".png");
        }
        public static void Validate(string bundle, string id)
        {
            // The "windows" theme is checked through WindowsFolderIcon.Location instead of files
            // under the bundle.
            if (id == "windows") { WindowsFolderIcon.Location(); return; }
            string folder = Folder(bundle, id);
            if (Disk.HasReparse(folder)) throw new IOException("ملفات الثيم غير مكتملة؛ أعد تثبيت التطبيق.");
            // Every category in Engine.Categories needs both a .png and an .ico. Each must exist
            // and must not be a reparse point. Unmapped categories are checked against the "files"
            // assets.
            foreach (string category in Engine.Categories)
                foreach (string extension in new[] { ".png", ".ico" })
                {
                    string path = IOPath.Combine(folder, Asset(category) + extension);
                    if (!File.Exists(path) || Disk.HasReparse(path)) throw new IOException("ملفات الثيم غير مكتملة؛ أعد تثبيت التطبيق.");
                }
        }
    }
}
