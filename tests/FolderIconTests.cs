// Folder icons, icon themes and the destination layout, through the Engine in test mode and the
// Windows shell stand-in; the program folder holding themes/ is the bundle.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Cyvebex;
using Xunit;

namespace Cyvebex.Tests {
public class FolderIconTests {
	static readonly string Bundle=AppDomain.CurrentDomain.BaseDirectory;

	/// <summary>A sandbox whose built-in folders are nested under a container on its own desktop.</summary>
	static Sandbox Desktop(out string desktop){
		// The sandbox's destinations are replaced in config by folders nested under the container
		// on this desktop, then EnsureDefaultFolders is called with the desktop path.
		var s=new Sandbox(); desktop=Path.Combine(s.Root,"Desktop");
		s.Engine.Config.DestinationContainer=Path.Combine(desktop,"سطح المكتب");
		foreach(var c in Engine.Categories)s.Engine.Config.Destinations[c]=Path.Combine(desktop,"سطح المكتب",c);
		s.Engine.EnsureDefaultFolders(desktop);
		return s;
	}
	/// <summary>
	/// Returns the first IconResource= line of the folder's desktop.ini, or null when the file or
	/// line is absent.
	/// </summary>
	static string IconResource(string folder){
		var ini=Path.Combine(folder,"desktop.ini");
		return File.Exists(ini)?File.ReadAllLines(ini).FirstOrDefault(l=>l.StartsWith("IconResource=")):null;
	}
	/// <summary>
	/// Maps each category folder to its sorted name:hash pairs joined by |, so two snapshots are
	/// equal only when the same files hold the same bytes.
	/// </summary>
	static Dictionary<string,string> FolderState(Sandbox s){
		return Engine.Categories.Select(c=>s.Folder(c)).ToDictionary(f=>f,f=>string.Join("|",Directory.GetFiles(f).OrderBy(x=>x).Select(x=>Path.GetFileName(x)+":"+Disk.Hash(x))));
	}

	[Fact]
	public void ThemesApplyReplaceAndRollBack(){
		string desktop;
		using(var s=Desktop(out desktop)){
			var kept=Path.Combine(s.Folder("الصور"),"keep.jpg"); File.WriteAllText(kept,"user bytes");
			s.Engine.InitializeIconThemes(Bundle);
			Assert.Equal("classic",s.Engine.Config.IconTheme);
			// Initialization picks classic, and each category folder then holds exactly one
			// cyvebex-icon-*.ico named by its IconResource line.
			var classic=Engine.Categories.Select(c=>Directory.GetFiles(s.Folder(c),"cyvebex-icon-*.ico").Single()).ToList();
			foreach(var c in Engine.Categories){
				var icon=Directory.GetFiles(s.Folder(c),"cyvebex-icon-*.ico").Single();
				Assert.Contains(Path.GetFileName(icon),IconResource(s.Folder(c)));
			}
			s.Engine.ApplyIconTheme(Bundle,"mono");
			// Switching to mono deletes each classic icon file and leaves one new icon per folder.
			Assert.Equal("mono",s.Engine.Config.IconTheme); Assert.DoesNotContain(classic,File.Exists);
			Assert.All(Engine.Categories,c=>Assert.Contains(Path.GetFileName(Directory.GetFiles(s.Folder(c),"cyvebex-icon-*.ico").Single()),IconResource(s.Folder(c))));
			Assert.Throws<IOException>(()=>s.Engine.ApplyIconTheme(Bundle,"../x"));
			var before=FolderState(s); var icons=new Dictionary<string,string>(s.Engine.Config.Icons);
			// Makes the next theme apply fail partway; files, Icons and IconTheme must then match
			// their state before the call.
			s.Engine.ThemeApplyFailureAfterForTests=3;
			Assert.Throws<IOException>(()=>s.Engine.ApplyIconTheme(Bundle,"glass"));
			Assert.Equal(before,FolderState(s)); Assert.Equal(icons,s.Engine.Config.Icons); Assert.Equal("mono",s.Engine.Config.IconTheme);
			s.Engine.ThemeApplyFailureAfterForTests=0;
			// The windows theme marks every category as native, and the user's own file survives
			// all theme changes.
			IconThemes.Validate(Bundle,"windows"); Assert.NotEmpty(WindowsFolderIcon.Png());
			s.Engine.ApplyIconTheme(Bundle,"windows");
			Assert.Equal(Engine.Categories.OrderBy(c=>c),s.Engine.Config.NativeIcons.OrderBy(c=>c));
			Assert.Equal("user bytes",File.ReadAllText(kept));
		}
	}

