// The engine's file jobs, driven the way App and its --sandbox mode drive them: an Engine in test
// mode on a state folder, with a watched root and every destination in a fresh temporary folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Cyvebex;
using Xunit;

namespace Cyvebex.Tests {
/// <summary>
/// Each instance owns a GUID-named temporary root holding input, state and one destination folder
/// per category, and sets its Engine to watch only input and send each category to its own folder.
/// </summary>
public class Sandbox : IDisposable {
	/// <summary>
	/// The "N" GUID format gives 32 hex digits with no hyphens, so every sandbox gets a distinct
	/// folder.
	/// </summary>
	public readonly string Root=Path.Combine(Path.GetTempPath(),"cyvebex-"+Guid.NewGuid().ToString("N"));
	public string Input,State;
	public Engine Engine;
	/// <summary>
	/// Save runs last so that an Engine opened later on State, as the tests that dispose and reopen
	/// do, starts with this watched root and these destinations.
	/// </summary>
	public Sandbox(){ Input=Path.Combine(Root,"input"); State=Path.Combine(Root,"state"); Directory.CreateDirectory(Input); Engine=Open(); Engine.Config.Roots=new List<string>{Input}; foreach(var c in Engine.Categories){ Directory.CreateDirectory(Path.Combine(Root,c)); Engine.Config.Destinations[c]=Path.Combine(Root,c); } Engine.Save(); }
	/// <summary>
	/// The true argument opens the Engine in test mode; each call makes a new Engine on State, so
	/// callers dispose the old one first.
	/// </summary>
	public Engine Open(){ return new Engine(State,true); }
	/// <summary>
	/// Reads the live config, so it follows later SetDestination and layout changes.
	/// </summary>
	public string Folder(string category){ return Engine.Config.Destinations[category]; }
	public string Write(string name,string text){ var p=Path.Combine(Input,name); File.WriteAllText(p,text); return p; }
	/// <summary>Polls until the condition holds, failing after the limit.</summary>
	public static void WaitFor(Func<bool> condition,string what,int seconds=25){ var clock=Stopwatch.StartNew(); while(!condition()){ if(clock.Elapsed.TotalSeconds>seconds)throw new TimeoutException(what); Thread.Sleep(100); } }
	/// <summary>
	/// The Engine is disposed before the folder is deleted, and any deletion error is swallowed, so
	/// a file still in use can leave the root behind without failing the test.
	/// </summary>
	public void Dispose(){ Engine.Dispose(); try { Directory.Delete(Root,true); } catch {} }
}

public class EngineTests {
	[Fact]
	public void SortsNewFilesAndPauses(){
		using(var s=new Sandbox()){
			// Written before Start and expected to stay put at the end, so only files appearing
			// after Start are sorted.
			var before=s.Write("before.jpg","old");
			s.Engine.Start();
			s.Write("photo.jpg","photo bytes"); s.Write("report.pdf","report bytes");
			var photo=Path.Combine(s.Folder("الصور"),"photo.jpg"); var report=Path.Combine(s.Folder("الملفات"),"report.pdf");
			Sandbox.WaitFor(()=>File.Exists(photo)&&File.Exists(report),"new files sorted");
			Assert.Equal("photo bytes",File.ReadAllText(photo)); Assert.Equal("report bytes",File.ReadAllText(report));
			// A .crdownload file must be left alone; the fixed three-second sleep gives the engine
			// time to act before both files are checked as still present, and renaming it to .jpg
			// then gets it sorted.
			var partial=s.Write("incoming.crdownload","download");
			Thread.Sleep(3000);
			Assert.True(File.Exists(before)&&File.Exists(partial));
			File.Move(partial,Path.Combine(s.Input,"incoming.jpg"));
			Sandbox.WaitFor(()=>File.Exists(Path.Combine(s.Folder("الصور"),"incoming.jpg")),"renamed download sorted");
			// While disabled, a new file stays in input; re-enabling must pick it up without it
			// being written again.
			s.Engine.SetEnabled(false);
			var paused=s.Write("paused.jpg","paused");
			Thread.Sleep(3000);
			Assert.True(File.Exists(paused));
			s.Engine.SetEnabled(true);
			Sandbox.WaitFor(()=>!File.Exists(paused)&&File.Exists(Path.Combine(s.Folder("الصور"),"paused.jpg")),"resumed sorting");
		}
	}

