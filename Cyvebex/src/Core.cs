/*
 * Turns a picture into a seven-size icon file, and applies, reads back or restores a folder's
 * custom icon. Convert writes a preview PNG and an .ico file whose frames are PNG data.
 * ApplyShellIcon passes a path and index to the shell and then calls Notify. GetLines pulls the
 * icon keys out of desktop.ini text. RestoreShellIcon takes those lines back and reapplies the
 * recorded icon; when no icon is recorded, it clears the icon and strips the keys through Replace
 * and WriteIni.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyvebex {
    /// <summary>
    /// IconLines holds raw desktop.ini lines in the form GetLines returns and RestoreShellIcon
    /// accepts.
    /// </summary>
    public class IconBackup { public bool HadIni; public string[] IconLines; public int FolderAttributes, IniAttributes; public string InstalledIcon; }

    public static class IconFiles {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct ShellInfo {
            public IntPtr Handle; public int Index; public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)] public string TypeName;
        }
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShellInfo info, uint size, uint flags);
        /// <summary>
        /// Returns the folder's icon source as "path,index", for example "C:\Icons\a.ico,0". A zero
        /// result from SHGetFileInfo gives an empty string instead.
        /// </summary>
        public static string ShellIconLocation(string folder) {
            const uint ICONLOCATION = 0x001000;
            var info = new ShellInfo();
            var result = SHGetFileInfo(Disk.Full(folder), 0, ref info,
                (uint)Marshal.SizeOf(typeof(ShellInfo)), ICONLOCATION);
            if (result == IntPtr.Zero) return "";
            return info.DisplayName + "," + info.Index;
        }
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct FolderSettings {
            public uint Size, Mask; public IntPtr ViewId, WebTemplate; public uint WebLength; public IntPtr WebVersion, InfoTip;
            public uint TipLength; public IntPtr Clsid; public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string IconFile; public uint IconLength; public int IconIndex;
            public IntPtr Logo; public uint LogoLength;
        }
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SHGetSetFolderCustomSettings(ref FolderSettings settings, string path, uint action);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern bool WritePrivateProfileString(string section, string key, string value, string file);
        [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern void SHChangeNotify(uint evt, uint flags, string item, IntPtr other);
        /// <summary>
        /// A negative HRESULT is thrown as an exception before Notify runs, so the shell is
        /// notified only after a successful write.
        /// </summary>
        public static void ApplyShellIcon(string folder, string icon, int index = 0) {
            var settings = new FolderSettings { Size = (uint)Marshal.SizeOf(typeof(FolderSettings)), Mask = 0x10, IconFile = icon, IconIndex = index };
            int result = SHGetSetFolderCustomSettings(ref settings, folder, 2);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            Notify(folder);
        }
        public static void RestoreShellIcon(string folder, string[] lines) {
            // IconResource takes precedence over IconFile and IconIndex. Only the first line for
            // each key is used, and case and leading spaces are ignored.
            var resource = lines.FirstOrDefault(x => Regex.IsMatch(x, "^\\s*IconResource\\s*=", RegexOptions.IgnoreCase));
            string icon = null; int index = 0;
            if (resource != null) {
                // The value is split at its last comma, so "C:\a,b\x.ico,3" gives icon
                // "C:\a,b\x.ico" and index 3. If the tail is not a number, TryParse leaves index 0
                // and the whole value, with quotes trimmed, becomes the icon.
                var value = resource.Substring(resource.IndexOf('=') + 1).Trim(); var comma = value.LastIndexOf(',');
                if (comma >= 0 && int.TryParse(value.Substring(comma + 1), out index)) icon = value.Substring(0, comma).Trim().Trim('"');
                else icon = value.Trim('"');
            } else { var line = lines.FirstOrDefault(x => Regex.IsMatch(x, "^\\s*IconFile\\s*=", RegexOptions.IgnoreCase)); if (line != null) icon = line.Substring(line.IndexOf('=')+1).Trim().Trim('"'); var idx = lines.FirstOrDefault(x => Regex.IsMatch(x, "^\\s*IconIndex\\s*=", RegexOptions.IgnoreCase)); if (idx != null) int.TryParse(idx.Substring(idx.IndexOf('=')+1), out index); }
            if (!string.IsNullOrWhiteSpace(icon)) {
                icon = Environment.ExpandEnvironmentVariables(icon);
                // A relative path is resolved against the folder after environment variables are
                // expanded, so "x.ico" in D:\Photos becomes "D:\Photos\x.ico".
                if (!Path.IsPathRooted(icon)) icon = Path.Combine(folder, icon);
                ApplyShellIcon(folder, icon, index);
            } else {
                // With no icon recorded, the shell icon is cleared first. Replace with an empty
                // list then strips any remaining icon keys from desktop.ini.
                ApplyShellIcon(folder, "", 0); var ini = Path.Combine(folder, "desktop.ini");
                var value = File.ReadAllText(ini); WriteIni(ini, Replace(value, new string[0])); Notify(folder);
            }
        }
        /// <summary>
        /// Flushes cached profile data for the folder's desktop.ini, then sends shell change
        /// notifications for the folder and for its parent. GetDirectoryName returns null for a
        /// drive root, so the parent step is skipped there.
        /// </summary>
        public static void Notify(string folder) {
            WritePrivateProfileString(null, null, null, Path.Combine(folder, "desktop.ini"));
            SHChangeNotify(0x0800, 0x1005, folder, IntPtr.Zero);
            SHChangeNotify(0x2000, 0x1005, folder, IntPtr.Zero);
            SHChangeNotify(0x1000, 0x1005, folder, IntPtr.Zero);
            var parent = Path.GetDirectoryName(folder);
            if (parent != null) SHChangeNotify(0x1000, 0x1005, parent, IntPtr.Zero);
        }
        /// <summary>
        /// Returns the icon keys found in any [.ShellClassInfo] section as raw lines, in file
        /// order. Each header line resets the section flag, and text without such keys yields an
        /// empty array.
        /// </summary>
        public static string[] GetLines(string ini) {
            bool shell = false; var output = new List<string>();
            foreach (var line in Regex.Split(ini, "\\r?\\n")) {
                var trim = line.Trim();
                if (trim.StartsWith("[")) shell = trim.Equals("[.ShellClassInfo]", StringComparison.OrdinalIgnoreCase);
                if (shell && IconKey(line)) output.Add(line);
            }
            return output.ToArray();
        }
        static bool IconKey(string line) { return Regex.IsMatch(line.Trim(), "^(IconResource|IconFile|IconIndex)\\s*=", RegexOptions.IgnoreCase); }
        /// <summary>
        /// Drops icon keys from every [.ShellClassInfo] section and inserts the replacements right
        /// after the first such header; all other lines keep their order. If no such section
        /// exists, one is appended with the replacements, so an empty array strips the keys without
        /// ever duplicating a section. Lines are always rejoined with CRLF.
        /// </summary>
        public static string Replace(string ini, string[] replacements) {
            var lines = new List<string>(); bool shell = false, done = false;
            foreach (var raw in Regex.Split(ini, "\\r?\\n")) {
                var trim = raw.Trim(); if (trim.StartsWith("[")) {
                    shell = trim.Equals("[.ShellClassInfo]", StringComparison.OrdinalIgnoreCase); lines.Add(raw);
                    if (shell && !done) { lines.AddRange(replacements); done = true; }
                } else if (!shell || !IconKey(raw)) lines.Add(raw);
            }
            if (!done) { lines.Add("[.ShellClassInfo]"); lines.AddRange(replacements); }
            return string.Join("\r\n", lines);
        }
        /// <summary>
        /// Clears the attributes so a hidden or system file can be overwritten, writes UTF-16 with
        /// a byte order mark, then marks the file hidden and system again. Failures in either
        /// attribute step are ignored, but a failed write throws.
        /// </summary>
        public static void WriteIni(string path, string value) {
            try { if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal); } catch {}
            File.WriteAllText(path, value, Encoding.Unicode);
            try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); } catch {}
        }
        public static void Convert(string path, string preview, string icon) {
            // Files over 52,428,800 bytes are refused before decoding. The share flags still allow
            // opening a source that another process holds open for writing or deletion.
            if (new FileInfo(path).Length > 50L * 1024 * 1024) throw new IOException("اختر صورة أصغر من 50 ميجابايت.");
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var source = Image.FromStream(input, true, false)) {
                if (source.Width > 12000 || source.Height > 12000) throw new IOException("أبعاد الصورة كبيرة جدًا؛ اختر صورة حتى 12000 بكسل.");
                try {
                    // Property 0x0112 values 3, 6 and 8 rotate the image by 180, 90 and 270
                    // degrees before scaling. Any error here is ignored and the image is used as
                    // loaded.
                    if (source.PropertyIdList.Contains(0x0112)) {
                        int o = BitConverter.ToUInt16(source.GetPropertyItem(0x0112).Value, 0);
                        if (o == 3) source.RotateFlip(RotateFlipType.Rotate180FlipNone); if (o == 6) source.RotateFlip(RotateFlipType.Rotate90FlipNone); if (o == 8) source.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }
                } catch {}
                int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
                var images = new List<byte[]>();
                foreach (var size in sizes) {
                    using (var output = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    using (var graphics = Graphics.FromImage(output)) {
                        graphics.Clear(Color.Transparent); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.SmoothingMode = SmoothingMode.HighQuality; graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // Each frame fits the whole picture, centred, inside a transparent square.
                        // For example, a 400x200 picture at size 32 gets scale 0.08, is drawn at
                        // 32x16, and is placed at (0, 8).
                        float scale = Math.Min((float)size / source.Width, (float)size / source.Height);
                        float width = source.Width * scale, height = source.Height * scale;
                        graphics.DrawImage(source, (size - width) / 2f, (size - height) / 2f, width, height);
                        using (var stream = new MemoryStream()) { output.Save(stream, ImageFormat.Png); images.Add(stream.ToArray()); }
                        if (size == 256) output.Save(preview, ImageFormat.Png);
                    }
                }
                using (var stream = File.Create(icon)) using (var writer = new BinaryWriter(stream)) {
                    // The header is reserved 0, type 1, then the frame count. Data starts after
                    // the 6-byte header and seven 16-byte entries, so the first offset is 118.
                    writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)sizes.Length); int offset = 6 + 16 * sizes.Length;
                    for (int i = 0; i < sizes.Length; i++) {
                        // Width and height are single bytes, so 256 is written as 0. The running
                        // offset grows by each PNG's length, matching the order in which the
                        // frames are written below.
                        writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); writer.Write((byte)0); writer.Write((byte)0); writer.Write((ushort)1); writer.Write((ushort)32); writer.Write(images[i].Length); writer.Write(offset); offset += images[i].Length;
                    }
                    foreach (var image in images) writer.Write(image);
                }
            }
        }
    }
}