	[Fact]
	public void SingleIconsFromPictureThemeWindowsFileAndRestore(){
		using(var s=new Sandbox()){
			var folder=Path.Combine(s.Root,"scans"); Directory.CreateDirectory(folder);
			s.Engine.SaveCategory(null,"مسح",folder,"tiff");
			File.WriteAllText(Path.Combine(folder,"desktop.ini"),"[.ShellClassInfo]\r\nInfoTip=scans\r\n[Other]\r\nKey=1\r\n");
			var picture=Path.Combine(s.Root,"wide.png");
			using(var image=new Bitmap(160,80)){ using(var g=Graphics.FromImage(image))g.Clear(Color.Teal); image.Save(picture,ImageFormat.Png); }
			var hash=Disk.Hash(picture);
			// The source picture must stay unchanged, while the stored preview is 256 by 256 from
			// a 160 by 80 source.
			s.Engine.SetFolderIcon("مسح",picture);
			Assert.Equal(hash,Disk.Hash(picture));
			var preview=s.Engine.Config.Icons["مسح"];
			using(var image=new Bitmap(preview))Assert.Equal(new Size(256,256),image.Size);
			var ico=Path.ChangeExtension(preview,".ico");
			// Bytes 4 and 5 of an ICO file hold its image count, so the generated .ico must
			// contain 7 images.
			Assert.Equal(7,BitConverter.ToUInt16(File.ReadAllBytes(ico),4));
			var ini=File.ReadAllText(Path.Combine(folder,"desktop.ini"));
			Assert.Contains("InfoTip=scans",ini); Assert.Contains("[Other]",ini); Assert.Contains("Key=1",ini);
			var icoCopy=Path.Combine(s.Root,"picked.ico"); File.Copy(ico,icoCopy);
			s.Engine.SelectThemeIcon("مسح",Bundle,"glass","الصور");
			Assert.Equal("custom",s.Engine.Config.IconTheme); Assert.NotEqual(preview,s.Engine.Config.Icons["مسح"]);
			s.Engine.SelectWindowsIcon("مسح",icoCopy,0);
			// Index 0 of the copied .ico is accepted and index 5 refused; the accepted pick is the
			// one icon file the shell location names.
			Assert.Throws<IOException>(()=>s.Engine.SelectWindowsIcon("مسح",icoCopy,5));
			var custom=Directory.GetFiles(folder,"cyvebex-icon-*.ico").Single();
			Assert.Contains(Path.GetFileName(custom),IconFiles.ShellIconLocation(folder));
			// Restoring adds the category to NativeIcons and drops the cyvebex icon from the shell
			// location.
			s.Engine.RestoreFolderIcon("مسح");
			Assert.Contains("مسح",s.Engine.Config.NativeIcons);
			Assert.DoesNotContain("cyvebex-icon-",IconFiles.ShellIconLocation(folder));
		}
	}

	[Fact]
	public void LayoutMovesDestinationsWithIcons(){
		string desktop;
		using(var s=Desktop(out desktop)){
			s.Engine.InitializeIconThemes(Bundle);
			// true puts every category folder directly on the desktop, each keeping one icon, and
			// is detected as desktop; false with a container is detected as nested.
			s.Engine.SetDestinationLayout(true,null,Bundle,desktop);
			Assert.All(Engine.Categories,c=>Assert.Equal(Path.Combine(desktop,c),s.Folder(c)));
			Assert.All(Engine.Categories,c=>Assert.Single(Directory.GetFiles(s.Folder(c),"cyvebex-icon-*.ico")));
			Assert.Equal("desktop",s.Engine.DetectDestinationLayout(desktop));
			var container=Path.Combine(s.Root,"main"); Directory.CreateDirectory(container);
			s.Engine.SetDestinationLayout(false,container,Bundle,desktop);
			Assert.Equal("nested",s.Engine.DetectDestinationLayout(desktop));
			var destinations=new Dictionary<string,string>(s.Engine.Config.Destinations); var icons=new Dictionary<string,string>(s.Engine.Config.Icons);
			// An injected failure must leave destinations, icons and the stored layout as they
			// were.
			s.Engine.LayoutFailureAfterForTests=2;
			Assert.Throws<IOException>(()=>s.Engine.SetDestinationLayout(true,null,Bundle,desktop));
			Assert.Equal(destinations,s.Engine.Config.Destinations); Assert.Equal(icons,s.Engine.Config.Icons);
			Assert.Equal("nested",s.Engine.Config.DestinationLayout);
			s.Engine.LayoutFailureAfterForTests=0;
			// A watched root inside holding's الصور folder makes a nested layout under holding
			// throw.
			var holding=Path.Combine(s.Root,"holding"); var inbox=Path.Combine(holding,"الصور","inbox"); Directory.CreateDirectory(inbox);
			s.Engine.AddRoot(inbox);
			Assert.Throws<IOException>(()=>s.Engine.SetDestinationLayout(false,holding,Bundle,desktop));
		}
	}
}
}