	[Fact]
	public void ReviewMovesKeepsAndScans(){
		using(var s=new Sandbox()){
			s.Engine.Start();
			var zip=s.Write("unknown.zip","zip");
			// An extension with no category, here .zip, yields a "review" entry in Snapshot
			// instead of a move.
			Sandbox.WaitFor(()=>s.Engine.Snapshot().Any(e=>e.Source==zip&&e.Status=="review"),"review entry");
			var review=s.Engine.Snapshot().First(e=>e.Source==zip);
			var moved=s.Engine.Move(review.Source,"الملفات");
			// review is the object taken from Snapshot before Move, so this expects Move to update
			// that same entry to "resolved".
			Assert.Equal("resolved",review.Status); Assert.True(File.Exists(moved.Destination)&&!File.Exists(zip));
			var kept=s.Write("kept.zip","keep");
			Sandbox.WaitFor(()=>s.Engine.Snapshot().Any(e=>e.Source==kept&&e.Status=="review"),"second review entry");
			s.Engine.Dismiss(s.Engine.Snapshot().First(e=>e.Source==kept&&e.Status=="review"));
			// existing.pdf is written while no Engine runs; after reopening, ReviewExisting counts
			// exactly 1, so the dismissed kept.zip is not raised again and neither file moves.
			s.Engine.Dispose();
			s.Write("existing.pdf","existing");
			s.Engine=s.Open();
			Assert.Equal(1,s.Engine.ReviewExisting());
			Assert.True(File.Exists(kept)&&File.Exists(Path.Combine(s.Input,"existing.pdf")));
			Assert.Contains(s.Engine.Snapshot(),e=>e.Source.EndsWith("existing.pdf")&&e.Status=="review");
			// An .html file with a matching _files folder beside it is refused by Move.
			var page=s.Write("page.html","<html/>"); Directory.CreateDirectory(Path.Combine(s.Input,"page_files"));
			Assert.Throws<IOException>(()=>s.Engine.Move(page,"الملفات"));
		}
	}

	[Fact]
	public void UndoRestoresExactBytesOrRefuses(){
		using(var s=new Sandbox()){
			var file=s.Write("notes.txt","original bytes");
			var moved=s.Engine.Move(file,"الملفات");
			File.WriteAllText(moved.Destination,"edited");
			// Undo refuses while the destination's bytes differ from those moved, and again while
			// the original path is occupied; only with both cleared does it restore the file and
			// mark it "undone".
			Assert.Throws<IOException>(()=>s.Engine.Undo(moved));
			File.WriteAllText(moved.Destination,"original bytes");
			File.WriteAllText(file,"taken");
			Assert.Throws<IOException>(()=>s.Engine.Undo(moved));
			File.Delete(file);
			s.Engine.Undo(moved);
			Assert.Equal("original bytes",File.ReadAllText(file)); Assert.Equal("undone",moved.Status);
		}
	}

	[Fact]
	public void WatchedFoldersAndExclusions(){
		using(var s=new Sandbox()){
			var second=Path.Combine(s.Root,"second"); Directory.CreateDirectory(second);
			s.Engine.AddRoot(second); Assert.Contains(second,s.Engine.Config.Roots);
			s.Engine.RemoveRoot(second); Assert.DoesNotContain(second,s.Engine.Config.Roots);
			// A category destination and a missing folder are both refused as watched roots.
			Assert.Throws<IOException>(()=>s.Engine.AddRoot(s.Folder("الصور")));
			Assert.Throws<IOException>(()=>s.Engine.AddRoot(Path.Combine(s.Root,"missing")));
			// While input is excluded a manual Move from it throws; removing the exclusion lets
			// the same Move succeed.
			s.Engine.AddExclusion(s.Input);
			var excluded=s.Write("excluded.jpg","x");
			Assert.Throws<IOException>(()=>s.Engine.Move(excluded,"الصور"));
			s.Engine.RemoveExclusion(s.Input);
			s.Engine.Move(excluded,"الصور");
			Assert.False(File.Exists(excluded));
		}
	}

