// Review shortcuts and desktop organizing, through the Engine in test mode with DesktopForTests as
// the desktop and the shell's link object from the stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyvebex;
using Xunit;

namespace Cyvebex.Tests {
/// <summary>
/// Drives the Engine against a sandbox desktop. A review shortcut becomes a shell link while the
/// program stays in place, and PreviewDesktop assigns each desktop item an action and a category.
/// OrganizeDesktop then carries out that stored plan, moving files and links and linking programs,
/// and it records access entries that UndoDesktopAccess reverses. Desktop builds the shared
/// fixture, and Preview first confirms that DesktopView.Read throws, so the plan is built with no
/// snapshot and no screen filter.
/// </summary>
public class ShortcutTests {
	[Fact]
	public void ReviewShortcutKeepsProgramInPlace(){
		using(var s=new Sandbox()){
			var tool=s.Write("tool.exe","program");
			var entry=new Entry{Id=Guid.NewGuid().ToString("N"),Source=tool,Status="review",Time=DateTime.Now};
			// The link lands in the category folder under the program's name with .lnk added, and
			// entry.Destination records that path.
			s.Engine.CreateShortcut(entry,"التطبيقات");
			Assert.True(File.Exists(tool)); Assert.Equal(Path.Combine(s.Folder("التطبيقات"),"tool.lnk"),entry.Destination);
			Assert.Equal(tool,ShellLinkFile.Read(entry.Destination).Target);
			var gone=s.Write("gone.exe","x"); var broken=Path.Combine(s.Input,"broken.lnk");
			ShellLinkFile.Create(broken,gone,s.Input); File.Delete(gone);
			// A source that is a link whose target was deleted is refused rather than turned into
			// a shortcut to nothing.
			Assert.Throws<IOException>(()=>s.Engine.CreateShortcut(new Entry{Id="b",Source=broken,Status="review"},"التطبيقات"));
			var text=s.Write("notes.lnk","plain text");
			// A .lnk file with non-link contents fails to read, and the next line shows the file
			// is left unchanged.
			Assert.Throws<IOException>(()=>ShellLinkFile.Read(text));
			Assert.Equal("plain text",File.ReadAllText(text));
		}
	}

	/// <summary>
	/// Builds a desktop holding a picture, a text file, an unknown extension, two programs, a link
	/// to a program outside the desktop and a folder; the caller must dispose the returned Sandbox.
	/// </summary>
	static Sandbox Desktop(out string desktop){
		var s=new Sandbox(); desktop=Path.Combine(s.Root,"Desktop"); Directory.CreateDirectory(desktop);
		s.Engine.DesktopForTests=desktop;
		foreach(var name in new[]{"photo.png","notes.txt","unknown.xyz","Tool.exe","SteamGame.exe"})File.WriteAllText(Path.Combine(desktop,name),name);
		var program=Path.Combine(s.Root,"program","app.exe"); Directory.CreateDirectory(Path.GetDirectoryName(program)); File.WriteAllText(program,"app");
		ShellLinkFile.Create(Path.Combine(desktop,"App.lnk"),program,Path.GetDirectoryName(program));
		Directory.CreateDirectory(Path.Combine(desktop,"Projects"));
		return s;
	}
	static List<SortItem> Preview(Engine engine){
		Assert.Throws<IOException>(()=>DesktopView.Read());
		return engine.PreviewDesktop(null,null);
	}

