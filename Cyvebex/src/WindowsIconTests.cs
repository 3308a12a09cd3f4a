/*
 * Runs the engine's per-category Windows icon selection end to end in a throwaway profile under
 * root, passing each outcome to check and each call that must fail to reject. One engine builds
 * the default folders, applies a theme, then selects, rejects, imports into a custom category,
 * restores and changes the layout. Throughout, hashes of desktop.ini files, a sample photo and the
 * system library show that nothing else changed. A second engine, opened on the same state folder
 * after Save, shows that the choice and its restoration persist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Cyvebex {
    public static class WindowsIconTests {
        /// <summary>
        /// check takes a condition and its description; reject takes an action that is expected to
        /// fail and its description, so the test body never catches exceptions itself.
        /// </summary>
        public static void Run(string root, Action<bool, string> check, Action<Action, string> reject) {
            string installed = AppDomain.CurrentDomain.BaseDirectory;
            string profile = Path.Combine(root, "windows-icon-profile");
            string desktop = Path.Combine(profile, "Desktop");
            string state = Path.Combine(profile, "State");
            string library = WindowsIconPicker.DefaultLibrary;
            Directory.CreateDirectory(desktop);
            // The library is hashed before any engine exists, so the final comparison proves the
            // selections only read it.
            string beforeLibrary = Disk.Hash(library);
            string selected = null;
            using (Engine engine = new Engine(state, true)) {
                engine.DesktopForTests = desktop;
                engine.Config.Roots = new List<string>();
                engine.Config.DestinationContainer = Path.Combine(desktop, "organized");
                foreach (string category in Engine.Categories) engine.Config.Destinations[category] = Path.Combine(engine.Config.DestinationContainer, category);
                engine.EnsureDefaultFolders(desktop);
                engine.ApplyIconTheme(installed, "silver");
                // Takes a snapshot of every other category's desktop.ini after the silver theme,
                // so any write that spills outside "الصور" shows up in the later comparison.
                var untouched = Engine.Categories.Where(c => c != "الصور").ToDictionary(c => c, c => Disk.Hash(Path.Combine(engine.Config.Destinations[c], "desktop.ini")));
                var untouchedPaths = new Dictionary<string, string>(engine.Config.Destinations);
                // keep.jpg sits inside the target folder so the test can show that installing an
                // icon leaves existing media bytes intact.
                string keep = Path.Combine(engine.Config.Destinations["الصور"], "keep.jpg");
                File.WriteAllText(keep, "existing photo bytes");
                string keepHash = Disk.Hash(keep);
                engine.SelectWindowsIcon("الصور", library, 0);
                selected = engine.Config.Icons["الصور"];
                using (Bitmap icon = new Bitmap(selected)) check(icon.Width == 256 && icon.Height == 256, "Windows resource picker extracts a 256-pixel local preview");
                // The expected result is a theme of "custom", the category removed from
                // NativeIcons, and a shell icon location that names an imported "cyvebex-icon-"
                // file.
                check(engine.Config.IconTheme == "custom" && !engine.Config.NativeIcons.Contains("الصور") && IconFiles.ShellIconLocation(engine.Config.Destinations["الصور"]).Contains("cyvebex-icon-"), "one Windows library icon is installed in Windows Shell as an individual choice");
                check(untouched.All(x => Disk.Hash(Path.Combine(engine.Config.Destinations[x.Key], "desktop.ini")) == x.Value) && untouchedPaths.All(x => engine.Config.Destinations[x.Key] == x.Value) && Disk.Hash(keep) == keepHash, "Windows icon choice leaves all other category icons, paths and media unchanged");
                // This hash is taken after the successful selection, so every failed call below
                // must leave exactly this desktop.ini in place.
                string previousHash = Disk.Hash(Path.Combine(engine.Config.Destinations["الصور"], "desktop.ini"));
                // int.MaxValue serves as an index beyond any icon count the library could have.
                reject(() => engine.SelectWindowsIcon("الصور", library, int.MaxValue), "invalid resource index is rejected");
                check(engine.Config.Icons["الصور"] == selected && Disk.Hash(Path.Combine(engine.Config.Destinations["الصور"], "desktop.ini")) == previousHash, "invalid icon selection preserves the current icon and metadata");
                reject(() => engine.SelectWindowsIcon("الصور", Path.Combine(profile, "missing.dll"), 0), "missing icon library is reported without changing the category");
                reject(() => engine.SelectWindowsIcon("الصور", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MC3", "private.dll"), 0), "protected source tree cannot be read by the Windows icon importer");
                string original = engine.Config.Destinations["الصور"];
                // Pointing the destination into the guarded MC3 folder tests the target check as
                // well as the source check. The original path is put back straight after, so the
                // later steps run on the real folder.
                engine.Config.Destinations["الصور"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MC3");
                reject(() => engine.SelectWindowsIcon("الصور", library, 0), "protected target is rejected before icon extraction or writes");
                engine.Config.Destinations["الصور"] = original;
                string custom = Path.Combine(profile, "custom");
                Directory.CreateDirectory(custom);
                // This category is created through SaveCategory on a plain folder, to show that
                // icon choice is not limited to the built-in categories.
                engine.SaveCategory(null, "خاص", custom, "xyz");
                engine.SelectWindowsIcon("خاص", library, 3);
                check(engine.Config.Icons.ContainsKey("خاص"), "custom save categories can choose an individual Windows icon");
                engine.RestoreFolderIcon("خاص");
                check(engine.Config.NativeIcons.Contains("خاص") && !IconFiles.ShellIconLocation(custom).Contains("cyvebex-icon-"), "restore original removes an imported Windows icon from a plain folder");
                // After the layout change, selected is read again so the restart comparison uses
                // the icon path as it stands now.
                engine.SetDestinationLayout(true, null, installed, desktop);
                check(File.Exists(engine.Config.Icons["الصور"]) && !engine.Config.NativeIcons.Contains("الصور") && IconFiles.ShellIconLocation(engine.Config.Destinations["الصور"]).Contains("cyvebex-icon-"), "changing folder layout retains the individually selected Windows icon");
                selected = engine.Config.Icons["الصور"];
                engine.Save();
                // After Save, no windows-icon-*.png preview may remain in state, and the library
                // hash must equal the one taken at the start.
                check(!Directory.GetFiles(state, "windows-icon-*.png").Any() && Disk.Hash(library) == beforeLibrary, "temporary imports are cleaned and the system icon library stays byte-for-byte unchanged");
            }
            // Disposing the first engine and opening a second on the same state folder simulates
            // an application restart.
            using (Engine reopened = new Engine(state, true)) {
                check(reopened.Config.Icons["الصور"] == selected && File.Exists(selected), "individual Windows icon survives an application restart");
                reopened.RestoreFolderIcon("الصور");
                check(reopened.Config.NativeIcons.Contains("الصور"), "original-icon restoration remains available after a Windows icon selection and restart");
            }
            // Runs after both engines are gone. It checks that the theme list still holds six
            // entries and that the Arabic menu label translates to its English text.
            check(IconThemes.All.Length == 6 && Locale.Translate("اختيار أيقونة من ويندوز", "en") == "Choose a Windows icon", "Windows library choice is bilingual and adds no extra theme package");
        }
    }
}
