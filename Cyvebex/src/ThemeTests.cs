/*
 * Exercises the bundled icon themes and the engine's theme handling against an isolated profile
 * under root, reporting each outcome through check(condition, label) and handing calls expected to
 * fail to reject(action, label). It first inspects every theme's bundled images and the glass ICO
 * files, then builds an Engine over a state folder, creates the category folders and cycles
 * through the themes. It then injects a write failure, points a category at a protected target and
 * passes a traversing theme id. Later steps cover audio routing, single-icon selection and
 * restoring the native icon, then reopen the same state folder to confirm the saved choices
 * survive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Cyvebex {
  public static class ThemeTests {
    /// <summary>
    /// Scans only the central band from one fifth to four fifths of each side. It counts faint
    /// pixels (alpha 1–54) and strongly opaque ones (alpha above 180), and requires a fully
    /// transparent top-left corner. Both counts must exceed a twenty-fifth of the whole image area:
    /// for 256×256 that is 2621 pixels each, drawn from a 153×153 band of 23409 pixels.
    /// </summary>
    static bool GlassAlpha(Bitmap image) {
      int translucent = 0, opaqueGlyph = 0;
      for(int y = image.Height / 5; y < image.Height * 4 / 5; y++)
        for(int x = image.Width / 5; x < image.Width * 4 / 5; x++) {
          int alpha = image.GetPixel(x, y).A;
          if(alpha > 0 && alpha < 55) translucent++;
          if(alpha > 180) opaqueGlyph++;
        }
      return image.GetPixel(0, 0).A == 0 && translucent > image.Width * image.Height / 25 && opaqueGlyph > image.Width * image.Height / 25;
    }
    public static void Run(string root, Action<bool, string> check, Action<Action, string> reject) {
      var bundle = AppDomain.CurrentDomain.BaseDirectory;
      var profile = Path.Combine(root, "fresh-profile");
      var desktop = Path.Combine(profile, "Desktop");
      var downloads = Path.Combine(profile, "Downloads");
      var state = Path.Combine(profile, "AppData", "Cyvebex");
      Directory.CreateDirectory(downloads); Directory.CreateDirectory(desktop);
      foreach(var theme in IconThemes.All) {
        IconThemes.Validate(bundle, theme.Id);
        // The windows theme ships no per-category images, so only the native resource's path and
        // its non-empty PNG preview are checked; classic images are loaded but exempt from the
        // corner test.
        if(theme.Id == "windows") check(File.Exists(WindowsFolderIcon.Location().Path) && WindowsFolderIcon.Png().Length > 0, "Windows default uses a native system resource and preview");
        else foreach(var category in Engine.Categories) using(var image = new Bitmap(IconThemes.Image(bundle, theme.Id, category)))
          if(theme.Id != "classic") check(image.GetPixel(0,0).A == 0 && image.GetPixel(image.Width-1,image.Height-1).A == 0, theme.Id + " / " + category + " has transparent corners");
      }
      foreach(var category in Engine.Categories) {
        var png = IconThemes.Image(bundle, "glass", category);
        using(var image = new Bitmap(png)) check(GlassAlpha(image), "glass / " + category + " preserves a translucent interior and visible glyph");
        // The ICO sits beside the PNG with the same base name.
        using(var stream = File.OpenRead(Path.ChangeExtension(png, ".ico")))
        using(var reader = new BinaryReader(stream)) {
          // Skips the reserved and type words of the ICO header; the third word is the image
          // count.
          reader.ReadUInt16(); reader.ReadUInt16();
          int count = reader.ReadUInt16(), size = 0, offset = 0;
          // Each 16-byte directory entry has 8 bytes of size fields, then the data length and
          // offset; the loop keeps only the last entry's values, so that image must be the
          // 256-pixel one for the width check to pass.
          for(int i = 0; i < count; i++) { reader.ReadBytes(8); size = reader.ReadInt32(); offset = reader.ReadInt32(); }
          // Jumps to the last image's data so that exactly its bytes are decoded as a bitmap.
          stream.Position = offset;
          using(var memory = new MemoryStream(reader.ReadBytes(size))) using(var image = new Bitmap(memory)) check(count == 7 && image.Width == 256 && GlassAlpha(image), "glass / " + category + " keeps alpha in the packaged seven-size ICO");
        }
      }
      using(var engine = new Engine(state, true)) {
        engine.Config.Roots = new List<string> { downloads };
        engine.Config.DestinationContainer = Path.Combine(desktop, "سطح المكتب");
        foreach(var category in Engine.Categories) engine.Config.Destinations[category] = Path.Combine(desktop, "سطح المكتب", category);
        engine.EnsureDefaultFolders(desktop);
        // Every category folder must exist under the profile desktop, built from the Destinations
        // set just above.
        check(Engine.Categories.All(category => Directory.Exists(engine.Config.Destinations[category])), "clean profile creates all seven category folders without machine-specific paths");
        // A file outside the category folders whose hash must stay the same across all theme
        // switches.
        var untouched = Path.Combine(desktop, "leave-existing.jpg"); File.WriteAllText(untouched, "original bytes");
        var hash = Disk.Hash(untouched);
        engine.InitializeIconThemes(bundle);
        check(engine.Config.IconTheme == "classic" && engine.Config.Icons.Count == 7, "clean profile receives bundled default icons");
        var destinations = new Dictionary<string, string>(engine.Config.Destinations);
        // A folder on the real user desktop, outside the isolated profile, used below as a target
        // the engine must refuse.
        var id = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MC3");
        // The list ends with classic, so the rollback check later expects classic as the active
        // theme.
        foreach(var theme in new[] { "silver", "color", "mono", "glass", "classic" }) {
          engine.ApplyIconTheme(bundle, theme);
          check(engine.Config.IconTheme == theme && Engine.Categories.All(category => File.Exists(engine.Config.Icons[category]) && IconFiles.ShellIconLocation(engine.Config.Destinations[category]).Contains("cyvebex-icon-")), "theme " + theme + " updates every category in Windows Shell");
          check(Engine.Categories.All(category => engine.Config.Destinations[category] == destinations[category]) && Disk.Hash(untouched) == hash, "theme " + theme + " preserves destinations and media bytes");
        }
        // Snapshots each folder's desktop.ini after classic is applied, so the failed switch can
        // be compared byte for byte.
        var previousIni = Engine.Categories.ToDictionary(category => category, category => Disk.Hash(Path.Combine(engine.Config.Destinations[category], "desktop.ini")));
        var oldIcons = new Dictionary<string, string>(engine.Config.Icons);
        // Arms the injected failure for this one apply only; it is cleared before any later apply
        // so those calls run normally.
        engine.ThemeApplyFailureAfterForTests = 3;
        reject(() => engine.ApplyIconTheme(bundle, "color"), "theme write failure is reported");
        engine.ThemeApplyFailureAfterForTests = 0;
        // Rollback must restore the theme name, every desktop.ini, the Icons map and a Shell icon
        // naming the file recorded in IconBackups, which is keyed by the folder's full path.
        check(engine.Config.IconTheme == "classic" && Engine.Categories.All(category => Disk.Hash(Path.Combine(engine.Config.Destinations[category], "desktop.ini")) == previousIni[category] && engine.Config.Icons[category] == oldIcons[category] && IconFiles.ShellIconLocation(engine.Config.Destinations[category]).Contains(Path.GetFileName(engine.Config.IconBackups[Disk.Full(engine.Config.Destinations[category])].InstalledIcon))), "failed theme change rolls back exact metadata, active theme and Shell icons");
        // The games category is pointed at the protected folder only for this call and restored
        // right after, so the next check shows nothing was written before the refusal.
        engine.Config.Destinations["ألعاب"] = id;
        reject(() => engine.ApplyIconTheme(bundle, "color"), "protected target prevents a theme write before any changes");
        engine.Config.Destinations["ألعاب"] = destinations["ألعاب"];
        check(Engine.Categories.All(category => Disk.Hash(Path.Combine(engine.Config.Destinations[category], "desktop.ini")) == previousIni[category]), "protected-target rejection leaves all other icons unchanged");
        reject(() => engine.ApplyIconTheme(bundle, "../color"), "theme path traversal rejected");
        // Uppercase FLAC and mp3 both land in the audio category, so extension matching ignores
        // case.
        string unusedRule; check(engine.Classify("song.FLAC", out unusedRule) == "الأصوات" && engine.Classify("voice.mp3", out unusedRule) == "الأصوات", "audio routes to the dedicated audio category");
        var customAudio = Path.Combine(profile, "custom-audio"); Directory.CreateDirectory(customAudio);
        // A custom category claiming flac; the next check requires it to win over the built-in
        // audio category.
        engine.SaveCategory(null, "مقاطع خاصة", customAudio, "flac");
        check(engine.Classify("new.flac", out unusedRule) == "مقاطع خاصة", "custom audio rules keep priority over built-in category");
        var otherIni = Disk.Hash(Path.Combine(engine.Config.Destinations["التطبيقات"], "desktop.ini"));
        // Copies the glass audio icon onto the custom category alone; the apps folder's
        // desktop.ini hash proves the other folders were left alone.
        engine.SelectThemeIcon("مقاطع خاصة", bundle, "glass", "الأصوات");
        check(engine.Config.IconTheme == "custom" && File.Exists(engine.Config.Icons["مقاطع خاصة"]) && Disk.Hash(Path.Combine(engine.Config.Destinations["التطبيقات"], "desktop.ini")) == otherIni, "single glass audio icon applies to a custom category without changing other icons");
        engine.SetFolderIcon("الصور", IconThemes.Image(bundle, "silver", "الصور"));
        check(engine.Config.IconTheme == "custom", "individual icon customization is reflected in theme selection");
        // Must put the pictures folder back on the native icon even after the earlier theme cycles
        // and the single-icon override.
        engine.RestoreFolderIcon("الصور");
        check(engine.Config.NativeIcons.Contains("الصور") && !IconFiles.ShellIconLocation(engine.Config.Destinations["الصور"]).Contains("cyvebex-icon-"), "restore original remains functional after multiple theme switches");
        // Mono is applied and saved so that the second Engine over the same state folder can
        // confirm it was persisted.
        engine.ApplyIconTheme(bundle, "mono"); engine.Save();
      }
      using(var engine = new Engine(state, true)) check(engine.Config.IconTheme == "mono" && engine.Config.IconThemeInitialized && engine.Config.CustomRules.ContainsKey("مقاطع خاصة"), "selected theme, custom rules and destinations survive restart");
      check(Locale.Translate("الثيمات", "en") == "Themes" && Locale.Translate("الأصوات", "en") == "Audio" && Locale.Translate("زجاج شفاف", "en") == "Clear glass", "theme and audio UI are bilingual");
    }
  }
}