	[Fact]
	public void OrganizeDesktopPlansRunsAndUndoes(){
		string desktop;
		using(var s=Desktop(out desktop)){
			var plan=Preview(s.Engine);
			var actions=plan.ToDictionary(i=>i.Name,i=>i.Action+":"+i.Category);
			Assert.Equal("move:الصور",actions["photo.png"]); Assert.Equal("move:الملفات",actions["notes.txt"]); Assert.StartsWith("keep:",actions["unknown.xyz"]);
			Assert.Equal("app-access:التطبيقات",actions["Tool.exe"]); Assert.Equal("app-access:ألعاب",actions["SteamGame.exe"]);
			Assert.Equal("move-shortcut:التطبيقات",actions["App.lnk"]); Assert.Equal("folder-access:الملفات",actions["Projects"]);
			// Editing notes.txt after the preview makes its planned move stale, and the assertions
			// below show it stays on the desktop.
			File.AppendAllText(Path.Combine(desktop,"notes.txt"),"changed after the preview");
			var result=s.Engine.OrganizeDesktop(plan,null,null);
			Assert.True(File.Exists(Path.Combine(s.Folder("الصور"),"photo.png"))&&File.Exists(Path.Combine(s.Folder("التطبيقات"),"App.lnk")));
			Assert.True(File.Exists(Path.Combine(desktop,"notes.txt"))&&File.Exists(Path.Combine(desktop,"Tool.exe")));
			// Programs are not moved; the category gets a link named after the full file name plus
			// .lnk, pointing back at the desktop copy.
			var link=Path.Combine(s.Folder("التطبيقات"),"Tool.exe.lnk");
			Assert.Equal(Path.Combine(desktop,"Tool.exe"),ShellLinkFile.Read(link).Target);
			// The folder-access step for Projects ends as an error prefixed with the item name,
			// and no folder appears in the category.
			Assert.Contains(result.Errors,e=>e.StartsWith("Projects: ")); Assert.False(Directory.Exists(Path.Combine(s.Folder("الملفات"),"Projects")));
			var access=s.Engine.Snapshot().Where(e=>e.Status=="access").ToDictionary(e=>Path.GetFileName(e.Source));
			s.Engine.UndoDesktopAccess(access["Tool.exe"]);
			Assert.False(File.Exists(link));
			// After the game's link is edited, undo refuses it and the link file stays.
			var game=access["SteamGame.exe"]; File.AppendAllText(game.Destination,"\nedited");
			Assert.Throws<IOException>(()=>s.Engine.UndoDesktopAccess(game));
			Assert.True(File.Exists(game.Destination));
		}
	}

	[Fact]
	public void OrganizeOptionsAndExclusions(){
		string desktop;
		using(var s=Desktop(out desktop)){
			// With both options off, the folder, programs and shortcut are planned as keep, while
			// the exclusion holds notes.txt on the desktop and photo.png still moves.
			s.Engine.SaveSortOptions(false,false);
			s.Engine.SaveSortExclusions(new[]{Path.Combine(desktop,"notes.txt")});
			var actions=Preview(s.Engine).ToDictionary(i=>i.Name,i=>i.Action);
			Assert.All(new[]{"Projects","Tool.exe","App.lnk","SteamGame.exe"},n=>Assert.Equal("keep",actions[n]));
			var notes=Path.Combine(desktop,"notes.txt");
			s.Engine.OrganizeDesktop(s.Engine.PreviewDesktop(null,null),null,null);
			Assert.True(File.Exists(notes)); Assert.False(File.Exists(Path.Combine(desktop,"photo.png")));
		}
	}

	[Fact]
	public void PreviewOneScreen(){
		string desktop;
		using(var s=Desktop(out desktop)){
			// The two 1920x1080 screens sit side by side, with right starting at X=1920, so the
			// icon at X=2000 lies on it.
			var snapshot=new DesktopSnapshot{Monitors={new DesktopMonitor{Id="left",Width=1920,Height=1080},new DesktopMonitor{Id="right",X=1920,Width=1920,Height=1080}}};
			snapshot.Icons.Add(new DesktopIconPosition{Path=Path.Combine(desktop,"photo.png"),X=2000,Y=40,Monitor="right"});
			snapshot.Icons.Add(new DesktopIconPosition{Path=Path.Combine(desktop,"notes.txt"),X=40,Y=40,Monitor="left"});
			// Filtering to right leaves only photo.png; notes.txt is on left and no other item has
			// a recorded position.
			Assert.Equal(new[]{"photo.png"},s.Engine.PreviewDesktop(snapshot,"right").Select(i=>i.Name));
			// An unknown screen id throws.
			Assert.Throws<IOException>(()=>s.Engine.PreviewDesktop(snapshot,"third"));
			// With auto-arrange on, a per-screen preview is refused even for a known screen.
			snapshot.AutoArrange=true;
			Assert.Throws<IOException>(()=>s.Engine.PreviewDesktop(snapshot,"right"));
		}
	}
}
}
