/*
 * Reads the system's stock folder icon and lets the user pick an icon from an icon library through
 * the shell's picker dialog. WindowsFolderIcon reports where the stock icon lives and renders it
 * once to cached PNG bytes. WindowsIconPicker returns a chosen file and index, and can turn such a
 * pair into PNG bytes. Every native icon handle it obtains is destroyed after being copied into a
 * managed Icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cyvebex {
    public class StockFolderLocation {
        public string Path;
        public int Index;
    }

    public static class WindowsFolderIcon {
        /// <summary>
        /// The layout must match the native stock icon structure, and Size is set before every
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StockInfo {
            public uint Size;
            public IntPtr Handle;
            public int SystemIndex;
            public int Index;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Path;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetStockIconInfo(uint id, uint flags, ref StockInfo info);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Requests stock icon 3 with no flags, so only Path and Index are used. A failing HRESULT
        /// is rethrown as an exception.
        /// </summary>
        public static StockFolderLocation Location() {
            const uint folderIcon = 3;
            var stock = new StockInfo { Size = (uint)Marshal.SizeOf(typeof(StockInfo)) };
            var result = SHGetStockIconInfo(folderIcon, 0, ref stock);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            return new StockFolderLocation { Path = stock.Path, Index = stock.Index };
        }

        /// <summary>
        /// Filled on the first successful call to Png and never reset.
        /// </summary>
        static byte[] png;
        public static byte[] Png() {
            const uint iconHandle = 0x100; const uint folderIcon = 3;
            // The lock ensures that concurrent first calls render the icon once and then share one
            // array.
            lock (typeof(WindowsFolderIcon))
            {
                if (png != null) return png;
                var stock = new StockInfo { Size = (uint)Marshal.SizeOf(typeof(StockInfo)) };
                var result = SHGetStockIconInfo(folderIcon, iconHandle, ref stock);
                if (result < 0) Marshal.ThrowExceptionForHR(result);
                try
                {
                    // Cloning detaches the bitmap from the handle that the finally block destroys.
                    using (var clone = (Icon)Icon.FromHandle(stock.Handle).Clone())
                    using (var bitmap = clone.ToBitmap())
                    using (var memory = new MemoryStream())
                    {
                        bitmap.Save(memory, ImageFormat.Png);
                        png = memory.ToArray();
                        return png;
                    }
                }
                finally { if (stock.Handle != IntPtr.Zero) DestroyIcon(stock.Handle); }
            }
        }
    }

    public class WindowsIconChoice { public string Path; public int Index; }

    public static class WindowsIconPicker {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int PickIconDlg(IntPtr owner, [In, Out] System.Text.StringBuilder path, uint capacity, ref int index);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int SHDefExtractIconW(string path, int index, uint flags, out IntPtr large, IntPtr small, uint size);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        public static string DefaultLibrary { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll"); } }
        public static WindowsIconChoice Pick(IntPtr owner) {
            // The buffer starts with the system shell32.dll path, and its 32768-character capacity
            // is passed as the size. Any result other than 1 returns null.
            var path = new System.Text.StringBuilder(DefaultLibrary, 32768); int index = 0;
            if (PickIconDlg(owner, path, (uint)path.Capacity, ref index) != 1) return null;
            return new WindowsIconChoice { Path = Environment.ExpandEnvironmentVariables(path.ToString()), Index = index };
        }

        public static byte[] Extract(string file, int index) {
            var full = Disk.Full(Environment.ExpandEnvironmentVariables(file));
            // Only existing files are read, and only if they do not start with two backslashes and
            // Disk.HasReparse reports no reparse point.
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(full) || Disk.HasReparse(full)) throw new IOException("تعذر قراءة ملف الأيقونات. اختر ملفًا محليًا موجودًا.");
            const uint defaultFlags = 0; IntPtr large = IntPtr.Zero;
            try {
                // Requests a 256-pixel large icon. A nonzero result or a null handle is treated as
                // a missing index, and the finally block still frees any handle.
                var result = SHDefExtractIconW(full, index, defaultFlags, out large, IntPtr.Zero, 256);
                if (result != 0 || large == IntPtr.Zero) throw new IOException("الأيقونة المحددة غير موجودة في هذا الملف. اختر أيقونة أخرى.");
                using (var clone = (Icon)Icon.FromHandle(large).Clone())
                using (var bitmap = clone.ToBitmap())
                using (var memory = new MemoryStream()) {
                    bitmap.Save(memory, ImageFormat.Png);
                    return memory.ToArray();
                }
            } finally { if (large != IntPtr.Zero) DestroyIcon(large); }
        }
    }
}
