// Real Organize engine integration.
// No mocks: constructs a desktop folder tree, applies the same icon theme
// code used by the app, performs the actual shortcut move and runs
// concurrent manual processing against a live watcher.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvebex {
public static class OrganizeTests {
	/// <summary>
	/// Creates a real .lnk through the WScript.Shell COM object, using late binding, with a target,
	/// working directory, arguments and icon index 3 of the default icon library. The finally block
	/// releases the link and the shell even when Save throws, so a failed write leaves no COM
	/// object alive.
	/// </summary>
	static void Shortcut(string path, string target, string working, string arguments) {
		var t = Type.GetTypeFromProgID("WScript.Shell");
		var shell = Activator.CreateInstance(t);
		dynamic link = null;
		try {
			link = ((dynamic)shell).CreateShortcut(path);
			link.TargetPath = target;
			link.WorkingDirectory = working;
			link.Arguments = arguments;
			link.IconLocation = Cyvebex.WindowsIconPicker.DefaultLibrary + ",3";
			link.Save();
		} finally {
			if (link != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
			System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
		}
	}

	/// <summary>
	/// Runs the whole scenario in order against one profile tree under root, and later steps depend
	/// on the files and history left by earlier ones. check records a condition with its message,
	/// and reject is handed actions that its messages describe as refused.
	/// </summary>
	public static void Run(string root, Action<bool,string> check, Action<Action,string> reject) {
		var profile = Path.Combine(root, "organize-profile");
		var desktop = Path.Combine(profile, "Desktop");
		var stateRoot = Path.Combine(profile, "State");
		var exeDir = AppDomain.CurrentDomain.BaseDirectory;
		Directory.CreateDirectory(desktop);

		// The left screen spans X from -2160 up to 0 and Y from -1487 to 2353, so it sits left of
		// and above the primary screen at the origin.
		var snapshot = new DesktopSnapshot { Monitors = new List<DesktopMonitor> {
			new DesktopMonitor { Id="left", Number=1, X=-2160, Y=-1487, Width=2160, Height=3840 },
			new DesktopMonitor { Id="right", Number=2, X=0, Y=0, Width=2560, Height=1440, Primary=true }}};

		// The point (0, 200) lies at the left screen's X plus Width and at the right screen's X,
		// so expecting "right" there makes the right edge exclusive. The point (9000, 9000) falls
		// on neither screen and must give null.
		check(DesktopView.MonitorAt(snapshot.Monitors, -100, 200).Id == "left"
		   && DesktopView.MonitorAt(snapshot.Monitors, 0, 200).Id == "right"
			&& DesktopView.MonitorAt(snapshot.Monitors, 9000, 9000) == null,
			"monitor mapping supports negative origins, portrait screens and exact boundaries");

		// The engine keeps its configuration under stateRoot, and a second engine reopens that
		// same folder after this block to confirm that settings persist.
		using (var core = new Cyvebex.Engine(stateRoot, true)) {
			core.DesktopForTests = desktop;
			core.Config.Roots = new List<string>();
			core.Config.DestinationContainer = Path.Combine(desktop, "organized");
			// Every category folder is placed inside the organized container on the desktop, so
			// the preview must later leave that container out.
			foreach (var category in Cyvebex.Engine.Categories)
				core.Config.Destinations[category] = Path.Combine(core.Config.DestinationContainer, category);
			core.EnsureDefaultFolders(desktop);
			core.ApplyIconTheme(exeDir, "glass");

			// This folder already holds a file before any run, and both the first preview and the
			// one after the layout switch must leave it out of every plan.
			var legacyRoot = Path.Combine(desktop, "سطح المكتب");
			Directory.CreateDirectory(legacyRoot);
			File.WriteAllText(Path.Combine(legacyRoot, "leave.txt"), "existing main folder");

			var left = Path.Combine(desktop, "left.png");
			var right = Path.Combine(desktop, "right.png");
			var excluded = Path.Combine(desktop, "excluded.png");
			var unknown = Path.Combine(desktop, "data.unknown");
			var project = Path.Combine(desktop, "my-project");
			var exe = Path.Combine(desktop, "portable.exe");
			var shortcut = Path.Combine(desktop, "Steam.lnk");
			// Each file's contents include its own name, so every hash is distinct and a swapped
			// or overwritten file shows up.
			foreach (var path in new[] { left, right, excluded, unknown, exe }) File.WriteAllText(path, "preserved bytes " + Path.GetFileName(path));
			Directory.CreateDirectory(project);
			var projectFile = Path.Combine(project, "config.json");
			// The project file stores its own absolute folder path, so the folder must stay where
			// it is; the history later records it with the "access" status and never as "moved".
			File.WriteAllText(projectFile, project + " absolute project reference");	// not copied: target must remain here
			var projectBefore = Disk.Hash(projectFile);
			var exeBefore = Disk.Hash(exe);
			Shortcut(shortcut, exe, desktop, "--profile \"my profile\" --safe");
			var shortcutBefore = Disk.Hash(shortcut);
			// The exclusion is saved before the preview, and the restarted engine must still
			// contain it.
			core.SaveSortExclusions(new[] { excluded });
			var malformed = Path.Combine(desktop, "broken.lnk");
			File.WriteAllText(malformed, "invalid shortcut bytes");
			var malformedBefore = Disk.Hash(malformed);

			// Each of these folders gets a child file, so the checks after the batch can confirm
			// that neither the folder nor its contents changed.
			foreach (var protectedName in new[] { "MC3", "lwa", "ms2", "MC4", "MC 4" }) {
				var dir = Path.Combine(desktop, protectedName);
				Directory.CreateDirectory(dir);
				File.WriteAllText(Path.Combine(dir, "keep.txt"), "protected"); }
			var protectedShortcut = Path.Combine(desktop, "protected.lnk");
			// This shortcut points into a protected folder, so the preview must keep it in place.
			Shortcut(protectedShortcut, Path.Combine(desktop, "MC3", "keep.txt"), desktop, "");
			var protectedShortcutBefore = Disk.Hash(protectedShortcut);

			// Every desktop entry, including the protected folders, the container and the existing
			// main folder, gets a position, and only right.png is placed on the right screen.
			snapshot.Icons.AddRange(Directory.EnumerateFileSystemEntries(desktop).Select(p => new DesktopIconPosition {
				Path=p, Monitor = p == right ? "right" : "left" }));

			var plan = core.PreviewDesktop(snapshot, "left");
			check(!plan.Any(x => x.Path == right || new[] { "MC3", "lwa", "ms2", "MC4", "MC 4", "organized" }.Contains(x.Name)),
				"selected-screen preview excludes the other screen, permanent protected trees and category container");
			check(plan.Single(x => x.Path == malformed).Action == "keep" && Disk.Hash(malformed) == malformedBefore,
				"malformed shortcut stays intact and does not abort desktop preview");
			check(!plan.Any(x => x.Path == legacyRoot), "the existing Arabic main desktop folder is never organized as clutter");
			check(plan.Single(x => x.Path == excluded).Excluded && plan.Single(x => x.Path == unknown).Action == "keep" && plan.Single(x => x.Path == protectedShortcut).Action == "keep",
				"manual exclusions, unknown types and protected-target shortcuts remain in place");

			// With auto-arrange on, the single-screen run must refuse before any write, which the
			// next check confirms by finding both images still in place.
			snapshot.AutoArrange = true;
			reject(delegate { core.OrganizeDesktop(plan, "left", snapshot); }, "single-screen run refuses Windows auto-arrange before changing any item");
			check(File.Exists(left) && File.Exists(right), "auto-arrange rejection keeps both screens unchanged");
			snapshot.AutoArrange = false;
			// "removed" matches no monitor in the snapshot.
			reject(delegate { core.OrganizeDesktop(plan, "removed", snapshot); }, "disconnected screen stops the operation before writes");

			// A file with the same name is placed in the images destination first, so the move of
			// left.png has to pick another name.
			var imageDestination = Path.Combine(core.Config.Destinations["الصور"], "left.png");
			File.WriteAllText(imageDestination, "existing destination bytes");
			var imageDestinationBefore = Disk.Hash(imageDestination);

			var result = core.OrganizeDesktop(plan, "left", snapshot);
			// Four items move: left.png, Steam.lnk, portable.exe and my-project. The excluded,
			// unknown, malformed and protected-target items stay as "keep", and right.png lies on
			// the other screen.
			check(result.Errors.Count == 0 && result.Completed == 4,
				"one-screen organization handles media, application shortcut, portable executable and project folder");
			check(!File.Exists(left) && File.Exists(right) && File.Exists(excluded) && File.Exists(unknown) && Disk.Hash(protectedShortcut) == protectedShortcutBefore,
				"other-screen items, exclusions, uncertain files and protected links are untouched");
			// Two matches for left*.png means the moved image sits next to the untouched existing
			// file under a different name.
			check(Disk.Hash(imageDestination) == imageDestinationBefore && Directory.GetFiles(core.Config.Destinations["الصور"], "left*.png").Length == 2,
				"existing same-name files are never overwritten");

			// History records a plain move with the "moved" status, while the project and the
			// executable get "access" entries and stay at their original paths.
			var movedShortcut = core.History.Single(x => x.Source == shortcut && x.Status == "moved");
			check(Disk.Hash(movedShortcut.Destination) == shortcutBefore,
				"moved application/game shortcut retains exact bytes, target, arguments, working directory and icon references");
			var projectAccess = core.History.Single(x => x.Source == project && x.Status == "access");
			// The project folder itself becomes hidden while its file keeps its own attributes.
			check(Directory.Exists(project) && Disk.Hash(projectFile) == projectBefore && DirectoryAccess.Target(projectAccess.Destination) == project
				&& (File.GetAttributes(project) & FileAttributes.Hidden) != 0 && (File.GetAttributes(projectFile) & FileAttributes.Hidden) == 0,
				"project access preserves original paths, contents and child attributes");
			var exeRecord = core.History.Single(x => x.Source == exe && x.Status == "access");
			check(File.Exists(exe) && Disk.Hash(exe) == exeBefore && File.Exists(exeRecord.Destination), "portable program path and executable bytes remain intact");
			foreach (var protectedName in new[] { "MC3", "lwa", "ms2", "MC4", "MC 4" }) {
				var dir = Path.Combine(desktop, protectedName);
				check((File.GetAttributes(dir) & FileAttributes.Hidden) == 0 && File.ReadAllText(Path.Combine(dir, "keep.txt")) == "protected",
					"protected folder " + protectedName + " and descendants remain untouched during a real organization batch"); }

			// Undo runs on both access entries first and then on the move, after which the
			// originals must be visible again and the shortcut back at its source with the same
			// bytes.
			core.UndoDesktopAccess(projectAccess);
			core.UndoDesktopAccess(exeRecord);
			core.Undo(movedShortcut);

			check(Directory.Exists(project) && (File.GetAttributes(project) & FileAttributes.Hidden) == 0 && !Directory.Exists(projectAccess.Destination)
				&& (File.GetAttributes(exe) & FileAttributes.Hidden) == 0 && Disk.Hash(shortcut) == shortcutBefore,
				"undo restores visible originals and removes only owned access entries");

			// right.png is changed after the right-screen preview, so the run must skip it and
			// complete nothing.
			var staleDrag = core.PreviewDesktop(snapshot, "right");
			File.AppendAllText(right, " changed after preview");
			check(core.OrganizeDesktop(staleDrag, "right", snapshot).Completed == 0 && File.Exists(right), "files modified after preview are skipped");
			var movedAfterPreview = core.PreviewDesktop(snapshot, "left");
			// This snapshot reuses the monitors but moves every icon to the right screen, so a
			// plan built for the left screen finds nothing still on it.
			var dragged = new DesktopSnapshot { Monitors = snapshot.Monitors, Icons = snapshot.Icons.Select(x => new DesktopIconPosition { Path = x.Path, Monitor="right" }).ToList() };
			check(core.OrganizeDesktop(movedAfterPreview, "left", dragged).Completed == 0, "items dragged to another screen after preview are skipped");

			// Both options are turned off here, and the restarted engine must read them back as
			// false.
			core.SaveSortOptions(false, false);
			var filtered = core.PreviewDesktop(snapshot, "left");
			check(filtered.Single(x => x.Path == project).Action == "keep" && filtered.Single(x => x.Path == exe).Action == "keep",
				"organization settings can leave folders and programs out of a batch");

			core.RestoreFolderIcon("الصور");
			var windowsFolder = Cyvebex.WindowsFolderIcon.Location();
			// The restored category is listed in NativeIcons, and its shell icon location must
			// contain the file name of the Windows folder icon, compared without regard to case.
			check(core.Config.NativeIcons.Contains("الصور")
				&& IconFiles.ShellIconLocation(core.Config.Destinations["الصور"]).IndexOf(Path.GetFileName(windowsFolder.Path), StringComparison.OrdinalIgnoreCase) >= 0,
				"restore original explicitly selects the native Windows folder rather than a previous theme");

			// The old container path is kept before the layout switch, since after the switch it
			// is only an ordinary desktop folder that must still be protected.
			var oldContainer = core.Config.DestinationContainer;
			core.SetDestinationLayout(true, null, exeDir, desktop);
			check(!core.PreviewDesktop(snapshot, null).Any(x => x.Path == oldContainer || x.Path == legacyRoot),
				"switching to direct desktop categories still protects the former main container");
		}

		using (var restored = new Cyvebex.Engine(stateRoot, true))
			check(!restored.Config.SortFolders && !restored.Config.SortPrograms && restored.Config.SortExclusions.Contains(Path.Combine(desktop, "excluded.png")),
				"manual organization options and exclusions survive restart");

		// The concurrent part uses its own inbox, destination and state folder, so it shares no
		// history with the scenario above.
		var concurrent = Path.Combine(root, "concurrent-inbox");
		var destination = Path.Combine(root, "concurrent-pictures");
		Directory.CreateDirectory(concurrent); Directory.CreateDirectory(destination);
		using (var core = new Cyvebex.Engine(Path.Combine(root, "concurrent-state"), true)) {
			// Start runs before the files are written, so watcher events and the manual Process
			// calls below race over the same 24 files.
			core.Config.Roots = new List<string> { concurrent }; core.Config.Destinations["الصور"] = destination; core.Start();
			var files = Enumerable.Range(0, 24).Select(i => Path.Combine(concurrent, "concurrent-" + i + ".png")).ToArray();
			foreach (var path in files) File.WriteAllText(path, Path.GetFileName(path));
			var work = files.Select(p => Task.Factory.StartNew(delegate {
				// An IOException is ignored because the watcher or another task may have already
				// moved that file.
				try { core.Process(new Candidate { Path = p }, true); } catch (IOException) { } })).ToArray();
			Task.WaitAll(work);
			// Exactly 24 files with matching contents proves that no file was lost, duplicated
			// under a second name or overwritten.
			check(files.All(p => File.Exists(Path.Combine(destination, Path.GetFileName(p))) && File.ReadAllText(Path.Combine(destination, Path.GetFileName(p))) == Path.GetFileName(p))
				&& Directory.GetFiles(destination).Length == 24, "concurrent manual processing and live watcher events preserve every file without corrupting the queue");
		}

		check(Locale.Translate("إعدادات القسم", "en") == "Category settings" && Locale.Translate("رتّب الآن", "en") == "Organize now",
			"category settings and organization controls are bilingual");
	}
}
}
