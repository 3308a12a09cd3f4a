/*
 * Checks switching category folders between direct-on-desktop and nested-in-a-main-folder layouts,
 * using an Engine whose desktop is redirected into an isolated profile. It seeds files in the
 * existing folders and mixes native and custom icons per category, then changes layout several
 * times. After each change it confirms that earlier files, custom categories and icon choices stay
 * untouched and that new saves follow the new layout. An injected icon-write failure must restore
 * every destination and leave no partial desktop.ini. Protected or overlapping containers must be
 * refused. Finally it reopens the state to confirm the nested layout and the mixed icons
 * persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvebex {
  public static class LayoutTests {
    public static void Run(string root, Action<bool, string> check, Action<Action, string> reject) {
      var bundle = AppDomain.CurrentDomain.BaseDirectory;
      var profile = Path.Combine(root, "layout-profile");
      var desktop = Path.Combine(profile, "Desktop");
      var downloads = Path.Combine(profile, "Downloads");
      var state = Path.Combine(profile, "State");
      var directDesktop = Path.Combine(desktop, "سطح المكتب");
      Directory.CreateDirectory(desktop); Directory.CreateDirectory(downloads);
      using(var engine = new Engine(state, true)) {
        // Redirects the engine's desktop so direct-desktop mode creates folders in the profile and
        // not on the real desktop.
        engine.DesktopForTests = desktop;
        engine.Config.Roots = new List<string> { downloads, desktop };
        engine.Config.DestinationContainer = directDesktop;
        foreach(var category in Engine.Categories) engine.Config.Destinations[category] = Path.Combine(directDesktop, category);
        engine.EnsureDefaultFolders(desktop); engine.InitializeIconThemes(bundle);
        // Existing files placed in the first layout's folders; their hashes prove later layout
        // switches neither move nor rewrite them.
        var image = Path.Combine(engine.Config.Destinations["الصور"], "existing.png");
        var app = Path.Combine(engine.Config.Destinations["ألعاب"], "keep-original.exe");
        File.WriteAllText(image, "existing image bytes"); File.WriteAllText(app, "keep application paths");
        var imageHash = Disk.Hash(image); var appHash = Disk.Hash(app);

        engine.ApplyIconTheme(bundle, "windows");
        var stock = WindowsFolderIcon.Location();
        // The stock icon's file name must appear in each folder's Shell icon location, compared
        // without regard to case.
        check(engine.Config.IconTheme == "windows" && Engine.Categories.All(category => engine.Config.NativeIcons.Contains(category) && IconFiles.ShellIconLocation(engine.Config.Destinations[category]).IndexOf(Path.GetFileName(stock.Path), StringComparison.OrdinalIgnoreCase) >= 0), "fifth theme applies the real Windows folder icon to all categories");
        // Records every icon except audio and each other folder's desktop.ini hash, so the
        // single-icon change can be shown to touch audio only.
        var mixedCustom = engine.Config.Icons.Where(x => x.Key != "الأصوات").ToDictionary(x => x.Key, x => x.Value);
        var unchangedIni = Engine.Categories.Where(x => x != "الأصوات").ToDictionary(c => c, c => Disk.Hash(Path.Combine(engine.Config.Destinations[c], "desktop.ini")));
        engine.SelectThemeIcon("الأصوات", bundle, "color", "ألعاب");
        check(engine.Config.IconTheme == "custom" && !engine.Config.NativeIcons.Contains("الأصوات") && mixedCustom.All(x => engine.Config.Icons[x.Key] == x.Value) && unchangedIni.All(x => Disk.Hash(Path.Combine(engine.Config.Destinations[x.Key], "desktop.ini")) == x.Value), "one category can pick any ready-made icon without changing the other six");
        // A traversing source category must be refused, like a traversing theme id.
        reject(() => engine.SelectThemeIcon("الأصوات", bundle, "color", "../../escape"), "single icon source cannot escape the bundled categories");
        engine.SelectThemeIcon("الأصوات", bundle, "windows", "الملفات");
        check(engine.Config.NativeIcons.Contains("الأصوات"), "single category can select the native Windows icon");
        // Leaves audio on a custom silver icon while the other six stay native, the mix checked
        // after the layout switch and after restart.
        engine.SelectThemeIcon("الأصوات", bundle, "silver", "الأصوات");

        var custom = Path.Combine(profile, "custom"); Directory.CreateDirectory(custom);
        engine.SaveCategory(null, "أرشيف خاص", custom, "zip");
        // Null container with true selects direct-desktop placement, where each category folder
        // sits straight under the redirected desktop.
        engine.SetDestinationLayout(true, null, bundle, null);
        check(engine.DetectDestinationLayout(desktop) == "desktop" && Engine.Categories.All(c => engine.Config.Destinations[c] == Path.Combine(desktop, c) && Directory.Exists(engine.Config.Destinations[c])), "direct-desktop mode creates independent category folders using the isolated profile desktop");
        // The custom category keeps its own folder; only the seven built-in destinations move.
        check(Disk.Hash(image) == imageHash && Disk.Hash(app) == appHash && engine.Config.Destinations["أرشيف خاص"] == custom, "layout switch leaves existing media, executable paths and custom categories untouched");
        check(engine.Config.NativeIcons.Contains("الصور") && !engine.Config.NativeIcons.Contains("الأصوات") && engine.Config.Icons.Count == 7, "layout switch preserves the mixed per-category icon choices");
        var newMedia = Path.Combine(downloads, "new-save.png"); File.WriteAllText(newMedia, "new save bytes"); var newHash = Disk.Hash(newMedia);
        // The file in Downloads goes to the new desktop pictures folder, and the returned
        // Destination is compared with the expected path.
        var result = engine.Move(newMedia, "الصور");
        check(result.Destination == Path.Combine(desktop, "الصور", "new-save.png") && Disk.Hash(result.Destination) == newHash, "new saves route to the selected desktop category and retain exact bytes");

        var previous = new Dictionary<string, string>(engine.Config.Destinations);
        var failure = Path.Combine(profile, "failed-main"); Directory.CreateDirectory(failure);
        // Arms the injected icon-write failure for this single layout change; it is cleared
        // immediately after.
        engine.LayoutFailureAfterForTests = 3;
        reject(() => engine.SetDestinationLayout(false, failure, bundle, desktop), "layout icon-write failure is reported");
        engine.LayoutFailureAfterForTests = 0;
        // After the failure no category folder under the failed container may keep a desktop.ini,
        // and the layout must still read as desktop.
        check(previous.All(x => engine.Config.Destinations[x.Key] == x.Value) && engine.DetectDestinationLayout(desktop) == "desktop" && Engine.Categories.All(c => !File.Exists(Path.Combine(failure, c, "desktop.ini"))), "failed layout change restores all destinations and removes partial icon metadata");

        var main = Path.Combine(profile, "My organized files"); Directory.CreateDirectory(main);
        engine.SetDestinationLayout(false, main, bundle, desktop);
        check(engine.DetectDestinationLayout(desktop) == "nested" && Engine.Categories.All(c => engine.Config.Destinations[c] == Path.Combine(main, c)), "nested mode supports a user-chosen main folder");
        // The file moved earlier stays in the direct-desktop pictures folder even though pictures
        // now points into the main folder.
        check(File.Exists(result.Destination) && Disk.Hash(image) == imageHash && Disk.Hash(app) == appHash, "switching back does not move previous content or alter app files");
        // The real desktop's protected folder cannot serve as the nested container.
        reject(() => engine.SetDestinationLayout(false, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MC3"), bundle, desktop), "protected desktop tree cannot become a layout container");
        // A custom category pointing at the direct-desktop pictures path makes switching back to
        // direct mode overlap it, which must be refused; the category is removed before saving.
        engine.SaveCategory(null, "وجهة متعارضة", Path.Combine(desktop, "الصور"), "7z");
        reject(() => engine.SetDestinationLayout(true, null, bundle, desktop), "layout rejects overlap with a custom save destination");
        engine.RemoveCategory("وجهة متعارضة"); engine.Save();
      }
      // A fresh Engine over the same state must read the nested layout, its container and the
      // mixed native/custom icons.
      using(var engine = new Engine(state, true)) check(engine.Config.DestinationLayout == "nested" && engine.Config.DestinationContainer == Path.Combine(profile, "My organized files") && engine.Config.NativeIcons.Contains("الصور") && !engine.Config.NativeIcons.Contains("الأصوات"), "layout and mixed Windows/custom icons survive restart");
      check(Locale.Translate("اختيار أيقونة من الثيم", "en") == "Choose an icon from a theme" && Locale.Translate("مكان مجلدات الأقسام", "en") == "Category folder location", "new location and single-icon controls are bilingual");
    }
  }
}
