/*
 * Reads and creates Windows shortcut files through the shell's COM link object. Both operations
 * get a fresh object from NewLink, use it through its IShellLinkW and IPersistFile views, and
 * always release it in finally. Failures to create the object or read a shortcut surface as
 * IOException. Create saves the file and then reopens it with Read to confirm the stored target.
 */
namespace Cyvebex;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

public static class ShellLinkFile {
	public sealed class Info {
		public string Target;
		public string WorkingDirectory;
		public string Arguments;
		public string IconPath;
		public int IconIndex;
	}

	public static Info Read(string path) {
		object shell = NewLink();
		try {
			((IPersistFile)shell).Load(Path.GetFullPath(path), 0);
			IShellLinkW link = (IShellLinkW)shell;
			// Each buffer's capacity is passed as the count the call may write, leaving room for
			// long paths.
			var target = new StringBuilder(32768);
			var work = new StringBuilder(32768);
			var args = new StringBuilder(32768);
			var icon = new StringBuilder(32768);
			link.GetPath(target, target.Capacity, IntPtr.Zero, 0x4);
			link.GetWorkingDirectory(work, work.Capacity);
			link.GetArguments(args, args.Capacity);
			int index;
			link.GetIconLocation(icon, icon.Capacity, out index);
			return new Info {
				Target = target.ToString(), WorkingDirectory = work.ToString(), Arguments = args.ToString(),
				IconPath = icon.ToString(), IconIndex = index
			};
		} catch (COMException ex) {
			// Wraps COM load or query failures so callers only need to handle IOException.
			throw new IOException("تعذر قراءة الاختصار.", ex);
		} finally { Marshal.FinalReleaseComObject(shell); }
	}

	/// <summary>
	/// Arguments are never set, and when an icon is given its index is fixed at 0.
	/// </summary>
	public static void Create(string path, string target, string work, string icon = null, string description = null) {
		object shell = NewLink();
		try {
			IShellLinkW link = (IShellLinkW)shell;
			link.SetPath(target);
			link.SetWorkingDirectory(work);
			link.SetDescription(description ?? "Cyvebex shortcut");
			if (!string.IsNullOrEmpty(icon)) link.SetIconLocation(icon, 0);
			((IPersistFile)shell).Save(Path.GetFullPath(path), true);
		} finally { Marshal.FinalReleaseComObject(shell); }
		// Runs after the COM object is released. The shortcut counts as created only if the file
		// exists and resolves to the full target path, compared case-insensitively.
		if (!File.Exists(path) || !string.Equals(Read(path).Target, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
			throw new IOException("تعذر التحقق من الاختصار.");
	}

	private static object NewLink() {
		// COM activation failures are rethrown as IOException, matching the failure type used by
		// Read.
		try { return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))); }
		catch (COMException ex) { throw new IOException("تعذر فتح خدمة اختصارات ويندوز.", ex); }
	}

	/// <summary>
	/// Members are matched to the COM interface by position, so every method, used or not, must
	/// stay in this order for the called slots to line up.
	/// </summary>
	[ComImport]
	[Guid("000214F9-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellLinkW {
		void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr findData, uint flags);
		void GetIDList(out IntPtr idList);
		void SetIDList(IntPtr idList);
		void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
		void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count);
		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
		void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
		void GetHotkey(out short key); void SetHotkey(short key); void GetShowCmd(out int command); void SetShowCmd(int command);
		void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved); void Resolve(IntPtr window, uint flags);
		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
	}
}