	[Fact]
	public void DestinationChangeRoutesNewFiles(){
		using(var s=new Sandbox()){
			var other=Path.Combine(s.Root,"pictures-2"); Directory.CreateDirectory(other);
			s.Engine.SetDestination("الصور",other);
			var moved=s.Engine.Move(s.Write("a.png","a"),"الصور");
			Assert.Equal(Path.Combine(other,"a.png"),moved.Destination);
			var nested=Path.Combine(s.Folder("الملفات"),"inside"); Directory.CreateDirectory(nested);
			Assert.Throws<IOException>(()=>s.Engine.SetDestination("الصور",nested));
		}
	}

	[Fact]
	public void CustomCategories(){
		using(var s=new Sandbox()){
			var folder=Path.Combine(s.Root,"screens"); Directory.CreateDirectory(folder);
			s.Engine.SaveCategory(null,"لقطات",folder,"*.PNG, .jpg، png");
			// Worked example: "*.PNG, .jpg، png" is split on both commas, lower-cased and given a
			// leading dot, and the repeated png is dropped, leaving .png then .jpg.
			Assert.Equal(new[]{".png",".jpg"},s.Engine.Config.CustomRules["لقطات"]);
			var shot=s.Write("shot.png","png");
			s.Engine.Process(new Candidate{Path=shot},true);
			Assert.True(File.Exists(Path.Combine(folder,"shot.png")));
			// Saving under a new name replaces the old key rather than adding a category.
			s.Engine.SaveCategory("لقطات","شاشات",folder,"gif");
			Assert.False(s.Engine.Config.CustomRules.ContainsKey("لقطات")); Assert.Equal(new[]{".gif"},s.Engine.Config.CustomRules["شاشات"]);
			var other=Path.Combine(s.Root,"other"); Directory.CreateDirectory(other);
			// Refused in turn: gif already held by شاشات, exe, a path-like extension, a built-in
			// category name, and the watched input folder as destination.
			Assert.Throws<IOException>(()=>s.Engine.SaveCategory(null,"أخرى",other,"gif"));
			Assert.Throws<IOException>(()=>s.Engine.SaveCategory(null,"أخرى",other,"exe"));
			Assert.Throws<IOException>(()=>s.Engine.SaveCategory(null,"أخرى",other,"../../txt"));
			Assert.Throws<IOException>(()=>s.Engine.SaveCategory(null,"الصور",other,"bmp"));
			Assert.Throws<IOException>(()=>s.Engine.SaveCategory(null,"أخرى",s.Input,"bmp"));
			// Removing the category drops its destination but leaves the sorted file in place.
			s.Engine.RemoveCategory("شاشات");
			Assert.False(s.Engine.Config.Destinations.ContainsKey("شاشات")); Assert.True(File.Exists(Path.Combine(folder,"shot.png")));
		}
	}

	[Fact]
	public void SettingsPersistAndTranslate(){
		using(var s=new Sandbox()){
			s.Engine.SetTheme(true); s.Engine.SetLanguage("en"); s.Engine.SetAnimationsDisabled(true);
			Assert.Throws<IOException>(()=>s.Engine.SetLanguage("fr"));
			// Reopening shows the theme, language and animation settings were saved to State.
			s.Engine.Dispose(); s.Engine=s.Open();
			Assert.True(s.Engine.Config.DarkMode&&s.Engine.Config.DisableAnimations); Assert.Equal("en",s.Engine.Config.Language);
			Assert.Equal("Save locations",Locale.Translate("أماكن الحفظ","en"));
			// A path containing a translatable phrase comes back unchanged.
			Assert.Equal(@"C:\Users\أماكن الحفظ",Locale.Translate(@"C:\Users\أماكن الحفظ","en"));
		}
	}
}
}
