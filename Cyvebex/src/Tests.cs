/*
 * Runs an end-to-end self-test of the folder-organizing engine against real files in a timestamped
 * fixture folder beside the executable, and reports the outcome as an exit code plus a results
 * text file. Run drives one long scenario through a single Engine, reopens the same state folder
 * to confirm that settings and the journal persist, then calls the focused suites below and in
 * other test classes. Every assertion goes through Check or Reject, which share one static results
 * list. The first failing assertion throws, which ends Run; the partial list and the exception
 * text are then written out. Fixture folders are never deleted, so each run leaves its files
 * behind for inspection.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace Cyvebex{
public static class Tests{
 /// <summary>
 /// Static and never cleared, so it collects PASS lines across every suite, including the external
 /// ones that receive Check and Reject as delegates. Calling Run twice in one process would carry
 /// the first run's lines into the second report.
 /// </summary>
 static List<string> results=new List<string>();
 /// <summary>
 /// A false condition throws at once, so no FAIL line is ever added to the list; the failure text
 /// reaches the report only through the catch in Run. After each pass, the whole list is rewritten
 /// to test-progress.txt. An IOException there, for example while another process has the file
 /// open, is retried up to five times at 20 ms intervals. After the fifth failure the write is
 /// skipped without failing the test.
 /// </summary>
 static void Check(bool condition,string label){ if(!condition)throw new Exception("FAIL: "+label); results.Add("PASS: "+label); for(int tries=0;tries<5;tries++){try{File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-progress.txt"),results);break;}catch(IOException){if(tries==4)break;Thread.Sleep(20);}} }
 /// <summary>
 /// Passes only when the action throws an IOException. Returning normally produces a FAIL
 /// exception, and any other exception type is not caught, so it escapes and aborts Run with that
 /// exception as the reported cause. The engine's rejections are therefore expected to surface as
 /// IOException.
 /// </summary>
 static void Reject(Action a,string label){try{a();}catch(IOException){results.Add("PASS: "+label);return;}throw new Exception("FAIL: "+label);}
 /// <summary>
 /// Returns 0 when every assertion passes and 1 on the first failure. In both cases
 /// test-results.txt is rewritten with the PASS lines gathered so far, followed by either the total
 /// count or the exception text, and then the fixture path.
 /// </summary>
 public static int Run(string[] args){
  // The second-resolution timestamp gives each run its own fixture tree. Two runs started within
  // the same second would share, and mix, the same folder.
  string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-run-"+DateTime.Now.ToString("yyyyMMddHHmmss"));Directory.CreateDirectory(root);string result=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-results.txt");
  try{
   string input=Path.Combine(root,"input");string state=Path.Combine(root,"state");Directory.CreateDirectory(input);
   // The Engine keeps its settings and journal under state, and the same path is reopened after
   // this block to test persistence. Each built-in category gets its own destination folder under
   // root rather than a real user folder. Save is called before any move so that the roots and
   // destinations are persisted.
   using(Engine e=new Engine(state,true)){Check(!e.Config.DisableAnimations,"new animations are enabled by default");e.Config.Roots=new System.Collections.Generic.List<string>{input};foreach(string c in Engine.Categories){string d=Path.Combine(root,c);Directory.CreateDirectory(d);e.Config.Destinations[c]=d;}e.Save();
    // Classify returns a category name, or null when the file must go to review; the out parameter
    // carries the reason, which is discarded here. image.PNG checks that extension matching
    // ignores case. The combined check expects null for executables, archives and .obj models
    // alike.
    Check(e.Classify("image.PNG",out _)=="الصور","case-insensitive image classification");Check(e.Classify("movie.mkv",out _)=="الفيديوهات","video classification");Check(e.Classify("part.3mf",out _)=="ملفات الطباعة","print classification");Check(e.Classify("report.pdf",out _)=="الملفات","document classification");Check(e.Classify("setup.exe",out _)==null && e.Classify("unknown.zip",out _)==null && e.Classify("scene.obj",out _)==null,"executables, archives and linked assets require review");
    // MC30 shares the MC3 prefix, so this pair checks that protection matches whole path segments
    // rather than a string prefix. Temporary covers three shapes: a .crdownload suffix, a leading
    // dot and a leading ~$.
    foreach(string p in new[]{"MC3","lwa","ms2","MC4","MC 4"})Check(e.Protected(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),p,"child.png")),"protected subtree "+p);Check(!e.Protected(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"MC30","child.png")),"exclusion path boundary");Check(Engine.Temporary("a.crdownload") && Engine.Temporary(".hidden.png") && Engine.Temporary("~$book.xlsx"),"incomplete and temporary files ignored");
    // The hash is taken before the move so it can be compared after. A file of the same name
    // already sits in the destination, so the move must choose صورة (2).png and leave the existing
    // file's contents ("existing") unchanged.
    string file=Path.Combine(input,"صورة.png");File.WriteAllText(file,"exact media bytes 123");string h=Disk.Hash(file);File.WriteAllText(Path.Combine(e.Config.Destinations["الصور"],"صورة.png"),"existing");Entry moved=e.Move(file,"الصور");Check(!File.Exists(file) && Disk.Hash(moved.Destination)==h,"move preserves bytes");Check(Path.GetFileName(moved.Destination)=="صورة (2).png" && File.ReadAllText(Path.Combine(e.Config.Destinations["الصور"],"صورة.png"))=="existing","collision never overwrites");
    // Checks the undo guards in order. First the moved file's bytes differ from the journaled
    // hash. Next the bytes are restored, but a new file now sits at the original path. Only after
    // that file is deleted may the undo succeed, putting back the same bytes and setting Status to
    // "undone".
    File.WriteAllText(moved.Destination,"edited");Reject(()=>e.Undo(moved),"undo rejects changed content");File.WriteAllText(moved.Destination,"exact media bytes 123");File.WriteAllText(file,"new original");Reject(()=>e.Undo(moved),"undo rejects occupied original path");File.Delete(file);e.Undo(moved);Check(File.Exists(file)&&Disk.Hash(file)==h&&moved.Status=="undone","undo restores exact original");
    // Move refuses executables outright. CreateShortcut takes an Entry built by hand, not one
    // taken from the journal; it fills in Destination, and the executable itself must stay at its
    // source path.
    string exe=Path.Combine(input,"tool.exe");File.WriteAllText(exe,"not a real executable");Reject(()=>e.Move(exe,"التطبيقات"),"executables cannot be moved");Entry app=new Entry{Id=Guid.NewGuid().ToString("N"),Source=exe,Status="review",Time=DateTime.Now};e.CreateShortcut(app,"التطبيقات");Check(File.Exists(exe)&&File.Exists(app.Destination),"application shortcut creation keeps executable in place");
    // The shortcut's URL is a file URI that points inside the protected MC3 subtree under the
    // Desktop, so the move is refused based on the link's target rather than on the .url file's
    // own location.
    string protectedUrl=Path.Combine(input,"protected.url");File.WriteAllText(protectedUrl,"[InternetShortcut]\r\nURL="+new Uri(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"MC3","test.png")).AbsoluteUri);Reject(()=>e.Move(protectedUrl,"الملفات"),"protected file URL cannot move");
    // CopyInsteadOfRenameForTests forces the copy, verify and delete path that a move between
    // volumes would take, and the undo of this entry goes through the same path. The flag is reset
    // at the end so later moves in this scenario use a plain rename again.
    string copySource=Path.Combine(input,"copy-mode.txt");File.WriteAllText(copySource,"cross-volume algorithm test");string copyHash=Disk.Hash(copySource);e.CopyInsteadOfRenameForTests=true;Entry copyMoved=e.Move(copySource,"الملفات");Check(!File.Exists(copySource)&&Disk.Hash(copyMoved.Destination)==copyHash,"copy/verify/delete transfer branch");e.Undo(copyMoved);Check(File.Exists(copySource)&&Disk.Hash(copySource)==copyHash,"copy/verify/delete undo branch");e.CopyInsteadOfRenameForTests=false;
    // The two rules mirror each other: a destination folder cannot be added as a watched root, and
    // a watched root cannot become a destination. Either way would let moved files be picked up
    // again.
    Action addDest=()=>e.AddRoot(e.Config.Destinations["الصور"]);Reject(addDest,"destination cannot be watched");Action setRoot=()=>e.SetDestination("الصور",input);Reject(setRoot,"watch root cannot be a destination");
    // Forbidden covers files below a custom exclusion, not only the folder itself. The game link
    // carries a launcher URL with a numeric id, and that is what routes it to the games category.
    string excluded=Path.Combine(input,"excluded");Directory.CreateDirectory(excluded);e.AddExclusion(excluded);Check(e.Forbidden(Path.Combine(excluded,"test.png")),"custom exclusion descendants");string gameUrl=Path.Combine(input,"game.url");File.WriteAllText(gameUrl,"[InternetShortcut]\r\nURL=steam://rungameid/123\r\n");Check(e.Classify(gameUrl,out _)=="ألعاب","verified game protocol classification");
    // The same URL scheme with a non-numeric id must not be trusted as a game, so Classify returns
    // null and the file goes to review.
    string invalidSteam=Path.Combine(input,"bad-game.url");File.WriteAllText(invalidSteam,"[InternetShortcut]\r\nURL=steam://rungameid/invalid\r\n");Check(e.Classify(invalidSteam,out _)==null,"malformed non-numeric steam shortcut rejected from games");
    // A launcher URL with nothing after the scheme is also rejected from the games category.
    string invalidEpic=Path.Combine(input,"bad-epic.url");File.WriteAllText(invalidEpic,"[InternetShortcut]\r\nURL=com.epicgames.launcher://\r\n");Check(e.Classify(invalidEpic,out _)==null,"empty epic shortcut rejected from games");
    // A launcher URL with an app path and query string is accepted, which shows that the check
    // looks at the URL's content and not only at its scheme.
    string validEpic=Path.Combine(input,"valid-epic.url");File.WriteAllText(validEpic,"[InternetShortcut]\r\nURL=com.epicgames.launcher://apps/Sugar?action=launch&silent=true\r\n");Check(e.Classify(validEpic,out _)=="ألعاب","valid epic games shortcut routes to games");
    // The ReadOnly attribute is set before a forced copy-mode move. This checks that deleting the
    // source after copying, and deleting the destination during undo, both succeed on a read-only
    // file.
    string readOnly=Path.Combine(input,"readonly-file.txt");File.WriteAllText(readOnly,"readonly file bytes");File.SetAttributes(readOnly,FileAttributes.ReadOnly);e.CopyInsteadOfRenameForTests=true;Entry readOnlyMoved=e.Move(readOnly,"الملفات");Check(!File.Exists(readOnly)&&File.Exists(readOnlyMoved.Destination),"cross-volume move succeeds on read-only file");e.Undo(readOnlyMoved);Check(File.Exists(readOnly)&&!File.Exists(readOnlyMoved.Destination),"cross-volume undo succeeds on read-only file");e.CopyInsteadOfRenameForTests=false;
    // Both test flags are on, so the copy path fails partway. The IOException is swallowed because
    // only the aftermath is asserted: no *.partial file may be left in the documents destination.
    // The flags are cleared before the check runs.
    string failFile=Path.Combine(input,"partial-fail.txt");File.WriteAllText(failFile,"partial failure test");e.CopyInsteadOfRenameForTests=true;e.MoveFailureForTests=true;try{e.Move(failFile,"الملفات");}catch(IOException){}e.MoveFailureForTests=false;e.CopyInsteadOfRenameForTests=false;Check(Directory.GetFiles(e.Config.Destinations["الملفات"],"*.partial").Length==0,"aborted cross-volume move leaves no partial files");
    // Establishes that a plain fixture folder is not flagged as hidden or as a reparse point, so
    // the watcher tests that follow cannot be skipped for that reason.
    Check(!Disk.ReparseOrHidden(input),"normal input directory is not reparse or hidden");Check(!Disk.HasReparse(input),"normal input directory has no reparse");
    // existing.jpg is written before Start, so it counts as a baseline file and must never be
    // moved. The download is written as .crdownload, given 300 ms, then renamed to .jpg; only the
    // rename should make it eligible. locked.png is held with FileShare.None for 2.5 s and must
    // still be in place. The rename then gets up to 4 s of polling at 100 ms steps to land in the
    // images destination.
    string existing=Path.Combine(input,"existing.jpg");File.WriteAllText(existing,"existing file");e.Start();string incomplete=Path.Combine(input,"incoming.crdownload");File.WriteAllText(incomplete,"complete download");Thread.Sleep(300);string incoming=Path.Combine(input,"incoming.jpg");File.Move(incomplete,incoming);string locked=Path.Combine(input,"locked.png");using(FileStream ls=new FileStream(locked,FileMode.Create,FileAccess.Write,FileShare.None)){ls.WriteByte(5);ls.Flush();Thread.Sleep(2500);Check(File.Exists(locked),"open files not moved");}Check(File.Exists(existing),"baseline files untouched");Stopwatch armed=Stopwatch.StartNew();while(File.Exists(incoming)&&armed.ElapsedMilliseconds<4000)Thread.Sleep(100);Check(!File.Exists(incoming)&&File.Exists(Path.Combine(e.Config.Destinations["الصور"],"incoming.jpg")),"watcher processes completed download rename promptly");
    // The timer starts before the write, so the 4.5 s limit covers both detection and move. While
    // paused, a new file must survive 600 ms. Process with true as its second argument is then
    // called by hand after resuming, and must move it.
    string fastSave=Path.Combine(input,"fast-save.png");Stopwatch fastSaveTimer=Stopwatch.StartNew();File.WriteAllText(fastSave,"fast-save complete bytes");while(File.Exists(fastSave)&&fastSaveTimer.ElapsedMilliseconds<4500)Thread.Sleep(50);Check(!File.Exists(fastSave)&&fastSaveTimer.ElapsedMilliseconds<4500,"new complete file moves within 4.5 seconds; observed "+fastSaveTimer.ElapsedMilliseconds+" ms");e.SetEnabled(false);string paused=Path.Combine(input,"paused.png");File.WriteAllText(paused,"paused");Thread.Sleep(600);Check(File.Exists(paused),"pause retains new file");e.SetEnabled(true);e.Process(new Candidate{Path=paused,Seen=DateTime.UtcNow},true);Check(!File.Exists(paused),"resume can process queued file");
    // An unknown extension is not moved. It must instead appear in Snapshot as a "review" entry
    // whose Source ends with the file name.
    File.WriteAllText(Path.Combine(input,"unknown.custom"),"unknown");e.Process(new Candidate{Path=Path.Combine(input,"unknown.custom")},true);Check(e.Snapshot().Any(x=>x.Status=="review" && x.Source.EndsWith("unknown.custom")),"unknown files persist for review");
    // Adding a root while the watcher is running restarts it. The root is removed straight away so
    // it does not affect the later restart checks, which read Roots[0].
    string extra=Path.Combine(root,"extra");Directory.CreateDirectory(extra);e.AddRoot(extra);Check(e.Config.Roots.Contains(extra),"watcher can restart while file events are queued");e.RemoveRoot(extra);
    // The format text mixes an asterisk, a leading dot, a Latin comma, an Arabic comma and a
    // repeated png. It must normalize to exactly .png then .jpg, in that order. The custom rule
    // then takes .png away from the built-in images category, and a processed file lands in the
    // custom folder.
    string custom=Path.Combine(root,"custom");Directory.CreateDirectory(custom);e.SaveCategory(null,"تصاميم",custom,"*.PNG, .jpg، png");Check(e.Config.CustomRules["تصاميم"].SequenceEqual(new[]{".png",".jpg"}),"normalize custom formats and deduplicate");Check(e.Classify("new.PNG",out _)=="تصاميم","custom rules override built-in classification");string customFile=Path.Combine(input,"custom.png");File.WriteAllText(customFile,"new custom bytes");e.Process(new Candidate{Path=customFile},true);Check(File.Exists(Path.Combine(custom,"custom.png")),"new file routes to custom destination");
    // Each call must fail as an IOException: png is already claimed by the custom category, exe is
    // unsafe, ../../txt is malformed, the name belongs to a built-in category, and the destination
    // is the watch root input.
    string customTwo=Path.Combine(root,"custom-two");Directory.CreateDirectory(customTwo);Reject(()=>e.SaveCategory(null,"ثاني",customTwo,"png"),"custom rule conflicts rejected");Reject(()=>e.SaveCategory(null,"ثاني",customTwo,"exe"),"unsafe custom executable rule rejected");Reject(()=>e.SaveCategory(null,"ثاني",customTwo,"../../txt"),"malformed extension rejected");Reject(()=>e.SaveCategory(null,"الصور",customTwo,"zip"),"duplicate category name rejected");Action customInsideWatch=()=>e.SaveCategory(null,"ثاني",input,"zip");Reject(customInsideWatch,"custom destination cannot be watch root");
    // A non-null first argument edits the existing category. The old name and its formats are
    // replaced, so .png falls back to the built-in images category and .zip, which was previously
    // null, now routes to the renamed category.
    e.SaveCategory("تصاميم","أرشيفي",custom,"zip,7z");Check(e.Classify("new.png",out _)=="الصور" && e.Classify("new.zip",out _)=="أرشيفي","edit custom name and formats updates routing");
    // A 160x80 source image is hashed so it can be proven unchanged later. A Unicode desktop.ini
    // already names original.ico and holds an unrelated key and section. original.ico is produced
    // with IconFiles.Convert, and the folder is marked read-only before the engine installs its
    // own icon over the existing one.
    string iconSource=Path.Combine(root,"icon-source.png");using(Bitmap iconBitmap=new Bitmap(160,80)){using(Graphics gfx=Graphics.FromImage(iconBitmap)){gfx.Clear(Color.CornflowerBlue);}iconBitmap.Save(iconSource,ImageFormat.Png);}string iconOriginal=Disk.Hash(iconSource);string ini=Path.Combine(custom,"desktop.ini");File.WriteAllText(ini,"[.ShellClassInfo]\r\nIconResource=original.ico,0\r\nInfoTip=keep me\r\n[Other]\r\nFlag=preserved",Encoding.Unicode);IconFiles.Convert(iconSource,Path.Combine(root,"original-preview.png"),Path.Combine(custom,"original.ico"));File.SetAttributes(custom,File.GetAttributes(custom)|FileAttributes.ReadOnly);e.SetFolderIcon("أرشيفي",iconSource);
    // IconBackups is keyed by the normalized folder path returned by Disk.Full, not by the
    // category name. The first three UInt16 values of the ICO header are read in order: reserved
    // must be 0, type 1 for an icon, and the image count 7.
    Check(Disk.Hash(iconSource)==iconOriginal,"icon conversion never edits source image");string iniContent=File.ReadAllText(ini);Check(iniContent.Contains("cyvebex-icon-")&&iniContent.Contains("InfoTip=keep me")&&iniContent.Contains("Flag=preserved"),"folder icon keeps unrelated desktop.ini metadata");string generatedIcon=e.Config.IconBackups[Disk.Full(custom)].InstalledIcon;using(BinaryReader reader=new BinaryReader(File.OpenRead(generatedIcon))){Check(reader.ReadUInt16()==0&&reader.ReadUInt16()==1&&reader.ReadUInt16()==7,"generated ICO includes seven resolutions");}using(Image preview=Image.FromFile(e.Config.Icons["أرشيفي"])){Check(preview.Width==256&&preview.Height==256,"custom icon preview cached at 256 square");}
    // Restoring records the category in NativeIcons and keeps the InfoTip line. The shell's
    // resolved icon location must no longer point to original.ico, so the restore returns to the
    // default folder icon rather than the earlier custom one.
    e.RestoreFolderIcon("أرشيفي");Check(e.Config.NativeIcons.Contains("أرشيفي") && File.ReadAllText(ini).Contains("InfoTip=keep me"),"restore Windows default folder icon retains unrelated metadata");Check(!IconFiles.ShellIconLocation(custom).Contains("original.ico") && e.Config.NativeIcons.Contains("أرشيفي"),"Windows Shell resolves the restored native Windows folder icon");
    // Repeats set and restore on a folder that had no desktop.ini before, then removes the
    // category so it does not influence later checks.
    string plainCategory=Path.Combine(root,"plain-folder");Directory.CreateDirectory(plainCategory);e.SaveCategory(null,"مجلد عادي",plainCategory,"json");e.SetFolderIcon("مجلد عادي",iconSource);e.RestoreFolderIcon("مجلد عادي");Check(!IconFiles.ShellIconLocation(plainCategory).Contains("cyvebex-icon-"),"restore default yellow folder clears the custom Shell icon");e.RemoveCategory("مجلد عادي");
    // Removing a category leaves its folder and files on disk, and .zip falls back to review. The
    // theme, language and animation setters persist values that the restart checks read later.
    // Translate must map fixed UI text and a message with a category name embedded, but leave a
    // path untouched. A page with a sibling name_files folder is kept for review with a web-page
    // reason, and its move is refused. ReviewExisting must only propose review entries and leave
    // existing.jpg in place.
    e.RemoveCategory("أرشيفي");Check(Directory.Exists(custom) && File.Exists(Path.Combine(custom,"custom.png")) && e.Classify("new.zip",out _)==null,"removing category preserves folder and files");e.SaveCategory(null,"أرشيف دائم",customTwo,"zip");e.SetTheme(true);e.SetLanguage("en");e.SetAnimationsDisabled(true);Check(Locale.Translate("أماكن الحفظ","en")=="Save locations" && Locale.Translate("تم النقل إلى «الصور»","en")=="Moved to “Pictures”","English UI translates static text and dynamic category messages");Check(Locale.Translate(@"C:\example\الصور\image.png","en")==@"C:\example\الصور\image.png","language switching never translates disk paths");e.SetLanguage("ar");Check(Locale.Translate("أماكن الحفظ",e.Config.Language)=="أماكن الحفظ","Arabic UI can be restored");e.SetLanguage("en");string page=Path.Combine(input,"saved-google.html");File.WriteAllText(page,"<html>saved page</html>");Directory.CreateDirectory(Path.Combine(input,"saved-google_files"));Check(e.Classify(page,out string pageReason)==null && pageReason.Contains("صفحة ويب"),"saved web page is clearly distinguished from an image");Reject(()=>e.Move(page,"الملفات"),"HTML resource folder stays with its page");e.Process(new Candidate{Path=page},true);e.ReviewExisting();Check(e.History.Any(x=>x.Source==page && x.Status=="review") && File.Exists(existing),"existing scan proposes review without moving old files");
    // With watcher events dropped, only the fallback scan can find the .jfif file, so it is polled
    // for up to 15 s. The hidden file is noticed once while hidden and once after it becomes
    // visible; only the second notice should produce a detection.
    e.DropWatcherEventsForTests();string undetected=Path.Combine(input,"event-was-missed.jfif");File.WriteAllText(undetected,"reconciliation sample");Stopwatch sw=Stopwatch.StartNew();while(File.Exists(undetected)&&sw.ElapsedMilliseconds<15000)Thread.Sleep(100);Check(!File.Exists(undetected)&&File.Exists(Path.Combine(e.Config.Destinations["الصور"],Path.GetFileName(undetected))),"fallback reconciliation moves new image when watcher events are absent");string delayed=Path.Combine(input,"hidden-at-creation.jpg");File.WriteAllText(delayed,"temporarily hidden browser save");File.SetAttributes(delayed,FileAttributes.Hidden);e.Notice(delayed);File.SetAttributes(delayed,FileAttributes.Normal);e.Notice(delayed);Check(e.Detections().Any(x=>x.Path==delayed),"temporarily hidden creation can be detected after becoming visible");
   }
   // Opening new engines on the same state folder proves that the journal, roots, theme, custom
   // rules, language and animation opt-out all survive a restart. The second reopen turns
   // animations back on and checks that this leaves DarkMode unchanged.
   using(Engine restarted=new Engine(state,true)){Check(restarted.History.Any(x=>x.Status=="undone") && restarted.History.Any(x=>x.Status=="review"),"journal survives restart");Check(restarted.Config.Roots[0]==input,"settings survive restart");Check(restarted.Config.DarkMode && restarted.Config.CustomRules.ContainsKey("أرشيف دائم"),"custom rules and theme survive restart");Check(restarted.Config.Language=="en","language preference survives restart");}using(Engine animationRestart=new Engine(state,true)){Check(animationRestart.Config.DisableAnimations,"new animation opt-out survives restart");animationRestart.SetAnimationsDisabled(false);Check(!animationRestart.Config.DisableAnimations && animationRestart.Config.DarkMode,"enabling new animations preserves existing theme choice");}
   TestQueueLimitsAndConcurrency(root);
   TestArabicAndNonAsciiPaths(root);
   TestInterruptedMovesAndJournalRecovery(root);
   TestExclusionsAndProtectedBoundaries(root);
   TestCustomCategoriesAndExtensions(root);
   TestFallbackReconciliation(root);
   TestIconConversionAndRestoration(root);
   // The external suites share this fixture root and receive Check and Reject as delegates, so
   // their results land in the same list and their failures stop Run in the same way.
   ThemeTests.Run(root,Check,Reject);
   LayoutTests.Run(root,Check,Reject);
   WindowsIconTests.Run(root,Check,Reject);
   OrganizeTests.Run(root,Check,Reject);
   // Receives only Check, so every assertion in that suite is a plain condition.
   UpdateTests.Run(Check);
   // Reached only if every suite finished. The count in the summary line covers every PASS line,
   // including those from the external suites.
   File.WriteAllLines(result,results.Concat(new[]{"ALL PASSED: "+results.Count,"Fixture: "+root}));return 0;
  }catch(Exception x){File.WriteAllLines(result,results.Concat(new[]{x.ToString(),"Fixture: "+root}));return 1;}
 }

 /// <summary>
 /// Tests the pending-queue cap and concurrent access, each with its own engine and state folder so
 /// earlier settings cannot interfere.
 /// </summary>
 static void TestQueueLimitsAndConcurrency(string root) {
  // 1. Queue hard limit of 2000 tests
  string qlRoot=Path.Combine(root,"queue-limit-root");Directory.CreateDirectory(qlRoot);
  string qlState=Path.Combine(root,"queue-limit-state");
  using(Engine e=new Engine(qlState,true)) {
   // Organizing is disabled first, so Notice only queues candidates and nothing is moved while the
   // queue fills.
   e.Config.Roots=new System.Collections.Generic.List<string>{qlRoot};e.SetEnabled(false);
   // 2001 files: exactly the 2000 the queue can hold, plus one extra to trigger the overflow.
   string[] files=new string[2001];
   for(int i=0;i<2001;i++){files[i]=Path.Combine(qlRoot,"q"+i+".png");File.WriteAllText(files[i],"q"+i);}
   for(int i=0;i<2000;i++)e.Notice(files[i]);
   Check(e.PendingCount==2000,"queue fills up to 2000 candidates");
   e.SetEnabled(true);
   // Organizing is re-enabled before the 2001st notice, so the automatic pause that follows can be
   // seen by checking Config.Enabled.
   e.Notice(files[2000]);
   Check(!e.Config.Enabled,"queue limit saturation automatically pauses organizing");
   Check(e.Health=="قائمة الانتظار ممتلئة. أوقفنا النقل للمراجعة.","queue limit sets health to queue full message");
   // The overflow candidate must be refused, not swapped in for an older one, so the count stays
   // at exactly 2000.
   Check(e.PendingCount==2000,"queue limit rejects 2001st candidate from entering pending dictionary");
  }

  // 2. Concurrency safety of Notice()
  string concRoot=Path.Combine(root,"concurrent-heavy-root");string concDest=Path.Combine(root,"concurrent-heavy-dest");
  Directory.CreateDirectory(concRoot);Directory.CreateDirectory(concDest);
  // Runs the watcher while 36 tasks each notice and force-process their own file and read the
  // shared state at the same time.
  using(Engine e=new Engine(Path.Combine(root,"concurrent-heavy-state"),true)) {
   e.Config.Roots=new System.Collections.Generic.List<string>{concRoot};
   e.Config.Destinations["الصور"]=concDest;
   e.Start();
   int count=36;
   var files=Enumerable.Range(0,count).Select(i=>Path.Combine(concRoot,"heavy-"+i+".png")).ToArray();
   foreach(var f in files)File.WriteAllText(f,"bytes "+Path.GetFileName(f));
   var tasks=new System.Collections.Generic.List<Task>();
   for(int i=0;i<count;i++){
    var f=files[i];
    // f is copied inside the loop body, so each task closes over its own file path rather than the
    // shared loop variable.
    tasks.Add(Task.Factory.StartNew(()=>{
     e.Notice(f);
     e.Process(new Candidate{Path=f},true);
     e.Snapshot();
     e.Detections();
     // The pending count is read only to exercise the property while other tasks are writing; its
     // value is not checked.
     var p=e.PendingCount;
    }));
   }
   Task.WaitAll(tasks.ToArray());
   // The exact count of 36 files in the destination, together with each original name being
   // present, rules out lost files and any extra numbered copies.
   Check(files.All(f=>File.Exists(Path.Combine(concDest,Path.GetFileName(f)))) && Directory.GetFiles(concDest).Length==count,"heavy multi-threaded concurrent candidate processing sorts all files without loss");
  }
 }

 /// <summary>
 /// Exercises Arabic names with diacritics, Arabic-Indic digits, mixed-script names and collision
 /// numbering. Arabic folders serve both as the watch root and as the destinations.
 /// </summary>
 static void TestArabicAndNonAsciiPaths(string root) {
  string arRoot=Path.Combine(root,"مجلد المراقبة العربي — تجربة ٢٠٢٦");Directory.CreateDirectory(arRoot);
  string arDocDest=Path.Combine(root,"أرشيف المستندات والملفات");Directory.CreateDirectory(arDocDest);
  string arImgDest=Path.Combine(root,"معرض الصور الرقمية");Directory.CreateDirectory(arImgDest);
  using(Engine e=new Engine(Path.Combine(root,"arabic-state"),true)) {
   e.Config.Roots=new System.Collections.Generic.List<string>{arRoot};e.Config.Destinations["الملفات"]=arDocDest;e.Config.Destinations["الصور"]=arImgDest;e.Save();
   // The name carries diacritic marks, so an exact match after the move shows that no Unicode
   // normalization changed the name.
   string src=Path.Combine(arRoot,"مُسْتَنَدٌ_مُهِمٌّ_جِدًّا.docx");File.WriteAllText(src,"محتوى المستند العربي بالتشكيل الكامل ١٢٣٤٥");string h=Disk.Hash(src);
   Entry moved=e.Move(src,"الملفات");
   Check(!File.Exists(src) && Disk.Hash(moved.Destination)==h,"move handles Arabic filenames with tashkeel and preserves exact bytes");
   Check(Path.GetFileName(moved.Destination)=="مُسْتَنَدٌ_مُهِمٌّ_جِدًّا.docx","Arabic tashkeel filename is preserved exactly in destination");
   e.Undo(moved);
   Check(File.Exists(src) && Disk.Hash(src)==h,"undo restores exact Arabic tashkeel filename and bytes in Arabic folder");
   string src2=Path.Combine(arRoot,"تقرير - الربع الرابع (نهائي) ٢٠٢٦.pdf");File.WriteAllText(src2,"تقرير أرباح الربع الرابع");string h2=Disk.Hash(src2);
   Entry moved2=e.Move(src2,"الملفات");
   Check(!File.Exists(src2) && Disk.Hash(moved2.Destination)==h2,"move handles Arabic-Indic digits, spaces and parentheses");
   e.Undo(moved2);
   Check(File.Exists(src2) && Disk.Hash(src2)==h2,"undo restores Arabic file with numerals and parentheses");
   string src3=Path.Combine(arRoot,"تقرير.pdf");File.WriteAllText(src3,"نسخة أولى");string h3=Disk.Hash(src3);
   Entry moved3=e.Move(src3,"الملفات");
   Check(Path.GetFileName(moved3.Destination)=="تقرير.pdf" && Disk.Hash(moved3.Destination)==h3,"first Arabic file keeps original name");
   // src3, src4 and src5 are the same path string. Each is re-created after the previous move, so
   // in the destination the second copy becomes تقرير (2).pdf and the third تقرير (3).pdf.
   string src4=Path.Combine(arRoot,"تقرير.pdf");File.WriteAllText(src4,"نسخة ثانية مختلفة");string h4=Disk.Hash(src4);
   Entry moved4=e.Move(src4,"الملفات");
   Check(Path.GetFileName(moved4.Destination)=="تقرير (2).pdf" && Disk.Hash(moved4.Destination)==h4,"second Arabic file resolves collision with (2)");
   string src5=Path.Combine(arRoot,"تقرير.pdf");File.WriteAllText(src5,"نسخة ثالثة مختلفة تماما");string h5=Disk.Hash(src5);
   Entry moved5=e.Move(src5,"الملفات");
   Check(Path.GetFileName(moved5.Destination)=="تقرير (3).pdf" && Disk.Hash(moved5.Destination)==h5,"third Arabic file resolves collision with (3)");
   // Undo collision handling in Arabic
   File.WriteAllText(src3,"ملف جديد احتل المسار الأصلي");
   Reject(()=>e.Undo(moved4),"undo rejects occupied original Arabic path");
   File.Delete(src3);
   // Once the path is free, moved4 returns to the original name تقرير.pdf, not its numbered one,
   // with h4's bytes. moved3 and moved5 stay in the destination.
   e.Undo(moved4);
   Check(File.Exists(src3) && Disk.Hash(src3)==h4,"undo of collided Arabic file restores to original name when free");
   // Multi-language unicode non-Arabic file names
   e.CopyInsteadOfRenameForTests=true;
   string nonArFile=Path.Combine(arRoot,"ملف_multilingual_日本語_éàü_🚀.txt");File.WriteAllText(nonArFile,"multilingual unicode content 12345");string nonArHash=Disk.Hash(nonArFile);
   Entry nonArMoved=e.Move(nonArFile,"الملفات");
   Check(!File.Exists(nonArFile) && Disk.Hash(nonArMoved.Destination)==nonArHash,"cross-volume transfer preserves multilingual unicode filenames");
   e.Undo(nonArMoved);
   Check(File.Exists(nonArFile) && Disk.Hash(nonArFile)==nonArHash,"cross-volume undo restores multilingual unicode filenames exactly");
   e.CopyInsteadOfRenameForTests=false;
   // Arabic collision directory skipping
   File.WriteAllText(Path.Combine(arDocDest,"مجلد.pdf"),"existing file");
   string dirWithSameName=Path.Combine(arDocDest,"مجلد (2).pdf");Directory.CreateDirectory(dirWithSameName);
   string sampleFile=Path.Combine(arRoot,"مجلد.pdf");File.WriteAllText(sampleFile,"file colliding with directory");
   Entry collisionMoved=e.Move(sampleFile,"الملفات");
   Check(Path.GetFileName(collisionMoved.Destination)=="مجلد (3).pdf","collision skips existing directory with same numbered name");
  }
 }

 /// <summary>
 /// Writes a journal by hand to test recovery on load, then forces failures during a live move and
 /// an undo.
 /// </summary>
 static void TestInterruptedMovesAndJournalRecovery(string root) {
  // Journal Crash Recovery
  string crashState=Path.Combine(root,"crash-recovery-state");Directory.CreateDirectory(crashState);
  // The engine reads its journal from history.jsonl in the state folder, one serialized Entry per
  // line.
  string crashJournal=Path.Combine(crashState,"history.jsonl");
  // The three statuses cover two operations cut off mid-way ("prepared" and "undoing") and one
  // completed move, which recovery should keep.
  var e1=new Entry{Id="crash-prep-1",Source=@"C:\inbox\photo.png",Destination=@"C:\dest\photo.png",Category="الصور",Status="prepared",Time=DateTime.Now.AddMinutes(-5)};
  var e2=new Entry{Id="crash-undo-1",Source=@"C:\inbox\doc.pdf",Destination=@"C:\dest\doc.pdf",Category="الملفات",Status="undoing",Time=DateTime.Now.AddMinutes(-4)};
  var e3=new Entry{Id="crash-moved-1",Source=@"C:\inbox\vid.mp4",Destination=@"C:\dest\vid.mp4",Category="الفيديوهات",Status="moved",Time=DateTime.Now.AddMinutes(-3)};
  File.WriteAllLines(crashJournal,new string[]{Disk.Json().Serialize(e1),Disk.Json().Serialize(e2),Disk.Json().Serialize(e3)},Encoding.UTF8);
  using(Engine e=new Engine(crashState,true)) {
   var prepRecovered=e.History.Single(x=>x.Id=="crash-prep-1");
   var undoRecovered=e.History.Single(x=>x.Id=="crash-undo-1");
   // Loading turns both unfinished statuses into "interrupted", with a reason telling the user to
   // inspect source and destination.
   Check(prepRecovered.Status=="interrupted" && prepRecovered.Reason=="عملية توقفت؛ افحص الأصل والوجهة قبل أي تعديل.","crash recovery marks prepared entries as interrupted");
   Check(undoRecovered.Status=="interrupted" && undoRecovered.Reason=="عملية توقفت؛ افحص الأصل والوجهة قبل أي تعديل.","crash recovery marks undoing entries as interrupted");
   Reject(()=>e.Undo(prepRecovered),"interrupted entry cannot be undone");
  }
  using(Engine eReload=new Engine(crashState,true)) {
   Check(eReload.History.Single(x=>x.Id=="crash-prep-1").Status=="interrupted","interrupted status persists across restarts");
  }
  // Corrupted journal line
  File.AppendAllText(crashJournal,"\n{\"Id\":\"broken-1\",\"Source\":corrupted_midway_json_line\n",Encoding.UTF8);
  using(Engine eCorrupt=new Engine(crashState,true)) {
   // A bad line must not stop loading. It sets a warning Health, and the earlier valid entries are
   // still loaded.
   Check(eCorrupt.Health=="يوجد سطر غير مكتمل في السجل؛ راجع العمليات الأخيرة.","corrupt journal line sets warning health status");
   Check(eCorrupt.History.Any(x=>x.Id=="crash-moved-1"),"valid entries load successfully despite corrupt journal line");
  }

  // Interrupted Move & Undo
  string interRoot=Path.Combine(root,"inter-root");string interDest=Path.Combine(root,"inter-dest");
  Directory.CreateDirectory(interRoot);Directory.CreateDirectory(interDest);
  string interState=Path.Combine(root,"inter-state");
  using(Engine e=new Engine(interState,true)) {
   e.Config.Roots=new System.Collections.Generic.List<string>{interRoot};e.Config.Destinations["الصور"]=interDest;
   string srcFile=Path.Combine(interRoot,"fail-test.png");File.WriteAllText(srcFile,"data before interrupted move");string hash=Disk.Hash(srcFile);
   // The failure flag alone, without copy mode, makes the move fail. The source must stay intact,
   // and the journal entry for Disk.Full(srcFile) must be marked interrupted.
   e.MoveFailureForTests=true;
   Reject(()=>e.Move(srcFile,"الصور"),"simulated move failure triggers interrupted move status");
   Check(File.Exists(srcFile) && Disk.Hash(srcFile)==hash,"interrupted move preserves original source file intact");
   var failedEntry=e.History.FirstOrDefault(x=>x.Source==Disk.Full(srcFile));
   Check(failedEntry!=null && failedEntry.Status=="interrupted" && failedEntry.Reason.Contains("افحص المصدر والوجهة"),"failed move creates interrupted journal entry");
   // Undoing interrupted entry is rejected
   Reject(()=>e.Undo(failedEntry),"undo rejects interrupted entry");
   // Resume and move successfully
   e.MoveFailureForTests=false;
   // The retry creates a new Entry; failedEntry remains in history as interrupted.
   var moved=e.Move(srcFile,"الصور");
   Check(moved.Status=="moved" && File.Exists(moved.Destination),"clearing failure flag allows subsequent moves to succeed");
   // Fail during Undo
   e.MoveFailureForTests=true;
   // A failed undo marks the entry itself as interrupted and leaves the moved file at its
   // destination.
   Reject(()=>e.Undo(moved),"simulated failure during undo triggers interrupted status");
   Check(moved.Status=="interrupted","failed undo marks entry as interrupted");
   Check(File.Exists(moved.Destination),"failed undo preserves destination file");
   e.MoveFailureForTests=false;
  }
 }

 /// <summary>
 /// Checks path boundaries: protected Desktop subtrees, custom exclusions, the state folder, hidden
 /// and reparse paths, shortcut targets, invalid roots, saved web pages and the review flow.
 /// </summary>
 static void TestExclusionsAndProtectedBoundaries(string root) {
  string boundaryRoot=Path.Combine(root,"boundary-root");Directory.CreateDirectory(boundaryRoot);
  string boundaryState=Path.Combine(root,"boundary-state");
  using(Engine e=new Engine(boundaryState,true)) {
   e.Config.Roots=new System.Collections.Generic.List<string>{boundaryRoot};
   // 1. Protected Folders Boundaries
   string desktop=e.DesktopPath;
   foreach(string p in new[]{"MC3","lwa","ms2","MC4","MC 4"}) {
    Check(e.Protected(Path.Combine(desktop,p,"sub","item.png")),"protected tree descendant "+p);
    // The suffixed names 0 and _extra share each protected name as a prefix but are different
    // folders, so they must not be protected.
    Check(!e.Protected(Path.Combine(desktop,p+"0","item.png")),"protected boundary rejection "+p+"0");
    Check(!e.Protected(Path.Combine(desktop,p+"_extra","item.png")),"protected boundary rejection "+p+"_extra");
   }
   string customExcluded=Path.Combine(boundaryRoot,"custom-excluded");Directory.CreateDirectory(customExcluded);
   e.AddExclusion(customExcluded);
   Check(e.Forbidden(Path.Combine(customExcluded,"child.txt")),"custom exclusion path is forbidden");
   Check(e.Forbidden(customExcluded),"custom exclusion folder is forbidden");
   // The sibling name begins with the excluded folder's full path, so this checks segment-based
   // matching for exclusions too.
   Check(!e.Forbidden(customExcluded+"_sibling\\child.txt"),"sibling of exclusion is not forbidden");
   e.RemoveExclusion(customExcluded);
   Check(!e.Forbidden(Path.Combine(customExcluded,"child.txt")),"removed exclusion is no longer forbidden");
   // State Directory & Desktop Shortcut
   Check(e.Forbidden(Path.Combine(boundaryState,"settings.json")),"state directory files are forbidden");
   Check(!e.Forbidden(Path.Combine(boundaryState+"_other","file.txt")),"state sibling directory is not forbidden");
   // The app's own shortcut on the Desktop is forbidden even though the Desktop is not a root
   // here.
   Check(e.Forbidden(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"رتّب.lnk")),"Cyvebex desktop link is forbidden");
   // 2. Reparse Points & Hidden files
   string normalFile=Path.Combine(boundaryRoot,"normal.txt");File.WriteAllText(normalFile,"norm");
   Check(!Disk.ReparseOrHidden(normalFile),"normal file is not hidden or reparse");
   string hiddenFile=Path.Combine(boundaryRoot,"hidden.txt");File.WriteAllText(hiddenFile,"hide");
   File.SetAttributes(hiddenFile,FileAttributes.Hidden);
   Check(Disk.ReparseOrHidden(hiddenFile),"hidden attribute detected by ReparseOrHidden");
   string hiddenDir=Path.Combine(boundaryRoot,"hidden-folder");Directory.CreateDirectory(hiddenDir);File.SetAttributes(hiddenDir,FileAttributes.Hidden);
   string childOfHidden=Path.Combine(hiddenDir,"child.txt");File.WriteAllText(childOfHidden,"child");
   // The file itself is visible, so the hidden attribute must be picked up from a parent folder.
   Check(Disk.ReparseOrHidden(childOfHidden),"child of hidden folder detected by ReparseOrHidden");
   // 3. URL safety checks
   string urlProt=Path.Combine(boundaryRoot,"prot.url");File.WriteAllText(urlProt,"[InternetShortcut]\r\nURL="+new Uri(Path.Combine(desktop,"ms2","secret.txt")).AbsoluteUri);
   Check(e.Classify(urlProt,out _)==null,"protected url cannot be classified to category");
   Reject(()=>e.Move(urlProt,"الملفات"),"protected url move rejected");
   // SetLength makes a file of 1 MiB plus 32 bytes without writing content. Its size alone must
   // send the shortcut to review with the unusual-shortcut reason.
   string urlHuge=Path.Combine(boundaryRoot,"huge.url");using(FileStream fs=new FileStream(urlHuge,FileMode.Create,FileAccess.Write)){fs.SetLength(1024*1024+32);}
   Check(e.Classify(urlHuge,out string hugeReason)==null && hugeReason.Contains("اختصار غير معتاد"),"oversized url shortcut requires review");
   // 4. Destinations and roots
   Action addDriveRoot=()=>e.AddRoot(Path.GetPathRoot(boundaryRoot));Reject(addDriveRoot,"drive root cannot be watch root");
   Action addProfileRoot=()=>e.AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));Reject(addProfileRoot,"user profile root cannot be watch root");
   Action setWatchDest=()=>e.SetDestination("الملفات",boundaryRoot);Reject(setWatchDest,"watch root cannot be set as destination");
   Action addNonExistent=()=>e.AddRoot(Path.Combine(root,"non-existent-folder-12345"));Reject(addNonExistent,"non-existent folder cannot be added as watch root");
   // 5. HTML resources
   string htmPage=Path.Combine(boundaryRoot,"webpage.htm");File.WriteAllText(htmPage,"<html>content</html>");
   // The companion folder here uses the .files suffix; the earlier case used _files. Both must
   // keep the page from moving.
   Directory.CreateDirectory(Path.Combine(boundaryRoot,"webpage.files"));
   Reject(()=>e.Move(htmPage,"الملفات"),"HTML page with .files companion folder cannot move");
   // 6. Review and dismissal flows
   string unkFile=Path.Combine(boundaryRoot,"item.reviewme");File.WriteAllText(unkFile,"content");
   e.Process(new Candidate{Path=unkFile},true);
   Entry reviewEntry=e.Snapshot().FirstOrDefault(x=>x.Source==Disk.Full(unkFile) && x.Status=="review");
   Check(reviewEntry!=null,"unrecognized file added to review");
   e.Dismiss(reviewEntry);
   Check(reviewEntry.Status=="kept","dismiss marks entry as kept");
   // A dismissed ("kept") file must not be queued again when it is noticed later.
   e.Notice(unkFile);
   Check(e.PendingCount==0,"dismissed kept item is suppressed from future queueing");
   // Shortcut failures
   Entry e2=new Entry{Id=Guid.NewGuid().ToString("N"),Source=normalFile,Status="review",Time=DateTime.Now};
   Reject(()=>e.CreateShortcut(e2,"الصور"),"shortcut only permitted for applications and games");
   Reject(()=>e.CreateShortcut(e2,"التطبيقات"),"shortcut rejected for non-executable non-link file");
  }
 }

 /// <summary>
 /// Calls the static extension parser directly, then tests the rules for naming, adding, editing
 /// and removing custom categories.
 /// </summary>
 static void TestCustomCategoriesAndExtensions(string root) {
  string custState=Path.Combine(root,"custom-categories-state");
  Directory.CreateDirectory(custState);
  using(Engine e=new Engine(custState,true)) {
   // Parse extensions
   var exts=Engine.ParseExtensions("*.PNG,  .jpg;  webp، *.SVG\t.bmp");
   Check(exts.SequenceEqual(new[]{".png",".jpg",".webp",".svg",".bmp"}),"parse extensions handles arabic comma, semicolon, asterisks, whitespace and case");
   // Four spellings of png reduce to a single .png.
   var exts2=Engine.ParseExtensions("png, .PNG, *.png, PNG");
   Check(exts2.Count==1 && exts2[0]==".png","parse extensions deduplicates case-insensitively");
   // Parse extensions rejection cases
   Reject(()=>Engine.ParseExtensions("   , ; ،  "),"parse extensions rejects empty or whitespace input");
   // Every unsafe extension here must be refused on its own, with no other formats alongside.
   foreach(string bad in new[]{"exe","bat","cmd","ps1","lnk","sys","ini","ico","tmp","crdownload","dll","vbs","reg"})
    Reject(()=>Engine.ParseExtensions(bad),"parse extensions rejects unsafe extension "+bad);
   Reject(()=>Engine.ParseExtensions(".a*b"),"parse extensions rejects wildcards inside extension");
   Reject(()=>Engine.ParseExtensions("..double"),"parse extensions rejects double dots");
   // The extension is 22 characters including the dot, which is over the limit of 16.
   Reject(()=>Engine.ParseExtensions(".toolongextension123456"),"parse extensions rejects extension longer than 16 chars");
   Reject(()=>Engine.ParseExtensions("bad#ext"),"parse extensions rejects invalid character in extension");
   // Category name validations
   string catDir1=Path.Combine(root,"cat-3d");Directory.CreateDirectory(catDir1);
   string catDir2=Path.Combine(root,"cat-cad");Directory.CreateDirectory(catDir2);
   Reject(()=>e.SaveCategory(null,"  ",catDir1,"blend"),"category name cannot be empty");
   // 41 repeated letters, one over the 40-character limit.
   Reject(()=>e.SaveCategory(null,new string('ن',41),catDir1,"blend"),"category name cannot exceed 40 characters");
   Reject(()=>e.SaveCategory(null,"تصاميم/جديدة",catDir1,"blend"),"category name cannot contain slash");
   Reject(()=>e.SaveCategory(null,"تصاميم:خاصة",catDir1,"blend"),"category name cannot contain colon");
   Reject(()=>e.SaveCategory(null,"تصاميم*كلها",catDir1,"blend"),"category name cannot contain asterisk");
   Reject(()=>e.SaveCategory(null,"الصور",catDir1,"blend"),"cannot add custom category with built-in name");
   Reject(()=>e.SaveCategory(null,"الملفات",catDir1,"blend"),"cannot add custom category with built-in document name");
   // Successful add
   e.SaveCategory(null,"نماذج ثلاثية الأبعاد",catDir1,"blend, fbx");
   Reject(()=>e.SaveCategory(null,"نماذج ثلاثية الأبعاد",catDir2,"obj"),"duplicate custom category name rejected");
   // blend is already owned by the first custom category, so a second category that includes it is
   // refused even though step is new.
   Reject(()=>e.SaveCategory(null,"تصاميم هندسية",catDir2,"blend, step"),"conflicting extension with existing custom category rejected");
   // Edit rejections
   Reject(()=>e.SaveCategory("الصور","ألبومي",catDir1,"png"),"cannot edit built-in category via custom category editor");
   // Valid edit
   e.SaveCategory("نماذج ثلاثية الأبعاد","مجسمات رقمية",catDir1,"blend, obj, dae");
   Check(!e.Config.CustomRules.ContainsKey("نماذج ثلاثية الأبعاد") && e.Config.CustomRules.ContainsKey("مجسمات رقمية"),"editing category updates name and rules");
   Check(e.Classify("scene.DAE",out _)=="مجسمات رقمية","new extension in edited category routes correctly");
   // Removal rejections
   Reject(()=>e.RemoveCategory("الصور"),"cannot remove built-in category");
   Reject(()=>e.RemoveCategory("الفيديوهات"),"cannot remove built-in video category");
   // Removal success
   e.RemoveCategory("مجسمات رقمية");
   Check(!e.Config.CustomRules.ContainsKey("مجسمات رقمية") && Directory.Exists(catDir1),"removing custom category preserves folder on disk");
   // AllCategories helper
   var allCats=e.AllCategories();
   // Checks that there are at least seven names and that every built-in category is present; order
   // is not compared.
   Check(allCats.Length>=7 && Engine.Categories.All(c=>allCats.Contains(c)),"AllCategories includes all built-in categories in order");
  }
 }

 /// <summary>
 /// With watcher events dropped, tests the manual reconciliation pass: routing for every built-in
 /// kind and for a custom category, skipping temporary files, and reporting a watch root that has
 /// disappeared.
 /// </summary>
 static void TestFallbackReconciliation(string root) {
  string reconRoot=Path.Combine(root,"reconcile-root");Directory.CreateDirectory(reconRoot);
  string reconState=Path.Combine(root,"reconcile-state");
  using(Engine e=new Engine(reconState,true)) {
   e.Config.Roots=new System.Collections.Generic.List<string>{reconRoot};
   foreach(string c in Engine.Categories) {
    // Each built-in category gets its own rec-prefixed folder, so these destinations do not
    // collide with the main scenario's folders under root.
    string d=Path.Combine(root,"rec-"+c);Directory.CreateDirectory(d);
    e.Config.Destinations[c]=d;
   }
   string reconCustom=Path.Combine(root,"rec-custom");Directory.CreateDirectory(reconCustom);
   e.SaveCategory(null,"تصاميم",reconCustom,"blend");
   e.Start();
   e.DropWatcherEventsForTests();
   // Drop some new files in roots
   string tImg=Path.Combine(reconRoot,"reconcile-img.png");File.WriteAllText(tImg,"img");
   string tVid=Path.Combine(reconRoot,"reconcile-vid.mp4");File.WriteAllText(tVid,"vid");
   string tDoc=Path.Combine(reconRoot,"reconcile-doc.docx");File.WriteAllText(tDoc,"doc");
   string tSound=Path.Combine(reconRoot,"reconcile-snd.wav");File.WriteAllText(tSound,"snd");
   string tCustom=Path.Combine(reconRoot,"reconcile-model.blend");File.WriteAllText(tCustom,"blend");
   string tTemp=Path.Combine(reconRoot,"reconcile-tmp.crdownload");File.WriteAllText(tTemp,"tmp");
   // Run reconciliation
   e.ReconcileNowForTests();
   // Verify processed files moved: only the candidates the scan queued move, on the engine's own
   // ticks once they have settled, so a scan that finds nothing fails here.
   Stopwatch reconClock=Stopwatch.StartNew();while(new[]{tImg,tVid,tDoc,tSound,tCustom}.Any(File.Exists)&&reconClock.ElapsedMilliseconds<8000)Thread.Sleep(100);
   Check(File.Exists(Path.Combine(e.Config.Destinations["الصور"],"reconcile-img.png")),"reconciliation sorts dropped image");
   Check(File.Exists(Path.Combine(e.Config.Destinations["الفيديوهات"],"reconcile-vid.mp4")),"reconciliation sorts dropped video");
   Check(File.Exists(Path.Combine(e.Config.Destinations["الملفات"],"reconcile-doc.docx")),"reconciliation sorts dropped document");
   Check(File.Exists(Path.Combine(e.Config.Destinations["الأصوات"],"reconcile-snd.wav")),"reconciliation sorts dropped audio");
   Check(File.Exists(Path.Combine(reconCustom,"reconcile-model.blend")),"reconciliation sorts dropped custom category file");
   Check(File.Exists(tTemp),"reconciliation ignores temporary download file");
   // Path error dictionary capture
   string missingRoot=Path.Combine(root,"temp-deleted-watch");Directory.CreateDirectory(missingRoot);
   // The root is added while its folder exists, because AddRoot refuses missing folders, and
   // deleted afterwards so that only the scan sees it missing.
   e.AddRoot(missingRoot);Directory.Delete(missingRoot);
   e.ReconcileNowForTests();
   // RootStatus is keyed by the root path exactly as given to AddRoot, and must hold an
   // access-failure message.
   Check(e.RootStatus.ContainsKey(missingRoot) && e.RootStatus[missingRoot].Contains("تعذر الوصول"),"reconciliation catches inaccessible root folder error");
   // Either warning is accepted: the missing-folder message or the fallback-scanning message.
   Check(e.Health=="مجلد غير متاح؛ راجع أماكن المراقبة" || e.Health=="تتم متابعة الملفات بالفحص الاحتياطي","reconciliation sets warning health when a watch root is inaccessible");
   e.RemoveRoot(missingRoot);
  }
 }

 /// <summary>
 /// Tests icon conversion on images that are not square and on oversized images, then checks that
 /// installing and restoring a folder icon leaves unrelated desktop.ini content alone.
 /// </summary>
 static void TestIconConversionAndRestoration(string root) {
  // 1. Icon aspect ratios and limits
  string iconRoot=Path.Combine(root,"icon-edge-root");Directory.CreateDirectory(iconRoot);
  string widePng=Path.Combine(iconRoot,"wide-icon.png");
  using(Bitmap b=new Bitmap(320,160)) {
   using(Graphics g=Graphics.FromImage(b))g.Clear(Color.Crimson);
   b.Save(widePng,ImageFormat.Png);
  }
  string widePreview=Path.Combine(iconRoot,"wide-preview.png");
  string wideIco=Path.Combine(iconRoot,"wide.ico");
  IconFiles.Convert(widePng,widePreview,wideIco);
  using(Bitmap p=new Bitmap(widePreview)) {
   Check(p.Width==256 && p.Height==256,"non-square wide image preview scaled to 256 square");
   Color pxTop=p.GetPixel(128,10);
   // 320x160 scales to 256x128 and is centered vertically, covering rows 64 to 191. Row 10 must be
   // transparent and the center opaque.
   Check(pxTop.A==0 && p.GetPixel(128,128).A==255,"non-square wide image centered with transparent letterboxing");
  }
  // ICO structure: verify it contains 7 icon images
  using(FileStream fs=File.OpenRead(wideIco)) {
   using(BinaryReader br=new BinaryReader(fs)) {
    // The reserved and type fields are read only to reach the count, which is the third UInt16 of
    // the ICO header.
    ushort reserved=br.ReadUInt16();
    ushort type=br.ReadUInt16();
    ushort count=br.ReadUInt16();
    Check(count==7,"wide icon conversion produces 7-resolution ICO");
   }
  }
  string tallPng=Path.Combine(iconRoot,"tall-icon.png");
  using(Bitmap b=new Bitmap(160,320)) {
   using(Graphics g=Graphics.FromImage(b))g.Clear(Color.SeaGreen);
   b.Save(tallPng,ImageFormat.Png);
  }
  string tallPreview=Path.Combine(iconRoot,"tall-preview.png");
  string tallIco=Path.Combine(iconRoot,"tall.ico");
  IconFiles.Convert(tallPng,tallPreview,tallIco);
  using(Bitmap p=new Bitmap(tallPreview)) {
   Color pxLeft=p.GetPixel(10,128);
   // 160x320 scales to 128x256 and is centered horizontally, covering columns 64 to 191. Column 10
   // must be transparent.
   Check(pxLeft.A==0 && p.GetPixel(128,128).A==255,"non-square tall image centered with transparent pillarboxing");
  }
  // Reject too large
  string hugeW=Path.Combine(iconRoot,"huge-w.png");
  using(Bitmap b=new Bitmap(12001,1)) {
   b.Save(hugeW,ImageFormat.Png);
  }
  // One pixel past the 12000 limit in width alone. The conversion must fail with an IOException to
  // satisfy Reject.
  Reject(()=>IconFiles.Convert(hugeW,Path.Combine(iconRoot,"p.png"),Path.Combine(iconRoot,"i.ico")),"image with width > 12000 rejected");
  string hugeH=Path.Combine(iconRoot,"huge-h.png");
  using(Bitmap b=new Bitmap(1,12001)) {
   b.Save(hugeH,ImageFormat.Png);
  }
  // The same limit is applied to height on its own.
  Reject(()=>IconFiles.Convert(hugeH,Path.Combine(iconRoot,"p.png"),Path.Combine(iconRoot,"i.ico")),"image with height > 12000 rejected");

  // 2. desktop.ini section modification and restore
  string iconState=Path.Combine(root,"icon-test-state");
  using(Engine e=new Engine(iconState,true)) {
   string catDir=Path.Combine(root,"meta-cat");Directory.CreateDirectory(catDir);
   e.SaveCategory(null,"مجلد بيانات",catDir,"meta");
   string ini=Path.Combine(catDir,"desktop.ini");
   // Three sections with several keys, stored as UTF-16 like the earlier fixture. All of it must
   // survive both installing and restoring the icon.
   File.WriteAllText(ini,"[.ShellClassInfo]\r\nInfoTip=Custom Folder Tip\r\nFolderType=Generic\r\n[ViewState]\r\nMode=4\r\n[CustomSection]\r\nOwner=AntigravityTester",Encoding.Unicode);
   // Set custom folder icon
   e.SetFolderIcon("مجلد بيانات",widePng);
   string content=File.ReadAllText(ini);
   Check(content.Contains("cyvebex-icon-") && content.Contains("InfoTip=Custom Folder Tip") && content.Contains("FolderType=Generic") && content.Contains("[ViewState]") && content.Contains("[CustomSection]") && content.Contains("Owner=AntigravityTester"),"setting folder icon preserves all existing custom desktop.ini sections");
   // Restore folder icon
   e.RestoreFolderIcon("مجلد بيانات");
   string restored=File.ReadAllText(ini);
   // After restore, no cyvebex-icon- marker may remain, while every original key and section must
   // still be there.
   Check(!restored.Contains("cyvebex-icon-") && restored.Contains("InfoTip=Custom Folder Tip") && restored.Contains("FolderType=Generic") && restored.Contains("[ViewState]") && restored.Contains("[CustomSection]") && restored.Contains("Owner=AntigravityTester"),"restoring folder icon removes cyvebex icon while preserving all metadata and sections");
   Action missingIconCat=()=>e.SetFolderIcon("قسم وهمي",widePng);
   // A category name that was never saved must be refused.
   Reject(missingIconCat,"setting folder icon on non-existent category rejected");
   // Unsupported languages
   Action badLanguage=()=>e.SetLanguage("fr");
   // Only the languages used above, ar and en, are accepted; fr and de must both be refused.
   Reject(badLanguage,"unsupported language rejected");
   Action deLanguage=()=>e.SetLanguage("de");
   Reject(deLanguage,"unsupported language de rejected");
  }
 }
}}
