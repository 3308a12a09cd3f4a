/*
 * Installs, updates and self-tests a per-user copy of the app, and also shows the setup window.
 * Every path goes through InstallFiles. It extracts the package into a unique temp folder, then
 * copies and hash-checks each file into the target, backing up what it overwrites so any failure
 * can be undone in reverse. Only after all files succeed does it add the shortcuts and the startup
 * Run value, each wrapped so that a failure becomes a warning rather than an error. The UI, the
 * update mode and SelfTest all share the instance paths set in the constructor, plus the
 * installationWarnings list that each InstallFiles call refills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Cyvebex;
namespace CyvebexSetup {
 public class Setup {
  /// <summary>
  /// busy is true while a background install runs and blocks both closing and a second start;
  /// completed turns the install button into a close button.
  /// </summary>
  Window window; TextBlock title,description,status; CheckBox startup,desktop,launch; Button install,language,openInstalled; bool english,busy,completed;
  readonly List<string> installationWarnings = new List<string>();
  /// <summary>
  /// When testRoot is non-null, every path points under that root, and the two test hooks can
  /// inject failures; with a null root the hooks are never consulted.
  /// </summary>
  readonly string target,desktopLink,menuLink,runKey,testRoot; int failureAfterFileForTests; bool failStartupForTests;
  public Setup(string root = null){
   testRoot=root;
   target = root==null
    ?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Cyvebex")
    :Path.Combine(root,"LocalAppData","Programs","Cyvebex");
   desktopLink=LinkPath(root==null?Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory):Path.Combine(root,"Desktop"));
   menuLink=LinkPath(root==null?Environment.GetFolderPath(Environment.SpecialFolder.Programs):Path.Combine(root,"StartMenu"));
   // Test runs get a fresh GUID-named subkey instead of the real Run key, so startup checks never
   // touch the account's sign-in entries; SelfTest deletes these keys in its finally block.
   runKey=root==null?"Software\\Microsoft\\Windows\\CurrentVersion\\Run":"Software\\CyvebexSetupTests\\"+Guid.NewGuid().ToString("N");
  }
  /// <summary>
  /// A blank shell folder yields null, and Shortcut then turns that into an IOException, which
  /// becomes a warning rather than a failed install.
  /// </summary>
  static string LinkPath(string folder) { return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder,"رتّب.lnk"); }
  /// <summary>
  /// WPF needs an STA thread; the command-line modes return an exit code without ever building the
  /// window.
  /// </summary>
  [STAThread] public static int Main(string[] args){
   if(args.Length==2 && args[0]=="--update") return ApplyUpdate(args[1]);
   if(args.Length==2 && args[0]=="--verify-payload"){
    try{var files=Package.Extract(args[1]);
     // The report is written into the extraction folder itself, next to the verified files.
     File.WriteAllText(Path.Combine(args[1],"verification.txt"),"All "+files.Count+" payload files extracted and SHA-256 verified. No settings, history or user files included.");
     return 0;
    }catch(Exception x){ File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"setup-verification-error.txt"),x.ToString()); return 1; }
   }
   if(args.Length==2 && args[0]=="--test-install") return SelfTest(args[1]);
   var app=new Application();
   new Setup().Build();
   return app.Run();
  }
  /// <summary>
  /// Runs when the installed app asks to be replaced, passing its own process id so setup can wait
  /// until the old executable is no longer locked.
  /// </summary>
  static int ApplyUpdate(string parent){
   var setup=new Setup();
   // initiallyOwned plus the owner flag means a second concurrent updater exits with 1 at once;
   // ReleaseMutex in finally is reached only by the owning instance.
   bool owner; using(var mutex=new Mutex(true,@"Local\Cyvebex.Update",out owner)){ if(!owner) return 1; try{
    int parentId;
    // Rejects non-numeric, zero, negative or self ids; for example "0" or this process's own id
    // throws before anything is installed.
    if(!int.TryParse(parent,out parentId) || parentId<=0 || parentId==Process.GetCurrentProcess().Id) throw new IOException("Invalid update request");
    // A parent that has already exited throws ArgumentException, which is treated as nothing to
    // wait for.
    Process waitingParent = null; try{ waitingParent = Process.GetProcessById(parentId); }catch(ArgumentException){}
    if(waitingParent!=null) using(waitingParent){
     // Only a parent running the installed Cyvebex.exe is waited on; any other process with that id
     // aborts the update.
     if(!string.Equals(waitingParent.MainModule.FileName,Path.Combine(setup.target,"Cyvebex.exe"),StringComparison.OrdinalIgnoreCase))
      throw new IOException("Unexpected update parent");
     if(!waitingParent.WaitForExit(30000)) throw new IOException("انتظر انتهاء عملية رتّب ثم أعد محاولة التحديث.");
    }
    // Passes the current startup and desktop-shortcut state so the update keeps the user's earlier
    // choices; a missing desktop link means none is created.
    setup.InstallFiles(setup.StartupEnabled(),File.Exists(setup.desktopLink));
    Process.Start(new ProcessStartInfo(Path.Combine(setup.target,"Cyvebex.exe")){UseShellExecute=true});
    return 0;
   }catch(Exception x){
    MessageBox.Show("تعذر إكمال التحديث. احتفظنا بالإعدادات والنسخة السابقة.\n"+x.Message,"رتّب — تحديث");
    // The app is restarted even after a failed update, because rollback left the previous version
    // in place.
    try{Process.Start(new ProcessStartInfo(Path.Combine(setup.target,"Cyvebex.exe")){UseShellExecute=true});}catch{}
    return 1;
   }finally{ mutex.ReleaseMutex(); } }
  }
  /// <summary>
  /// Each check builds on the state left by the one before, so their order matters; the first
  /// failed check throws and its label goes into the results file.
  /// </summary>
  static int SelfTest(string root){
   var setup=new Setup(Path.GetFullPath(root)); Directory.CreateDirectory(root);
   var results=new List<string>(); var setups=new List<Setup>{setup}; Action<bool,string> ok=(okay,label)=>{if(!okay)throw new Exception(label); results.Add("PASS: "+label);};
   try{
    setup.InstallFiles(true,true);
    // Counts every .ico under themes, at any depth, and requires exactly 35.
    ok(File.Exists(Path.Combine(setup.target,"Cyvebex.exe")) && Directory.GetFiles(Path.Combine(setup.target,"themes"),"*.ico",SearchOption.AllDirectories).Length==35,"clean-account install includes application and all 35 theme icons");
    ok(File.Exists(setup.desktopLink)&&File.Exists(setup.menuLink)&&setup.StartupEnabled(),"installer creates both shortcuts and enables startup in isolated test locations");
    setup.CheckShortcut(setup.desktopLink); setup.CheckShortcut(setup.menuLink);
    var settings=Path.Combine(root,"user-settings.json"); File.WriteAllText(settings,"user data must remain unchanged");
    // Writes a settings file under the test root and then reinstalls with both options off, to
    // show that an update leaves data outside the target alone.
    setup.InstallFiles(false,false);
    ok(!setup.StartupEnabled()&&File.Exists(setup.desktopLink)&&File.ReadAllText(settings)=="user data must remain unchanged","update can disable startup while preserving existing shortcut and user data");
    var appBefore=Directory.GetFiles(setup.target,"*",SearchOption.AllDirectories).ToDictionary(p=>p,p=>Package.Hash(p));
    var menuBefore=File.ReadAllBytes(setup.menuLink);
    // A value of 2 makes InstallFiles throw right after the second file is copied and verified,
    // which exercises the rollback of a partly written target.
    setup.failureAfterFileForTests=2; bool rolledBack=false;
    try{ setup.InstallFiles(true,true); }catch(IOException){ rolledBack=true; }
    // Startup must still be off, because the simulated failure happens before the optional
    // integrations run.
    ok(rolledBack && appBefore.All(k=>Package.Hash(k.Key)==k.Value) && File.ReadAllBytes(setup.menuLink).SequenceEqual(menuBefore) && !setup.StartupEnabled(),"failed update rolls back application files, shortcuts and startup");
    bool blocked=false; try{ Package.SafePath(root,"../escape.exe"); }catch(IOException){ blocked=true; }
    ok(blocked,"installer rejects package traversal paths");
    var uniqueRoot=Path.Combine(Path.GetFullPath(root),"حساب عربي 日本語 🧩"); var unicode=new Setup(uniqueRoot); setups.Add(unicode);
    // Installs on a thread-pool thread rather than the STA UI thread, with Arabic, Japanese and
    // emoji in the root, then reads the shortcut back to compare its target.
    Task.Run(()=>{unicode.InstallFiles(false,true);}).GetAwaiter().GetResult();
    ok(ShellLinkFile.Read(unicode.desktopLink).Target==Path.Combine(unicode.target,"Cyvebex.exe") && unicode.installationWarnings.Count==0,"Unicode shortcuts survive Arabic Japanese and emoji paths on the background installer thread");
    var broken=Path.Combine(root,"broken.lnk"); File.WriteAllText(broken,"not a shortcut"); bool brokenRejected=false; try{ ShellLinkFile.Read(broken); }catch(IOException){ brokenRejected=true; }
    ok(brokenRejected && File.ReadAllText(broken)=="not a shortcut","malformed shortcut read fails safely without modifying its bytes");
    var parentRoot=Path.Combine(Path.GetFullPath(root),"blocked-desktop"); var parentBlocked=new Setup(parentRoot); setups.Add(parentBlocked);
    // Puts a plain file where the Desktop folder should be, so creating the desktop shortcut's
    // folder fails and exactly one warning is expected.
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetDirectoryName(parentBlocked.desktopLink))); var blockingParent=Path.GetDirectoryName(parentBlocked.desktopLink); File.WriteAllText(blockingParent,"desktop path is unavailable");
    parentBlocked.InstallFiles(false,true);
    ok(File.Exists(Path.Combine(parentBlocked.target,"Cyvebex.exe")) && File.Exists(parentBlocked.menuLink) && parentBlocked.installationWarnings.Count==1,"unavailable desktop shortcut does not roll back verified app or Start menu shortcut");
    // Replaces the Start menu folder with a file and forces the startup step to fail, so the
    // desktop, menu and startup steps each add a warning.
    var menuFile=Path.GetDirectoryName(parentBlocked.menuLink); File.Delete(parentBlocked.menuLink); Directory.Delete(menuFile); File.WriteAllText(menuFile,"Start menu is unavailable"); parentBlocked.failStartupForTests=true;
    parentBlocked.InstallFiles(true,true);
    ok(File.Exists(Path.Combine(parentBlocked.target,"Cyvebex.exe")) && parentBlocked.installationWarnings.Count==3,"both unavailable shortcut locations and denied startup still leave the app installed with three explicit warnings");
    // Removing the blocking files and retrying must clear the warnings, because InstallFiles
    // empties the list at its start.
    File.Delete(blockingParent); File.Delete(menuFile); parentBlocked.failStartupForTests=false; parentBlocked.InstallFiles(false,true);
    ok(parentBlocked.installationWarnings.Count==0 && File.Exists(parentBlocked.desktopLink) && File.Exists(parentBlocked.menuLink),"retry repairs optional integrations and clears old warnings");
    var other=Path.Combine(root,"another-app.exe"); File.WriteAllText(other,"do not overwrite its shortcut"); File.Delete(parentBlocked.desktopLink);
    // Creates a shortcut with the app's name that points at a different executable, so
    // CheckShortcut refuses to overwrite it.
    ShellLinkFile.Create(parentBlocked.desktopLink,Path.GetFullPath(other),Path.GetDirectoryName(Path.GetFullPath(other)),null,null);
    var foreign=Package.Hash(parentBlocked.desktopLink); parentBlocked.InstallFiles(false,true);
    ok(Package.Hash(parentBlocked.desktopLink)==foreign && File.Exists(Path.Combine(parentBlocked.target,"Cyvebex.exe")) && parentBlocked.installationWarnings.Count==1,"existing shortcut owned by another app is preserved without blocking installation");
    // The read-only menu shortcut's bytes must be unchanged afterwards, whatever the menu
    // integration step does with it.
    File.SetAttributes(parentBlocked.menuLink,FileAttributes.ReadOnly); var existingMenu=Package.Hash(parentBlocked.menuLink);
    parentBlocked.InstallFiles(false,false);
    ok(Package.Hash(parentBlocked.menuLink)==existingMenu && File.Exists(Path.Combine(parentBlocked.target,"Cyvebex.exe")),"read-only existing shortcut remains intact during optional integration failure");
    File.SetAttributes(parentBlocked.menuLink,FileAttributes.Normal);
    File.WriteAllLines(Path.Combine(root,"setup-test-results.txt"),results.Concat(new[]{"ALL PASSED: "+results.Count})); return 0;
   }catch(Exception x){ File.WriteAllLines(Path.Combine(root,"setup-test-results.txt"),results.Concat(new[]{x.ToString()})); return 1; }
   finally{ foreach(var cleanupSetup in setups) Registry.CurrentUser.DeleteSubKeyTree(cleanupSetup.runKey,false); }
  }
  /// <summary>
  /// Picks the English or the Arabic text from the english flag, so every call site supplies both
  /// languages.
  /// </summary>
  string T(string ar,string en){return english?en:ar;}
  TextBlock Label(string text,int size){return new TextBlock{Text=text,FontSize=size,Foreground=new SolidColorBrush(Color.FromRgb(230,238,248)),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)};}
  void Build(){
   window=new Window{Title="رتّب — تثبيت",Width=590,Height=650,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterScreen,FlowDirection=FlowDirection.RightToLeft,Background=new SolidColorBrush(Color.FromRgb(15,24,38)),FontFamily=new FontFamily("Segoe UI"),FontSize=15};
   using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) window.Icon=BitmapFrame.Create(icon,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
   title=Label("",30); description=Label("",15); status=Label("",13);
   // Startup starts checked on a fresh install; on an existing install it shows whether the Run
   // value is present.
   startup=new CheckBox{Foreground=Brushes.White,Margin=new Thickness(0,12,0,12),IsChecked=!Directory.Exists(target)||StartupEnabled()};
   desktop=new CheckBox{Foreground=Brushes.White,Margin=new Thickness(0,12,0,12),IsChecked=true};
   launch=new CheckBox{Foreground=Brushes.White,Margin=new Thickness(0,12,0,12),IsChecked=true};
   language=new Button{Content="English",Padding=new Thickness(12,6,12,6),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,24)};
   language.Click+=(s,e)=>{english=!english;Translate();};
   install=new Button{Padding=new Thickness(20,14,20,14),Background=new SolidColorBrush(Color.FromRgb(41,156,133)),Foreground=Brushes.White,FontSize=17,BorderThickness=new Thickness(0),Margin=new Thickness(0,20,0,18)};
   install.Click+=(s,e)=>{Install();};
   openInstalled=new Button{Padding=new Thickness(14,8,14,8),Visibility=Visibility.Collapsed};
   openInstalled.Click+=(s,e)=>{LaunchInstalled();};
   var panel=new StackPanel{Margin=new Thickness(36)}; foreach(var child in new UIElement[]{language,title,description,startup,desktop,launch,install,status,openInstalled}) panel.Children.Add(child);
   window.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   // Closing is refused while the background install runs, so the process cannot exit halfway
   // through copying.
   window.Closing+=(s,e)=>{if(busy)e.Cancel=true;};
   Translate();window.Show();
  }
  void Translate(){
   window.FlowDirection=english?FlowDirection.LeftToRight:FlowDirection.RightToLeft;
   window.Title=T("رتّب — تثبيت","Cyvebex — Setup");title.Text=T("مساحة أهدأ تبدأ هنا","A calmer space starts here");
   description.Text=T("رتّب 1.0.1 • تنظيم محلي خفيف لملفاتك.\n\nيشمل ستة ثيمات جاهزة. عند أول تشغيل ينشئ أقسامه داخل «سطح المكتب» على سطح مكتبك. يمكنك تغيير أماكن الحفظ من التطبيق. الملفات الموجودة لن تُنقل تلقائيًا.",
    "Cyvebex 1.0.1 • Lightweight, local file organization.\n\nIncludes six ready-to-use icon themes. On first launch it creates its categories inside a folder named «سطح المكتب» on your desktop. Change destinations in the app. Existing files are not moved automatically.");
   startup.Content=T("تشغيل رتّب مع تسجيل الدخول إلى ويندوز","Start Cyvebex when I sign in to Windows");
   desktop.Content=T("إنشاء اختصار على سطح المكتب","Create a desktop shortcut");
   launch.Content=T("فتح التطبيق بعد التثبيت","Open Cyvebex after installation");
   // The button reads update or install depending on whether the target folder exists, checked
   // each time the text is refreshed.
   install.Content=T(Directory.Exists(target)?"تحديث رتّب":"تثبيت رتّب", Directory.Exists(target)?"Update Cyvebex":"Install Cyvebex");
   language.Content=english?"العربية":"English";
   status.Text=T("التثبيت لحسابك فقط، بدون صلاحيات مسؤول.","Installs for your account only. No administrator access required.");
  }
  /// <summary>
  /// A registry access or security error counts as startup being disabled rather than failing the
  /// caller.
  /// </summary>
  bool StartupEnabled(){ try { using(var key=Registry.CurrentUser.OpenSubKey(runKey)) return key!=null && key.GetValue("Cyvebex")!=null; } catch(System.UnauthorizedAccessException){ return false; } catch(System.Security.SecurityException){ return false; } }
  /// <summary>
  /// Does nothing when no file is at the path; it throws only when an existing shortcut has no
  /// target or points somewhere other than the installed executable.
  /// </summary>
  void CheckShortcut(string path){
   if(!File.Exists(path)) return; Package.CheckParents(path); var existing=ShellLinkFile.Read(path).Target;
   if(string.IsNullOrEmpty(existing) || !string.Equals(Path.GetFullPath(existing),Path.Combine(target,"Cyvebex.exe"),StringComparison.OrdinalIgnoreCase))
    throw new IOException("Shortcut name already belongs to another application");
  }
  /// <summary>
  /// Builds the shortcut in a temporary file in the same folder, then swaps it into place, so a
  /// failed write never leaves a half-written link under the real name.
  /// </summary>
  void Shortcut(string path){
   if(string.IsNullOrEmpty(path)) throw new IOException("Windows did not provide a shortcut folder");
   Package.CheckParents(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
   CheckShortcut(path);
   var temporary=Path.Combine(Path.GetDirectoryName(path),".Cyvebex-"+Guid.NewGuid().ToString("N")+".lnk");
   try{
    ShellLinkFile.Create(temporary,Path.Combine(target,"Cyvebex.exe"),target,Path.Combine(target,"Cyvebex-logo.ico"),"Cyvebex — Organize your files");
    // The ownership check runs again just before the swap; Replace is used when the file exists
    // because Move fails onto an existing file.
    CheckShortcut(path); if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
   }finally{ if(File.Exists(temporary)) File.Delete(temporary); }
  }
  /// <summary>
  /// Only the listed I/O, access, COM, security and argument-type exceptions become warnings tagged
  /// with an eight-digit hex HResult; any other exception still aborts the install.
  /// </summary>
  void OptionalIntegration(string ar,string en,Action action){
   try{ action(); }catch(Exception x){
    if(!(x is IOException) && !(x is UnauthorizedAccessException) && !(x is COMException) && !(x is System.Security.SecurityException) && !(x is ArgumentException) && !(x is NotSupportedException)) throw;
    installationWarnings.Add(T(ar,en)+" ("+x.HResult.ToString("X8")+")");
   }
  }
  /// <summary>
  /// start and desk choose the Run value and the desktop shortcut; the Start menu shortcut is
  /// always attempted.
  /// </summary>
  void InstallFiles(bool start,bool desk){
   foreach(var running in Process.GetProcessesByName("Cyvebex")) using(running){
    // A running copy of the installed executable would keep its files locked, so the install stops
    // before changing anything; a Win32Exception from reading MainModule is turned into the same
    // kind of stop.
    try{ if(string.Equals(running.MainModule.FileName,Path.Combine(target,"Cyvebex.exe"),StringComparison.OrdinalIgnoreCase)) throw new IOException(T("أغلق رتّب من «الإعدادات ← خروج من التطبيق»، ثم اضغط إعادة المحاولة.","Close Cyvebex using Settings → Exit app, then retry.")); }
    catch(Win32Exception){ throw new IOException(T("تعذر فحص التطبيق الجاري. أغلق رتّب وأعد المحاولة.","Unable to check the running app. Close Cyvebex and retry.")); }
   }
   // Clearing here means a retry reports only the failures from that attempt.
   installationWarnings.Clear();
   Package.CheckParents(target);
   var work=Path.Combine(Path.GetTempPath(),"Cyvebex-Setup-"+Guid.NewGuid().ToString("N"));
   // A failed extraction takes its partial copy with it, as a failed install does below.
   List<Package.Item> files; try{ files=Package.Extract(work); }catch{ try{Directory.Delete(work,true);}catch{} throw; }
   // The backup lives inside the work folder and mirrors each relative package path.
   var backup=Path.Combine(work,"previous"); Directory.CreateDirectory(backup);
   var done=new List<string>();
   try{
    Directory.CreateDirectory(target);
    foreach(var file in files){
     var source=Package.SafePath(work,file.Path); var destination=Package.SafePath(target,file.Path);
     Package.CheckParents(destination);
     Directory.CreateDirectory(Path.GetDirectoryName(destination));
     // The existing file is copied to the backup before it is overwritten, which is what lets
     // rollback restore it.
     if(File.Exists(destination)){ var old=Package.SafePath(backup,file.Path); Directory.CreateDirectory(Path.GetDirectoryName(old)); File.Copy(destination,old); }
     // The path is recorded before copying, so a copy that fails partway is still rolled back.
     done.Add(file.Path);
     File.Copy(source,destination,true);
     // Hashes the installed copy against the package hash, so a bad write aborts and triggers
     // rollback.
     if(Package.Hash(destination)!=file.Hash) throw new IOException("Install verification failed: "+file.Path);
     if(testRoot!=null && failureAfterFileForTests>0 && done.Count==failureAfterFileForTests) throw new IOException("Simulated install failure");
    }
   }catch{
    // Undoes changes in reverse order: a file that had a backup is restored, and a file the
    // package added is deleted.
    foreach(var changed in done.AsEnumerable().Reverse()){
     var destination=Package.SafePath(target,changed); var old=Package.SafePath(backup,changed);
     if(File.Exists(old)) File.Copy(old,destination,true); else if(File.Exists(destination)) File.Delete(destination);
    }
    // The work folder and its backups are deleted once restored from, so a failed attempt leaves
    // no copy in temp. Rethrows the original exception, so no shortcut or startup change happens
    // after failed file work.
    try{Directory.Delete(work,true);}catch{}
    throw;
   }
   if(desk) OptionalIntegration("تعذر إنشاء اختصار سطح المكتب. يمكنك فتح رتّب بالزر أدناه.","The desktop shortcut could not be created. Use Open Cyvebex below.",()=>Shortcut(desktopLink));
   OptionalIntegration("تعذر إنشاء اختصار قائمة ابدأ. يمكنك فتح رتّب بالزر أدناه.","The Start menu shortcut could not be created. Use Open Cyvebex below.",()=>Shortcut(menuLink));
   OptionalIntegration("تعذر ضبط التشغيل مع ويندوز. يمكنك تغييره لاحقًا من إعدادات التطبيق.","Startup could not be configured. Change it later in app settings.",()=>{
    if(testRoot!=null && failStartupForTests) throw new UnauthorizedAccessException("Simulated restricted startup");
    using(var key=Registry.CurrentUser.CreateSubKey(runKey)) {
     if(start) key.SetValue("Cyvebex","\""+Path.Combine(target,"Cyvebex.exe")+"\" --background",RegistryValueKind.String);
     else key.DeleteValue("Cyvebex",false);
    }
   });
   // Deletes the work folder only when its full path sits under the temp directory with the
   // expected prefix; a failed delete is ignored.
   if(Path.GetFullPath(work).StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\')+"\\Cyvebex-Setup-",StringComparison.OrdinalIgnoreCase)){
    try{Directory.Delete(work,true);}catch{}
   }
  }
  void Install(){
   if(completed){window.Close();return;}
   if(busy)return;
   // The checkbox values are read here on the UI thread, because the background task cannot touch
   // WPF controls.
   bool start=startup.IsChecked==true,desk=desktop.IsChecked==true,open=launch.IsChecked==true;
   busy=true;install.IsEnabled=false;language.IsEnabled=false;startup.IsEnabled=desktop.IsEnabled=launch.IsEnabled=false;status.Text=T("جارٍ التثبيت والتحقق من الملفات…","Installing and verifying files…");
   // The continuation runs on a pool thread, so the UI updates are marshalled back through the
   // window's Dispatcher.
   Task.Factory.StartNew(()=>InstallFiles(start,desk)).ContinueWith(task=>window.Dispatcher.BeginInvoke(new Action(()=>{
     busy=false;
     // On failure the innermost exception's message is shown, and the controls come back for a
     // retry.
     if(task.IsFaulted){status.Text=task.Exception.GetBaseException().Message;install.Content=T("إعادة المحاولة","Retry");install.IsEnabled=language.IsEnabled=startup.IsEnabled=desktop.IsEnabled=launch.IsEnabled=true;return;}
      // A success with warnings still completes, with each warning listed on its own line below
      // the status.
      completed=true;status.Text=T("اكتمل تثبيت رتّب.","Cyvebex installed successfully.")+(installationWarnings.Count==0?"":"\n\n"+string.Join("\n",installationWarnings));install.Content=T("تم — إغلاق","Done — Close");install.IsEnabled=true;
      openInstalled.Content=T("فتح رتّب","Open Cyvebex");openInstalled.Visibility=Visibility.Visible;
      if(open) LaunchInstalled();
   })));
  }
  void LaunchInstalled(){
   // A launch failure is appended to the existing status text along with the executable's path, so
   // the installed location is still visible.
   try{ Process.Start(new ProcessStartInfo(Path.Combine(target,"Cyvebex.exe")){UseShellExecute=true}); }
   catch(Exception x){ status.Text+=T("\nاكتمل التثبيت، لكن تعذر فتح رتّب. ملف التطبيق موجود في: ","\nInstalled, but Cyvebex could not start. The app is at: ")+Path.Combine(target,"Cyvebex.exe")+" ("+x.HResult.ToString("X8")+")"; }
  }
 }
}
