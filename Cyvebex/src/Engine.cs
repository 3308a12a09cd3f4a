/*
 * Keeps one monitoring engine whose settings, history and queues are all guarded by Gate, so UI
 * calls, thread-pool watcher callbacks and timer ticks are serialized. New files that appear
 * directly inside the configured root folders are caught by FileSystemWatcher events, with a
 * periodic Reconcile scan as a fallback, and are queued as candidates. Once a candidate's size and
 * write time have held still, Tick classifies it by extension and either moves it into that
 * category's destination with hash checks or records a review entry. Every move, review, undo and
 * desktop access is appended to a JSON-lines journal, where the last record for each Id wins on
 * reload. Desktop organizing, custom categories and folder icon themes share the same settings and
 * journal, and icon changes run inside a snapshot-and-rollback transaction. The constructor loads
 * state, and Start must be called to create the timer and watchers; Dispose stops both.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Cyvebex
{
    /// <summary>
    /// All public entry points take Gate with Monitor, which is reentrant, so a locked method can
    /// call other locked public methods (Move, SetFolderIcon, Save) without deadlocking itself.
    /// </summary>
    public class Engine : IDisposable
    {
        /// <summary>
        /// Public lock object; any code holding it also holds off watcher callbacks and timer
        /// ticks, which wait on the same object.
        /// </summary>
        public readonly object Gate = new object();
        /// <summary>
        /// Newest first: LoadJournal sorts by descending time and Add inserts at index 0. Entries
        /// are changed in place (Status, Destination) and then re-appended, so the list and the
        /// journal's latest line for each Id agree.
        /// </summary>
        public readonly List<Entry> History = new List<Entry>();
        public Settings Config;
        /// <summary>
        /// The data folder holds settings.json, history.jsonl and the icons subfolder; Forbidden
        /// rejects every path under it, so the engine never queues or moves its own files.
        /// </summary>
        private readonly string data, settingsFile, journal;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Candidates waiting for their file to settle, keyed by full path with case-insensitive
        /// comparison; Notice caps it at 2000 entries.
        /// </summary>
        private readonly Dictionary<string, Candidate> pending = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths already seen directly inside a root. Restart fills it with the files that exist
        /// when watching begins, so only files appearing later become candidates; Notice adds each
        /// path before queuing it, so repeated events for the same file are ignored.
        /// </summary>
        private readonly HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sources that must not be queued again: entries the user kept (rebuilt from the journal
        /// on load) and sources being restored by Undo, so a restored file is not moved straight
        /// back.
        /// </summary>
        private readonly HashSet<string> suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled once in the constructor from the listed names under both desktop locations;
        /// Protected also checks the same names under the current DesktopPath.
        /// </summary>
        private readonly List<string> protectedPaths = new List<string>();
        /// <summary>
        /// At most 30 recent detections, newest first; Detections hands out only the first five.
        /// </summary>
        private readonly List<Detection> detections = new List<Detection>();
        /// <summary>
        /// Human-readable status per root, cleared and rebuilt by every Restart and overwritten by
        /// the watcher Error handler and failed scans.
        /// </summary>
        public readonly Dictionary<string, string> RootStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Timer timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so a Tick that starts while another is still running
        /// returns at once instead of waiting on Gate.
        /// </summary>
        private int busy;
        private bool started, disposed;
        /// <summary>
        /// UTC time at which Tick next runs Reconcile: Restart sets it 5 seconds ahead, Reconcile
        /// 10 seconds ahead, and a watcher error sets it to now.
        /// </summary>
        private DateTime nextCheck;
        public string Health = "جاهز";
        /// <summary>
        /// Change counter bumped by journal appends and most state changes; two reads that differ
        /// show that something visible changed in between.
        /// </summary>
        public int Revision;

        /// <summary>
        /// Every locked member uses the Monitor.Enter(object, ref bool) form: taken becomes true
        /// only once the lock is really held, so the finally block releases it only in that case.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                var taken = false;
                try
                {
                    Monitor.Enter(Gate,ref taken);
                    return Config.Enabled;
                }
                finally
                {
                    if(taken) Monitor.Exit(Gate);
                }
            }
        }

        /// <summary>
        /// The test desktop is used only when TestMode is set and DesktopForTests is non-empty; the
        /// constructor and Forbidden still read the real desktop folder.
        /// </summary>
        public string DesktopPath
        {
            get
            {
                if(!TestMode || string.IsNullOrEmpty(DesktopForTests)) return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return DesktopForTests;
            }
        }

        public bool TestMode;
        public string DesktopForTests;
        /// <summary>
        /// Built-in category names in a fixed order. The constructor gives each a default
        /// destination, AllCategories lists them first, layout changes move only these, and
        /// RemoveCategory refuses them because only custom categories have a CustomRules key.
        /// </summary>
        public static readonly string[] Categories={"التطبيقات","الصور","ألعاب","الفيديوهات","الملفات","ملفات الطباعة","الأصوات"};
        /// <summary>
        /// These switches are read only together with TestMode, so setting them on a normal engine
        /// has no effect.
        /// </summary>
        public bool CopyInsteadOfRenameForTests;
        public bool MoveFailureForTests;
        /// <summary>
        /// Counts of per-category icon writes after which SetDestinationLayout or ApplyIconTheme
        /// throws; zero disables the injected failure.
        /// </summary>
        public int LayoutFailureAfterForTests,ThemeApplyFailureAfterForTests;

        /// <summary>
        /// Order matters here: settings are loaded or created with defaults, the required
        /// collections are checked, missing pieces are filled in, and then the journal is replayed.
        /// No watcher or timer exists until Start.
        /// </summary>
        public Engine(string folder,bool test)
        {
            data=Disk.Full(folder);
            TestMode=test;
            Directory.CreateDirectory(data);
            settingsFile=Path.Combine(data,"settings.json");
            journal=Path.Combine(data,"history.jsonl");
            var desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Protected folder names, used exactly as written; each is combined with both the
            // desktop special folder and UserProfile\Desktop, which may be the same folder.
            var activeMods=new[]{"MC3","lwa","ms2","MC4","MC 4"};
            foreach(var root in new [] {
                desktop,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
            }) {
                foreach(var mod in activeMods) protectedPaths.Add(Path.Combine(root, mod));
            }
            // With no settings file yet, the defaults watch the desktop, the Downloads folder and
            // Documents when they exist, and place every category folder under a container folder
            // on the desktop; these defaults are saved at once.
            if(File.Exists(settingsFile))Config=Disk.Read<Settings>(settingsFile);
            else
            {
                Config=new Settings();
                foreach(var p in new []{desktop,Downloads(),Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)})
                    if(Directory.Exists(p)&&!Config.Roots.Contains(p))Config.Roots.Add(p);
                foreach(var c in Categories)Config.Destinations[c]=Path.Combine(desktop,"سطح المكتب",c);
                Save();
            }
            // A loaded file without roots, destinations or exclusions is rejected rather than
            // filled in, so the constructor throws and no engine is created.
            if(Config.Roots==null||Config.Destinations==null||Config.Exclusions==null)
                throw new IOException("إعدادات غير مكتملة. النسخة الاحتياطية محفوظة بجانب settings.json.");
            // Built-in categories missing from an older settings file get a folder according to
            // the layout: with layout "desktop" the images category becomes Desktop\<name>,
            // otherwise <container>\<name>, falling back to the default container on the desktop.
            foreach(var c in Categories)if(!Config.Destinations.ContainsKey(c))
                    Config.Destinations[c] = Path.Combine(
                        Config.DestinationLayout == "desktop"
                            ? desktop
                            : (Config.DestinationContainer ?? Path.Combine(desktop, "سطح المكتب")),
                        c);
            // The optional collections are created empty when absent so later code can use them
            // without null checks; these fixes, like Version, are written only by the next Save.
            if(Config.CustomRules==null)Config.CustomRules=new Dictionary<string,List<string>>();
            if(Config.Icons==null)Config.Icons=new Dictionary<string,string>();
            if(Config.IconBackups==null)Config.IconBackups=new Dictionary<string,IconBackup>();
            if(Config.NativeIcons==null)Config.NativeIcons=new List<string>();
            if(Config.SortExclusions==null)Config.SortExclusions=new List<string>();
            if(string.IsNullOrEmpty(Config.DestinationContainer))
                Config.DestinationContainer=Path.Combine(desktop,"سطح المكتب");
            Config.Version=2;
            LoadJournal();
        }

        /// <summary>
        /// Reads the Downloads location from the current user's User Shell Folders key and expands
        /// variables such as %USERPROFILE%; if the key or value is missing or empty it returns
        /// UserProfile\Downloads.
        /// </summary>
        public static string Downloads()
        {
            using(var k=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
            {
                var v=k==null?null:k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                return string.IsNullOrEmpty(v)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"):Environment.ExpandEnvironmentVariables(v);
            }
        }

        /// <summary>
        /// Writes the whole Config object under Gate; many locked methods call it while already
        /// holding the lock, which reentrancy allows.
        /// </summary>
        public void Save()
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Disk.Save(settingsFile, Config);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Each journal line is a full Entry snapshot, and an entry is re-appended on every status
        /// change, so the dictionary keeps the last line per Id. For example, lines "A prepared"
        /// then "A moved" leave A as moved. A line that fails to parse, such as a partly written
        /// last line, only sets Health, and reading goes on.
        /// </summary>
        private void LoadJournal()
        {
            if(!File.Exists(journal))return;
            var latest=new Dictionary<string,Entry>();
            foreach(var line in File.ReadLines(journal,Encoding.UTF8))
            {
                try
                {
                    var e=Disk.Json().Deserialize<Entry>(line);
                    if(e!=null && e.Id!=null)latest[e.Id]=e;
                }
                catch{Health="يوجد سطر غير مكتمل في السجل؛ راجع العمليات الأخيرة.";}
            }
            // History is built newest first by entry time, not by journal order.
            History.AddRange(latest.Values.OrderByDescending(e=>e.Time));
            // An entry still prepared or undoing was cut off in the middle of a file operation; it
            // is marked interrupted and appended, so later loads no longer see it as active and
            // Undo refuses it.
            foreach(var e in History.Where(e=>e.Status=="prepared"||e.Status=="undoing").ToList())
            {
                e.Status="interrupted";e.Reason="عملية توقفت؛ افحص الأصل والوجهة قبل أي تعديل.";
                Append(e);
            }
            // Kept decisions survive restarts only through this rebuild, because suppressed itself
            // is not saved.
            foreach(var e in History.Where(e=>e.Status=="kept"))suppressed.Add(e.Source);
        }
        /// <summary>
        /// Appends one JSON line and calls Flush(true) so the record reaches the disk before the
        /// caller goes on; MoveCore and Undo rely on this to log "prepared" or "undoing" before
        /// touching any file.
        /// </summary>
        private void Append(Entry e)
        {
            using(var f=new FileStream(journal,FileMode.Append,FileAccess.Write,FileShare.Read))
            {var b=Encoding.UTF8.GetBytes(Disk.Json().Serialize(e)+Environment.NewLine);f.Write(b,0,b.Length);f.Flush(true);}
            Revision++;
        }
        /// <summary>
        /// New entries go to the journal first and then to the front of History; status updates of
        /// existing entries call Append alone.
        /// </summary>
        private void Add(Entry e){Append(e);History.Insert(0,e);}

        /// <summary>
        /// True for any path inside one of the listed folders, under either the fixed desktop
        /// locations or the current DesktopPath, which covers a test desktop.
        /// </summary>
        public bool Protected(string p)
        {
            if(protectedPaths.Any(r=>Disk.Under(p,r)))return true;
            foreach(var mod in new []{"MC3","lwa","ms2","MC4","MC 4"})
                if(Disk.Under(p, Path.Combine(DesktopPath, mod))) return true;
            return false;
        }
        /// <summary>
        /// Checks in order: the app's own desktop shortcut, protected folders, the data folder and
        /// user exclusions. In TestMode it stops there so tests can use temporary folders;
        /// otherwise Windows, Program Files, the app-data folders and ProgramData are refused as
        /// well.
        /// </summary>
        public bool Forbidden(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(string.Equals(Disk.Full(p),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"رتّب.lnk"),StringComparison.OrdinalIgnoreCase))return true;
                if(Protected(p)||Disk.Under(p,data)||Config.Exclusions.Any(r=>Disk.Under(p,r)))return true;
                if(TestMode)return false;
                foreach(var r in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                       Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)})
                    if(!string.IsNullOrEmpty(r)&&Disk.Under(p,r))return true;
                return false;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// True for any path inside any category destination; it keeps moved files from being
        /// queued again and stops a destination from being added as a watched root.
        /// </summary>
        public bool DestinationPath(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                return Config.Destinations.Values.Any(r=>Disk.Under(p,r));
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// The path is normalized first. A source may not be a drive root (GetDirectoryName returns
        /// null), the user profile folder itself, or lie inside a destination. A destination may
        /// not be a root or contain one: with root D:\Inbox, the destination D:\ is rejected
        /// because the root lies inside it.
        /// </summary>
        public void ValidateFolder(string p,bool source)
        {
            p=Disk.Full(p);
            if(!Directory.Exists(p))throw new IOException("اختر مجلدًا موجودًا.");
            if(Forbidden(p)||Disk.ReparseOrHidden(p))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
            if(source)
            {
                if(Path.GetDirectoryName(p)==null||p.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),StringComparison.OrdinalIgnoreCase))
                    throw new IOException("اختر مجلدًا محددًا، وليس القرص أو مجلد المستخدم بالكامل.");
                if(DestinationPath(p))throw new IOException("هذا المجلد وجهة حفظ؛ لا يمكن مراقبته أيضًا.");
            }
            else if(Config.Roots.Any(r=>Disk.Under(r,p)))
                throw new IOException("لا تجعل الوجهة مجلد مراقبة أو مجلدًا يحتوي عليه.");
        }
        /// <summary>
        /// Destinations must not nest in either direction with another category's folder; the saved
        /// icon preview is dropped because it belonged to the old folder, and that folder's
        /// desktop.ini is left as it is.
        /// </summary>
        public void SetDestination(string category,string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                ValidateFolder(p,false);
                if(Config.Destinations.Any(x=>x.Key!=category&&(Disk.Under(p,x.Value)||Disk.Under(x.Value,p))))
                    throw new IOException("اختر وجهة مستقلة عن الأقسام الأخرى.");
                Config.Destinations[category]=Disk.Full(p);
                Config.Icons.Remove(category);
                Save();
                Revision++;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// A case-insensitive match of the normalized path with an existing root returns without
        /// saving; otherwise the normalized path is stored and Restart rebuilds the watchers so the
        /// new root is watched at once.
        /// </summary>
        public void AddRoot(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                ValidateFolder(p,true);p=Disk.Full(p);
                if(Config.Roots.Any(r=>r.Equals(p,StringComparison.OrdinalIgnoreCase)))return;
                Config.Roots.Add(Disk.Full(p));Save();Restart();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Removes the string exactly as given; Restart then drops pending candidates that no
        /// longer lie under any remaining root.
        /// </summary>
        public void RemoveRoot(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Config.Roots.Remove(p);Save();Restart();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// The path is normalized and added once; Save and Restart run even when it was already
        /// present.
        /// </summary>
        public void AddExclusion(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                p=Disk.Full(p);
                if(!Config.Exclusions.Contains(p))Config.Exclusions.Add(p);
                Save();Restart();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        public void RemoveExclusion(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Config.Exclusions.Remove(p);Save();Restart();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Turning this off stops Tick from moving candidates, but watchers still notice and queue
        /// files; ScheduleWake reschedules because due times only count while enabled.
        /// </summary>
        public void SetEnabled(bool on)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Config.Enabled=on;Save();Revision++;ScheduleWake();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// The timer is created dormant (Infinite period), Restart builds the watchers, and
        /// ScheduleWake arms the first one-shot wake, so the timer never fires before the watchers
        /// exist.
        /// </summary>
        public void Start(){
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                started=true;timer=new Timer(Tick,null,Timeout.Infinite,Timeout.Infinite);Restart();ScheduleWake();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Arms a one-shot timer for the earliest of nextCheck and each candidate's due time, where
        /// due means 1200 ms after its last change and not sooner than 350 ms after its last
        /// attempt. For example, a file changed 300 ms ago gives a 900 ms wait; an overdue
        /// candidate gives a negative delay that is clamped up to 100 ms; and a distant nextCheck
        /// is capped at 10 seconds.
        /// </summary>
        private void ScheduleWake()
        {
            if(timer==null||disposed)return;
            var now=DateTime.UtcNow;
            var next=nextCheck;
            if(Config.Enabled&&pending.Count>0)
                foreach(var candidate in pending.Values)
                {
                    var due=candidate.Changed.AddMilliseconds(1200);
                    if(due<candidate.Attempt.AddMilliseconds(350))due=candidate.Attempt.AddMilliseconds(350);
                    if(due<next)next=due;
                }
            int wait=(int)Math.Max(100,Math.Min(10000,(next-now).TotalMilliseconds));
            // The timer can be disposed between the check and Change, so ObjectDisposedException
            // is ignored here.
            try{if(timer!=null&&!disposed)timer.Change(wait,Timeout.Infinite);}
            catch(ObjectDisposedException){}
        }
        /// <summary>
        /// Before Start has been called it only bumps Revision, because the settings change will be
        /// picked up when Start runs Restart. Afterwards all watchers are rebuilt from scratch and
        /// known is rebuilt too, while pending candidates inside the remaining roots are kept.
        /// </summary>
        private void Restart()
        {
            if(!started){Revision++;return;}
            foreach(var w in watchers)w.Dispose();watchers.Clear();
            var validRoots=new HashSet<string>(Config.Roots,StringComparer.OrdinalIgnoreCase);
            var outside=pending.Keys.Where(k=>!validRoots.Any(r=>Disk.Under(k,r))).ToList();
            foreach(var k in outside)pending.Remove(k);
            known.Clear();RootStatus.Clear();
            Health="المراقبة جاهزة";
            foreach(var root in Config.Roots.ToList())
            {
                try
                {
                    ValidateFolder(root,true);
                    // IncludeSubdirectories is false, so only files directly in a root are
                    // watched, matching Notice, which requires the parent folder to equal a root.
                    var w=new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories=false,
                        NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite,
                        InternalBufferSize=16384
                    };
                    // Handlers only queue work to the thread pool, so the watcher's own thread
                    // never waits on Gate; exceptions in the queued work are swallowed, since
                    // nothing above it could catch them.
                    w.Created+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{try{Notice(e.FullPath);}catch{}});
                    w.Changed+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{try{Changed(e.FullPath);}catch{}});
                    // Renaming a settled, known, non-temporary file just moves it to its new name
                    // in known. Otherwise the new name goes through Notice: a download renamed
                    // from "a.crdownload" to "a.pdf" was never known because Notice skips
                    // temporary names, so "a.pdf" becomes a candidate.
                    w.Renamed+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{
                        try
                        {
                            var taken = false;
                            try
                            {
                                Monitor.Enter(Gate, ref taken);
                                if (disposed) return;
                                var wasKnown=known.Remove(e.OldFullPath);
                                var wasPending=pending.Remove(e.OldFullPath);
                                if(wasKnown&&!wasPending&&!Temporary(e.OldFullPath))
                                {
                                    known.Add(e.FullPath);return;
                                }
                                // Unknown old content must enter the normal review/candidate flow.
                                Notice(e.FullPath);
                            }
                            finally
                            {
                                if(taken) Monitor.Exit(Gate);
                            }
                        }
                        catch{}
                    });
                    // Forgetting a deleted path lets a later file with the same name be noticed as
                    // new.
                    w.Deleted+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{
                        try
                        {
                            var taken = false;
                            try
                            {
                                Monitor.Enter(Gate, ref taken);
                                if (disposed) return;
                                known.Remove(e.FullPath);
                                pending.Remove(e.FullPath);
                            }
                            finally
                            {
                                if(taken) Monitor.Exit(Gate);
                            }
                        }
                        catch{}
                    });
                    // FileSystemWatcher raises Error when it loses events, for example on buffer
                    // overflow; setting nextCheck to now makes the next Tick run a full Reconcile
                    // scan.
                    w.Error+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{
                        try
                        {
                            var taken = false;
                            try
                            {
                                Monitor.Enter(Gate, ref taken);
                                if (disposed) return;
                                RootStatus[root]="انقطع التنبيه الفوري؛ الفحص الاحتياطي مفعّل";
                                Health="تتم متابعة الملفات بالفحص الاحتياطي";
                                nextCheck=DateTime.UtcNow;
                                Revision++;
                            }
                            finally
                            {
                                if(taken) Monitor.Exit(Gate);
                            }
                        }
                        catch{}
                    });
                    w.EnableRaisingEvents=true;
                    watchers.Add(w);
                    // Files already present are marked known so they are not moved automatically;
                    // ReviewExisting is the separate, user-driven path for them. Candidates
                    // already pending stay out of known.
                    foreach(var file in Directory.EnumerateFiles(root))
                        if(!pending.ContainsKey(file))known.Add(file);
                    RootStatus[root]="مراقبة مباشرة + فحص احتياطي";
                }
                catch(Exception ex){RootStatus[root]="تعذر الوصول: "+ex.Message;}
            }
            Health=watchers.Count+" من "+Config.Roots.Count+" مجلدات متصلة";
            // The first fallback scan runs 5 seconds after a restart.
            nextCheck=DateTime.UtcNow.AddSeconds(5);
            Revision++;ScheduleWake();
        }

        /// <summary>
        /// Names starting with "." or "~", or ending in a temporary or partial-download extension,
        /// are treated as temporary. For example "~$report.docx" and "movie.part" match, while
        /// "movie.mp4" does not.
        /// </summary>
        public static bool Temporary(string p)
        {
            var name=Path.GetFileName(p).ToLowerInvariant();
            return name.StartsWith(".")||name.StartsWith("~")||
                   new[]{".tmp",".temp",".part",".partial",".crdownload",".download",".opdownload"}.Contains(Path.GetExtension(name));
        }
        /// <summary>
        /// Gatekeeper for new candidates. The file must be new, not suppressed, forbidden, inside a
        /// destination or temporary, and must be a visible ordinary file directly inside a root.
        /// known is set before queuing so duplicate events are ignored.
        /// </summary>
        public void Notice(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                try
                {
                    if(disposed||known.Contains(p)||suppressed.Contains(p)||Forbidden(p)||DestinationPath(p)||Temporary(p))return;
                    var d=Path.GetDirectoryName(p);if(!Config.Roots.Any(r=>string.Equals(d,r,StringComparison.OrdinalIgnoreCase)))return;
                    if(Directory.Exists(p)||!File.Exists(p)||Disk.ReparseOrHidden(p))return;
                    known.Add(p);
                    // Reaching 2000 pending candidates switches automatic moving off globally and
                    // saves that state; the file is then left in known without being queued.
                    if(pending.Count>=2000){Config.Enabled=false;Health="قائمة الانتظار ممتلئة. أوقفنا النقل للمراجعة.";Save();return;}
                    // Seen starts the 10-minute give-up clock in ProcessCore, and Changed and
                    // Length start the settle checks.
                    pending[p]=new Candidate{Path=p,Seen=DateTime.UtcNow,Changed=DateTime.UtcNow,Length=new FileInfo(p).Length};
                    Detected(p,"تم التقاط الملف؛ ننتظر اكتمال الحفظ");Revision++;ScheduleWake();
                }
                catch(IOException){known.Remove(p);}catch(UnauthorizedAccessException){known.Remove(p);}catch(ArgumentException){known.Remove(p);}catch(NotSupportedException){known.Remove(p);}
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// A change to a pending file restarts its 1200 ms settle clock; a change to an unknown
        /// file is treated like a creation, which catches files whose Created event was missed;
        /// changes to known settled files are ignored.
        /// </summary>
        private void Changed(string p)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(disposed)return;
                Candidate c;
                if(pending.TryGetValue(p,out c)){c.Changed=DateTime.UtcNow;ScheduleWake();}
                else if(!known.Contains(p))Notice(p);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Updates the existing detection for the same path in place, without moving it to the
        /// front; a new path is inserted first and the list is trimmed to 30.
        /// </summary>
        private void Detected(string p,string state)
        {
            var item=detections.FirstOrDefault(x=>x.Path.Equals(p,StringComparison.OrdinalIgnoreCase));
            if(item==null)
            {
                item=new Detection{Path=p};
                detections.Insert(0,item);
                if(detections.Count>30)detections.RemoveAt(30);
            }
            item.State=state;item.Time=DateTime.Now;
            Revision++;
        }
        public List<Detection> Detections()
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                // Returns a copy of the five newest entries, so the caller can enumerate it
                // without holding Gate.
                return detections.Take(5).ToList();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Turns event raising off on all current watchers so tests can check that Reconcile alone
        /// still finds new files.
        /// </summary>
        public void DropWatcherEventsForTests()
        {
            if(!TestMode)throw new InvalidOperationException();
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                foreach(var w in watchers)w.EnableRaisingEvents=false;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        public void ReconcileNowForTests()
        {
            if(!TestMode)throw new InvalidOperationException();
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Reconcile();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Fallback scan that passes every unknown file in each root to Notice, which applies all
        /// the usual filters. The next scan is set 10 seconds ahead before scanning; a root that
        /// fails records its error, but a successful scan does not reset RootStatus.
        /// </summary>
        private void Reconcile()
        {
            nextCheck=DateTime.UtcNow.AddSeconds(10);
            foreach(var root in Config.Roots.ToList())
            {
                try
                {
                    ValidateFolder(root,true);
                    foreach(var file in Directory.EnumerateFiles(root))
                        if(!known.Contains(file))Notice(file);
                }
                catch(Exception ex)
                {
                    RootStatus[root]="تعذر الوصول: "+ex.Message;
                    Health="مجلد غير متاح؛ راجع أماكن المراقبة";
                }
            }
        }

        /// <summary>
        /// Offers files already sitting in the roots for review without moving anything. Files that
        /// are forbidden, temporary, hidden, guarded shortcuts, pending, or already under review or
        /// kept are skipped. Each remaining file gets a review entry carrying the suggested
        /// category, or the reason none applies, and the return value counts them.
        /// </summary>
        public int ReviewExisting()
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                var queued=0;
                foreach(var root in Config.Roots.ToList())
                {
                    try
                    {
                        ValidateFolder(root,true);
                        foreach(var path in Directory.EnumerateFiles(root))
                        {
                            try
                            {
                                if(Forbidden(path)||DestinationPath(path)||Temporary(path)||
                                   Disk.ReparseOrHidden(path)||ProtectedUrl(path)||pending.ContainsKey(path)||
                                   History.Any(e=>e.Source==path&&(e.Status=="review"||e.Status=="kept")))continue;
                                string reason;var suggested=Classify(path,out reason);
                                Review(path,suggested==null?reason:"ملف موجود يمكن نقله إلى «"+suggested+"». لن ينتقل حتى تختار ذلك.");
                                queued++;
                            }
                            catch(IOException){}
                            catch(UnauthorizedAccessException){}
                            catch(SecurityException){}
                        }
                    }
                    catch(Exception ex)
                    {
                        RootStatus[root]="تعذر الوصول: "+ex.Message;
                        Health="مجلد غير متاح؛ راجع أماكن المراقبة";
                    }
                }
                return queued;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Extension check only, so any .html or .htm file counts regardless of content.
        /// </summary>
        public static bool SavedWebPage(string p)
        {
            var extension=Path.GetExtension(p).ToLowerInvariant();
            return extension==".html"||extension==".htm";
        }

        /// <summary>
        /// A saved page "page.html" counts as having a companion when a sibling folder "page_files"
        /// or "page.files" exists; MoveCore refuses such pages so the page and its folder are not
        /// separated.
        /// </summary>
        public static bool WebCompanion(string p)
        {
            if(!SavedWebPage(p))return false;
            var directory=Path.GetDirectoryName(p);
            var name=Path.GetFileNameWithoutExtension(p);
            return Directory.Exists(Path.Combine(directory,name+"_files"))||
                   Directory.Exists(Path.Combine(directory,name+".files"));
        }

        public int PendingCount
        {
            get
            {
                var taken = false;
                try
                {
                    Monitor.Enter(Gate, ref taken);
                    return pending.Count;
                }
                finally
                {
                    if(taken) Monitor.Exit(Gate);
                }
            }
        }
        /// <summary>
        /// The list is a copy, but its Entry objects are the same ones the engine later changes and
        /// re-appends.
        /// </summary>
        public List<Entry> Snapshot()
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                return History.ToList();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Returns a category name or null; when it returns null, reason always holds the
        /// explanation. Saved web pages are never classified. Custom rules are checked before the
        /// built-in lists, so a custom category listing ".png" wins over the built-in images
        /// category; unsafe extensions never match custom rules, and a rule is ignored if its
        /// category has no destination.
        /// </summary>
        public string Classify(string p,out string reason)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                reason="";
                var ext=Path.GetExtension(p).ToLowerInvariant();
                if(SavedWebPage(p))
                {
                    reason="هذه صفحة ويب محفوظة، وليست ملف صورة. لحفظ صورة من المتصفح استخدم «حفظ الصورة باسم». تبقى الصفحة ومرفقاتها معًا في مكانها.";
                    return null;
                }
                if(!UnsafeExtension(ext))foreach(var c in Config.CustomRules)if(Config.Destinations.ContainsKey(c.Key)&&c.Value.Contains(ext))return c.Key;
                if(new[]{".jpg",".jpeg",".jfif",".jpe",".png",".gif",".webp",".bmp",".tif",".tiff",".heic",".avif",".svg"}.Contains(ext))return "الصور";
                if(new[]{".mp4",".mov",".mkv",".avi",".webm",".m4v"}.Contains(ext))return "الفيديوهات";
                if(new[]{".stl",".3mf",".step",".stp"}.Contains(ext))return "ملفات الطباعة";
                if(new[]{".mp3",".wav",".m4a",".aac",".flac",".ogg",".opus",".wma",".aiff",".aif"}.Contains(ext))return "الأصوات";
                if(new[]{".pdf",".doc",".docx",".xlsx",".xls",".ppt",".pptx",".txt",".csv",".rtf",".odt",".ods"}.Contains(ext))return "الملفات";
                if(ext==".url")
                {
                    try
                    {
                        if(new FileInfo(p).Length>1024*1024){reason="اختصار غير معتاد؛ يحتاج مراجعة.";return null;}
                        var target=ReadSharedLines(p).Select(l=>l.Trim()).FirstOrDefault(l=>l.StartsWith("URL=",StringComparison.OrdinalIgnoreCase));
                        if(target!=null)
                        {
                            var url=target.Substring(4).Trim();
                            var steam=Regex.IsMatch(url,@"^steam://rungameid/\d+(\?.*)?$",RegexOptions.IgnoreCase);
                            var epic=Regex.IsMatch(url,@"^com\.epicgames\.launcher://[a-zA-Z0-9_\-\./%]+(\?.*)?$",RegexOptions.IgnoreCase);
                            if(steam||epic)return "ألعاب";
                        }
                    }
                    catch{reason="تعذر قراءة اختصار الإنترنت؛ يحتاج مراجعة.";return null;}
                    reason="اختصار إنترنت يحتاج مراجعة الوجهة.";
                    return null;
                }
                // Executables, installers, scripts and shortcuts get a message that they stay in
                // place; every other unmatched extension gets the generic manual-choice message.
                reason=new[]{".exe",".msi",".dll",".bat",".cmd",".ps1",".lnk"}.Contains(ext)?"ملف تشغيل أو اختصار؛ يبقى بمكانه لحماية مسارات البرامج. يمكن إنشاء اختصار له داخل القسم.":"نوع غير مؤكد أو ملف مشروع؛ اختر التصنيف يدويًا إذا كان ملفًا مستقلًا.";
                return null;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Only .url files can be guarded: they count as guarded when missing, over 1 MB,
        /// unreadable, or when their URL= target is a file: URI into a protected folder or a
        /// reparse point. Any exception counts as guarded, and every other extension returns false.
        /// </summary>
        private bool ProtectedUrl(string p)
        {
            try
            {
                if(!Path.GetExtension(p).Equals(".url",StringComparison.OrdinalIgnoreCase))return false;
                if(!File.Exists(p)||new FileInfo(p).Length>1024*1024)return true;
                var target=ReadSharedLines(p).Select(l=>l.Trim()).FirstOrDefault(l=>l.StartsWith("URL=",StringComparison.OrdinalIgnoreCase));
                Uri link;
                return target!=null&&Uri.TryCreate(target.Substring(4).Trim(),UriKind.Absolute,out link)&&link.IsFile&&(Protected(link.LocalPath)||Disk.HasReparse(link.LocalPath));
            }
            catch{return true;}
        }
        /// <summary>
        /// Lazy iterator: the stream opens on first enumeration and closes as soon as enumeration
        /// stops, so FirstOrDefault releases the file right after the matching line. The share
        /// flags let it read while another process has the file open for writing or deleting.
        /// </summary>
        private static IEnumerable<string> ReadSharedLines(string p)
        {
            using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))
            using(var r=new StreamReader(f,Encoding.UTF8))
            {
                string l;
                while((l=r.ReadLine())!=null)yield return l;
            }
        }

        /// <summary>
        /// Runs on a timer thread. The busy flag drops overlapping ticks. If nextCheck has passed
        /// it reconciles first, and then, while enabled, it processes at most 8 candidates with the
        /// oldest Attempt first. Attempt is stamped before processing, so with 20 waiting files the
        /// next ticks move on to the others instead of retrying the same 8.
        /// </summary>
        private void Tick(object state)
        {
            if(Interlocked.Exchange(ref busy,1)!=0)return;
            try
            {
                var taken = false;
                try
                {
                    Monitor.Enter(Gate, ref taken);
                    if(disposed)return;
                    if(DateTime.UtcNow>=nextCheck)Reconcile();
                    if(Config.Enabled)foreach(var c in pending.Values.OrderBy(x=>x.Attempt).Take(8).ToList()){c.Attempt=DateTime.UtcNow;Process(c,false);}
                }
                finally
                {
                    if(taken) Monitor.Exit(Gate);
                }
            }
            catch(Exception ex)
            {
                // Any unexpected failure becomes the Health text instead of escaping the timer
                // callback.
                var taken = false;
                try
                {
                    Monitor.Enter(Gate, ref taken);
                    Health=ex.Message;Revision++;
                }
                finally
                {
                    if(taken) Monitor.Exit(Gate);
                }
            }
            finally
            {
                // busy is cleared before the wake is rearmed, and the timer is one-shot, so the
                // next Tick cannot start until this one has finished.
                Interlocked.Exchange(ref busy,0);
                var taken = false;
                try
                {
                    Monitor.Enter(Gate, ref taken);
                    ScheduleWake();
                }
                finally
                {
                    if(taken) Monitor.Exit(Gate);
                }
            }
        }

        /// <summary>
        /// Public wrapper that takes Gate. With immediate true the settle checks are skipped and
        /// I/O errors are rethrown to the caller instead of being retried later.
        /// </summary>
        public void Process(Candidate c,bool immediate)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                ProcessCore(c, immediate);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Candidates whose file is gone, forbidden or inside a destination are dropped from both
        /// pending and known. Hidden files and reparse points are waited on for 10 minutes after
        /// first being seen, then dropped.
        /// </summary>
        private void ProcessCore(Candidate c,bool immediate)
        {
            if(!File.Exists(c.Path)){pending.Remove(c.Path);known.Remove(c.Path);return;}
            if(Forbidden(c.Path)||DestinationPath(c.Path)){pending.Remove(c.Path);known.Remove(c.Path);return;}
            if(Disk.ReparseOrHidden(c.Path))
            {
                if((DateTime.UtcNow-c.Seen).TotalMinutes>10){pending.Remove(c.Path);known.Remove(c.Path);}
                return;
            }
            try
            {
                var info=new FileInfo(c.Path);
                if(!immediate)
                {
                    // Settle rule: any size change since the last look only records the new size
                    // and waits. For example, 10 MB then 12 MB means wait; at an unchanged 12 MB,
                    // 1200 ms must also have passed since the last change event and since the
                    // file's last write time.
                    if(info.Length!=c.Length){c.Length=info.Length;return;}
                    if((DateTime.UtcNow-c.Changed).TotalMilliseconds<1200||(DateTime.UtcNow-info.LastWriteTimeUtc).TotalMilliseconds<1200)return;
                }
                // Opening with FileShare.None fails with IOException while any other process still
                // has the file open, so a file still being written stays pending.
                using(var test=File.Open(c.Path,FileMode.Open,FileAccess.Read,FileShare.None)){}
                if(ProtectedUrl(c.Path)){pending.Remove(c.Path);return;}
                string reason;var category=Classify(c.Path,out reason);
                // Files that cannot be classified leave the queue as review entries; they stay in
                // known, so they are not queued again.
                if(category==null){Review(c.Path,reason);pending.Remove(c.Path);return;}
                Move(c.Path,category);
                Detected(c.Path,"تم النقل إلى «"+category+"»");
                pending.Remove(c.Path);
            }
            catch(IOException ex)
            {
                // In the background path a locked or vanishing file is retried on later ticks;
                // after 10 minutes since first seen it goes to review with the error text.
                if(immediate)throw;
                if(!File.Exists(c.Path))
                {
                    pending.Remove(c.Path);
                    known.Remove(c.Path);
                }
                else if((DateTime.UtcNow-c.Seen).TotalMinutes>10)
                {
                    Review(c.Path,"لم يكتمل النقل: "+ex.Message);
                    pending.Remove(c.Path);
                }
            }
            catch(Exception ex){Review(c.Path,"تعذر النقل: "+ex.Message);pending.Remove(c.Path);}
        }
        /// <summary>
        /// At most one open review per source: an existing review entry for the path means nothing
        /// new is added.
        /// </summary>
        private void Review(string p,string reason)
        {
            if(History.Any(e=>e.Source==p&&e.Status=="review"))return;
            Add(new Entry{Id=Guid.NewGuid().ToString("N"),Source=p,Status="review",Reason=reason,Time=DateTime.Now});
            Detected(p,"بانتظار قرارك: "+reason);
        }

        /// <summary>
        /// Automatic and review moves are limited to files directly inside a watched root.
        /// </summary>
        public Entry Move(string source,string category)
        {
            return MoveCore(source,category,false);
        }

        /// <summary>
        /// Validates, logs a "prepared" entry, moves, verifies and logs the result. desktopManual
        /// swaps the root check for "directly on the desktop" and allows .lnk files, whose target
        /// is checked by ShortcutCategory (an invalid shortcut throws). .url files may move despite
        /// being in the unsafe list, because ProtectedUrl has already screened them.
        /// </summary>
        private Entry MoveCore(string source,string category,bool desktopManual)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                source=Disk.Full(source);
                if(!Config.Destinations.ContainsKey(category)||
                   Forbidden(source)||DestinationPath(source)||Disk.ReparseOrHidden(source)||Temporary(source)||
                   !(desktopManual?OwnDesktopEntry(source):Config.Roots.Any(r=>string.Equals(Path.GetDirectoryName(source),r,StringComparison.OrdinalIgnoreCase))))
                    throw new IOException("الملف خارج نطاق النقل المسموح.");
                var destinationFolder=Config.Destinations[category];
                ValidateFolder(destinationFolder,false);
                if(!File.Exists(source))throw new IOException("الملف غير موجود.");
                if(ProtectedUrl(source))throw new IOException("الاختصار يشير إلى مجلد محمي.");
                if(WebCompanion(source))
                    throw new IOException("صفحة الويب مرتبطة بمجلد مرفقات؛ نتركهما معًا لحماية العرض.");
                var ext=Path.GetExtension(source).ToLowerInvariant();if(desktopManual&&ext==".lnk"){ShortcutCategory(source);}
                if(UnsafeExtension(ext)&&ext!=".url"&&!(desktopManual&&ext==".lnk"))throw new IOException("هذا النوع يبقى في مكانه. استخدم إنشاء اختصار للتطبيق أو اللعبة.");
                // Disk.Unique chooses the destination name, so an existing file in the category
                // folder is not overwritten.
                var e=new Entry{Id=Guid.NewGuid().ToString("N"),Source=source,Destination=Disk.Unique(Path.Combine(destinationFolder,Path.GetFileName(source))),Category=category,Status="prepared",Time=DateTime.Now};
                // The source stays open for the whole move: other processes cannot write to it
                // while it is hashed, and the Delete share lets the same-volume rename and the
                // final delete go ahead while the stream is still open.
                using(var original=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
                {
                    // The "prepared" record with the source hash is on disk before any file
                    // changes, so a crash leaves an entry that LoadJournal marks interrupted.
                    e.Hash=Disk.Hash(original);Add(e);
                    try
                    {
                        if(TestMode&&MoveFailureForTests)throw new IOException("Simulated move failure");
                        var moved=false;
                        if(!TestMode||!CopyInsteadOfRenameForTests)
                        {
                            // Same volume: a plain rename. If the rename throws and the
                            // destination does not exist, it falls back to copying; if the
                            // destination does exist, the error propagates instead of risking a
                            // second copy.
                            if(string.Equals(Path.GetPathRoot(source),Path.GetPathRoot(e.Destination),StringComparison.OrdinalIgnoreCase))
                            {
                                try{File.Move(source,e.Destination);moved=true;}
                                catch(IOException){if(File.Exists(e.Destination))throw;}
                            }
                        }
                        if(!moved)
                        {
                            // Copy path: copy to a .partial file named with the entry Id, check
                            // its hash, and only then rename it to the final name, so a
                            // half-written file never carries the final name. The source is hashed
                            // again through the held stream and deleted only if unchanged.
                            var temp=e.Destination+"."+e.Id+".partial";
                            try
                            {
                                File.Copy(source,temp,false);
                                if(Disk.Hash(temp)!=e.Hash)throw new IOException("التحقق من النسخة لم ينجح؛ الأصل محفوظ.");
                                File.Move(temp,e.Destination);
                            }
                            catch
                            {
                                Disk.DeleteSafe(temp);
                                throw;
                            }
                            original.Position=0;
                            if(Disk.Hash(original)!=e.Hash)throw new IOException("تغيّر المصدر؛ احتفظنا بالنسختين.");
                            Disk.DeleteSafe(source);
                        }
                        // Final check that the destination content still matches the hash recorded
                        // before the move.
                        if(Disk.Hash(e.Destination)!=e.Hash)throw new IOException("تحقق المحتوى يحتاج مراجعة.");
                        e.Status="moved";Append(e);
                    }
                    catch
                    {
                        // On any failure the entry is logged as interrupted and the exception is
                        // rethrown. Only the temporary .partial file is deleted, so both source
                        // and destination may remain.
                        e.Status="interrupted";e.Reason="افحص المصدر والوجهة؛ لا يتم حذف أي نسخة إضافية تلقائيًا.";Append(e);
                        throw;
                    }
                }
                // A successful move closes every open review for that source.
                foreach(var review in History.Where(r=>r.Source==source&&r.Status=="review").ToList())
                {
                    review.Status="resolved";Append(review);
                }
                return e;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Marks the entry kept and suppresses its source now; the journal line lets LoadJournal
        /// suppress it again after a restart.
        /// </summary>
        public void Dismiss(Entry e)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                e.Status="kept";suppressed.Add(e.Source);Append(e);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Only a "moved" entry can be undone, only when the original name is free and its folder
        /// still exists, and only if the destination still hashes to the value recorded at move
        /// time, so edits made after the move are never lost.
        /// </summary>
        public void Undo(Entry e)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(e.Status!="moved"||Forbidden(e.Source)||Forbidden(e.Destination)||Disk.ReparseOrHidden(e.Destination)||Disk.ReparseOrHidden(Path.GetDirectoryName(e.Source)))
                    throw new IOException("هذه العملية لا يمكن التراجع عنها تلقائيًا.");
                if(File.Exists(e.Source)||Directory.Exists(e.Source))throw new IOException("يوجد ملف بالاسم الأصلي؛ لن نستبدله.");
                if(!Directory.Exists(Path.GetDirectoryName(e.Source)))throw new IOException("المجلد الأصلي غير موجود.");
                using(var current=new FileStream(e.Destination,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
                {
                    if(Disk.Hash(current)!=e.Hash)throw new IOException("تغير الملف بعد النقل؛ أوقفنا التراجع لحماية التعديلات.");
                    // The source is suppressed before the file reappears there, so the watcher's
                    // Created event for the restored file does not queue it again.
                    e.Status="undoing";Append(e);
                    suppressed.Add(e.Source);
                    try
                    {
                        if(TestMode&&MoveFailureForTests)throw new IOException("Simulated undo failure");
                        var restored=false;
                        if(!TestMode||!CopyInsteadOfRenameForTests)
                        {
                            // Same steps as MoveCore in reverse: rename on the same volume,
                            // otherwise copy to a .partial next to the original, verify, rename,
                            // check the destination again, then delete it.
                            if(string.Equals(Path.GetPathRoot(e.Source),Path.GetPathRoot(e.Destination),StringComparison.OrdinalIgnoreCase))
                            {
                                try{File.Move(e.Destination,e.Source);restored=true;}
                                catch(IOException){if(File.Exists(e.Source))throw;}
                            }
                        }
                        if(!restored)
                        {
                            var temp=e.Source+"."+e.Id+".partial";
                            try
                            {
                                File.Copy(e.Destination,temp,false);
                                if(Disk.Hash(temp)!=e.Hash)throw new IOException("تعذر التحقق من النسخة المسترجعة.");
                                File.Move(temp,e.Source);
                            }
                            catch
                            {
                                Disk.DeleteSafe(temp);
                                throw;
                            }
                            current.Position=0;
                            if(Disk.Hash(current)!=e.Hash)throw new IOException("تغير الملف في الوجهة؛ احتفظنا بالنسختين.");
                            // The verification stream is closed before the destination is deleted.
                            current.Close();
                            Disk.DeleteSafe(e.Destination);
                        }
                        e.Status="undone";Append(e);
                    }
                    catch
                    {
                        e.Status="interrupted";Append(e);
                        throw;
                    }
                }
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Leaves the file in place and puts a shortcut into the apps or games category instead. A
        /// .lnk is copied once its expanded target is rooted, exists and is neither protected nor a
        /// reparse point; an .exe gets a new .lnk pointing to it, with its own folder as working
        /// directory. Non-I/O errors are wrapped in IOException, and the entry becomes "shortcut"
        /// with the link as Destination.
        /// </summary>
        public void CreateShortcut(Entry e,string category)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(category!="التطبيقات"&&category!="ألعاب")throw new IOException("اختر التطبيقات أو ألعاب.");
                if(Forbidden(e.Source)||Disk.ReparseOrHidden(e.Source)||!File.Exists(e.Source))throw new IOException("هذا العنصر مستثنى أو غير موجود.");
                var folder=Config.Destinations[category];ValidateFolder(folder,false);
                var ext=Path.GetExtension(e.Source).ToLowerInvariant();
                if(ext!=".exe"&&ext!=".lnk")throw new IOException("إنشاء الاختصار متاح لملفات exe وlnk فقط.");
                try
                {
                    if(ext==".lnk")
                    {
                        var target=ShellLinkFile.Read(e.Source).Target;
                        var path=string.IsNullOrEmpty(target)?"":Environment.ExpandEnvironmentVariables(target);
                        if(string.IsNullOrEmpty(path)||!Path.IsPathRooted(path)||Protected(path)||Disk.HasReparse(path)||
                           (!File.Exists(path)&&!Directory.Exists(path)))
                            throw new IOException("الاختصار يشير إلى مسار مستثنى أو غير واضح.");
                        var link=Disk.Unique(Path.Combine(folder,Path.GetFileName(e.Source)));
                        File.Copy(e.Source,link,false);
                        e.Destination=link;
                    }
                    else
                    {
                        var link=Disk.Unique(Path.Combine(folder,Path.GetFileNameWithoutExtension(e.Source)+".lnk"));
                        ShellLinkFile.Create(link,e.Source,Path.GetDirectoryName(e.Source),null,null);
                        e.Destination=link;
                    }
                }
                catch(IOException)
                {
                    throw;
                }
                catch(Exception ex)
                {
                    throw new IOException("تعذر إنشاء الاختصار: "+ex.Message,ex);
                }
                e.Status="shortcut";e.Category=category;Append(e);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// disposed is set under Gate, so callbacks already queued return when they get the lock;
        /// ScheduleWake also checks it before touching the timer.
        /// </summary>
        public void Dispose(){
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                disposed = true;
                if(timer!=null){timer.Dispose();timer=null;}
                foreach(var w in watchers)w.Dispose();watchers.Clear();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Built-in names in their fixed order, followed by custom category names.
        /// </summary>
        public string[] AllCategories()
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                return Categories.Concat(Config.Destinations.Keys.Where(x=>!Categories.Contains(x))).ToArray();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Executables, scripts, shortcuts, system or configuration files and partial-download
        /// extensions: ParseExtensions refuses them in custom rules, Classify skips custom rules
        /// for them, and MoveCore refuses to move them except for .url and desktop .lnk.
        /// </summary>
        public static bool UnsafeExtension(string ext){return new[]{".exe",".msi",".dll",".bat",".cmd",".ps1",".lnk",".url",".sys",".ini",".ico",".com",".scr",".cpl",".ocx",".vbs",".vbe",".js",".jse",".wsf",".wsh",".reg",".drv",".tmp",".part",".partial",".crdownload",".download",".opdownload"}.Contains(ext);}
        /// <summary>
        /// Splits on whitespace, commas, semicolons and the Arabic comma, lowercases, strips a
        /// leading "*" and adds a missing dot. For example "PNG, *.jpg;pdf pdf" gives .png, .jpg
        /// and .pdf. "tar.gz" becomes ".tar.gz", fails the pattern and throws, and an empty result
        /// also throws.
        /// </summary>
        public static List<string> ParseExtensions(string text)
        {
            var r=new List<string>();
            foreach(var p in Regex.Split(text??"",@"[\s,;،]+"))
            {
                if(string.IsNullOrWhiteSpace(p))continue;
                var v=p.Trim().ToLowerInvariant();if(v.StartsWith("*.")) v=v.Substring(1);
                if(!v.StartsWith(".")) v="."+v;
                if(!Regex.IsMatch(v,@"^\.[a-z0-9]{1,16}$"))throw new IOException("صيغة غير صالحة: "+p+". مثال: png, jpg, pdf");
                if(UnsafeExtension(v))throw new IOException("الصيغة "+v+" خاصة بالتشغيل أو النظام أو الملفات المؤقتة؛ لا نسمح بنقلها تلقائيًا.");
                if(!r.Contains(v))r.Add(v);
            }
            if(r.Count==0)throw new IOException("أضف صيغة واحدة على الأقل، مثل png أو pdf.");
            return r;
        }
        /// <summary>
        /// previous null creates a category; otherwise only a custom category may be edited or
        /// renamed. The name must be 1 to 40 valid file-name characters and unused
        /// (case-insensitive), the folder must be independent of other destinations, and no
        /// extension may already belong to another custom category.
        /// </summary>
        public void SaveCategory(string previous,string name,string path,string extensions)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                name=(name??"").Trim();path=Disk.Full(path);
                if(name.Length==0||name.Length>40||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new IOException("اكتب اسمًا من 1 إلى 40 حرفًا، بدون رموز المسارات.");
                if(previous!=null&&!Config.CustomRules.ContainsKey(previous))throw new IOException("يمكن تعديل صيغ الأقسام المخصصة فقط.");
                if(Config.Destinations.Keys.Any(k=>!string.Equals(k,previous,StringComparison.Ordinal)&&string.Equals(k,name,StringComparison.OrdinalIgnoreCase)))throw new IOException("هذا الاسم مستخدم؛ اختر اسمًا آخر.");
                var exts=ParseExtensions(extensions);
                ValidateFolder(path,false);
                if(Config.Destinations.Any(x=>x.Key!=previous&&(Disk.Under(path,x.Value)||Disk.Under(x.Value,path))))throw new IOException("اختر وجهة مستقلة عن الأقسام الأخرى.");
                foreach(var existing in Config.CustomRules.Where(r=>r.Key!=previous))
                {
                    var conflict=existing.Value.FirstOrDefault(exts.Contains);
                    if(conflict!=null)throw new IOException("الصيغة "+conflict+" مرتبطة بالقسم «"+existing.Key+"». عدّل القسم الآخر أولًا.");
                }
                // Shallow copies of the three maps let a failed Save put the in-memory settings
                // back exactly as they were.
                var oldDestinations=new Dictionary<string,string>(Config.Destinations);
                var oldRules=new Dictionary<string,List<string>>(Config.CustomRules);
                var oldIcons=new Dictionary<string,string>(Config.Icons);
                if(previous!=null)
                {
                    Config.Destinations.Remove(previous);Config.CustomRules.Remove(previous);
                    string oldPreview;
                    if(Config.Icons.TryGetValue(previous,out oldPreview))
                    {
                        Config.Icons.Remove(previous);
                        // One Windows folder has one persisted icon. If a category only changes name while
                        // keeping its folder, move that icon ownership; never apply one image to two folders.
                        if(string.Equals(path,oldDestinations[previous],StringComparison.OrdinalIgnoreCase))
                            Config.Icons[name]=oldPreview;
                    }
                }
                Config.Destinations[name]=path;Config.CustomRules[name]=exts;
                try
                {
                    Save();
                }
                catch
                {
                    Config.Destinations=oldDestinations;Config.CustomRules=oldRules;Config.Icons=oldIcons;
                    throw;
                }
                Revision++;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Only custom categories can be removed. The folder, its files, its desktop.ini and any
        /// IconBackups record are left untouched; a failed Save puts back the previous maps.
        /// </summary>
        public void RemoveCategory(string name)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(!Config.CustomRules.ContainsKey(name))throw new IOException("الأقسام الأساسية لا تُزال.");
                var oldDestinations=new Dictionary<string,string>(Config.Destinations);
                var oldRules=new Dictionary<string,List<string>>(Config.CustomRules);
                var oldIcons=new Dictionary<string,string>(Config.Icons);
                Config.Destinations.Remove(name);Config.CustomRules.Remove(name);Config.Icons.Remove(name);
                try
                {
                    Save();
                }
                catch
                {
                    Config.Destinations=oldDestinations;Config.CustomRules=oldRules;Config.Icons=oldIcons;
                    throw;
                }
                Revision++;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Each setter changes one option, saves, and restores the old value in memory if saving
        /// fails, so memory never shows an option that was not saved; the language must be "ar" or
        /// "en".
        /// </summary>
        public void SetTheme(bool dark){var taken = false;try{Monitor.Enter(Gate, ref taken);var old=Config.DarkMode;Config.DarkMode=dark;try{Save();}catch{Config.DarkMode=old;throw;}Revision++;}finally{if(taken) Monitor.Exit(Gate);} }
        public void SetAnimationsDisabled(bool disabled){var taken = false;try{Monitor.Enter(Gate, ref taken);var old=Config.DisableAnimations;Config.DisableAnimations=disabled;try{Save();}catch{Config.DisableAnimations=old;throw;}Revision++;}finally{if(taken) Monitor.Exit(Gate);} }
        public void SetLanguage(string language){var taken = false;try{Monitor.Enter(Gate, ref taken);if(language!="ar"&&language!="en")throw new IOException("Unsupported language");var old=Config.Language;Config.Language=language;try{Save();}catch{Config.Language=old;throw;}Revision++;}finally{if(taken) Monitor.Exit(Gate);} }

        public void SetFolderIcon(string category,string image)
        {
            SetFolderIconCore(category,image,false);
        }
        public void SetWindowsFolderIcon(string category){SetFolderIconCore(category,null,true);}
        /// <summary>
        /// Applies a folder icon to a category's destination. A private PNG (and for custom images
        /// an .ico) is made under data\icons with a random token. The folder's original desktop.ini
        /// state and attributes are backed up only the first time the folder is customized, so
        /// later changes always keep the pre-app original. Then the icon is installed, the
        /// IconResource line rewritten, and the settings saved.
        /// </summary>
        private void SetFolderIconCore(string category,string image,bool native)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(!Config.Destinations.ContainsKey(category))throw new IOException("القسم غير موجود.");
                var folder=Config.Destinations[category];ValidateFolder(folder,false);
                if(!native&&(Protected(image)||Disk.HasReparse(image)))throw new IOException("الصورة في مسار مستثنى أو رابط؛ اختر صورة أخرى.");
                var dataIcons=Path.Combine(data,"icons");Directory.CreateDirectory(dataIcons);
                var token=Guid.NewGuid().ToString("N");
                var png=Path.Combine(dataIcons,token+".png");var icon=Path.Combine(dataIcons,token+".ico");
                if(native)File.WriteAllBytes(png,WindowsFolderIcon.Png());else IconFiles.Convert(image,png,icon);
                var ini=Path.Combine(folder,"desktop.ini");if(File.Exists(ini)&&Disk.HasReparse(ini))throw new IOException("ملف تخصيص المجلد رابط؛ لم نعدّله.");
                var old=File.Exists(ini)?File.ReadAllText(ini):"";
                var key=Disk.Full(folder);
                IconBackup backup;
                // The backup is saved before desktop.ini is touched, so the original state is kept
                // even if the write below fails.
                if(!Config.IconBackups.TryGetValue(key,out backup))
                {
                    backup=new IconBackup{HadIni=File.Exists(ini),IconLines=IconFiles.GetLines(old),
                        FolderAttributes=(int)File.GetAttributes(folder),
                        IniAttributes=File.Exists(ini)?(int)File.GetAttributes(ini):0};
                    Config.IconBackups[key]=backup;Save();
                }
                // Custom icons are copied into the folder as a hidden system file with a tokened
                // name, and desktop.ini refers to it by file name only, e.g.
                // "IconResource=cyvebex-icon-<token>.ico,0"; the native choice uses the Windows
                // resource path and index instead.
                var installed=native?null:Path.Combine(folder,"cyvebex-icon-"+token+".ico");
                if(!native)
                {
                    File.Copy(icon,installed,false);
                    File.SetAttributes(installed,FileAttributes.Hidden|FileAttributes.System);
                }
                try
                {
                    var nativeLocation=native?WindowsFolderIcon.Location():null;
                    IconFiles.WriteIni(ini,IconFiles.Replace(old,new[]{
                        "IconResource="+(native?nativeLocation.Path+","+nativeLocation.Index:Path.GetFileName(installed)+",0")}));
                    // Windows reads a folder's desktop.ini only when the folder has the read-only
                    // or system attribute, so read-only is added.
                    File.SetAttributes(folder,File.GetAttributes(folder)|FileAttributes.ReadOnly);
                    IconFiles.ApplyShellIcon(folder,native?nativeLocation.Path:installed,native?nativeLocation.Index:0);
                    backup.InstalledIcon=installed;
                    Config.Icons[category]=png;
                    Config.NativeIcons.Remove(category);
                    if(native)Config.NativeIcons.Add(category);
                    Config.IconTheme="custom";Config.IconThemeInitialized=true;
                    Save();
                    IconFiles.Notify(folder);
                    Revision++;
                }
                catch
                {
                    // Failure handling: desktop.ini is deleted if the folder had none when first
                    // backed up, or otherwise rewritten with the text read above; the installed
                    // icon copy is removed. The private PNG stays, and ApplyIconTransaction's
                    // cleanup handles it.
                    if(!backup.HadIni)
                        try{if(File.Exists(ini)){File.SetAttributes(ini,FileAttributes.Normal);File.Delete(ini);}}catch{}
                    else IconFiles.WriteIni(ini,old);
                    if(installed!=null)
                        try{if(File.Exists(installed)){File.SetAttributes(installed,FileAttributes.Normal);File.Delete(installed);}}catch{}
                    throw;
                }
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Despite the name, this does not replay the backup: it applies the Windows folder icon as
        /// a new choice, inside a transaction that sets the theme to custom.
        /// </summary>
        public void RestoreFolderIcon(string category)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                // Restoring a folder icon is a new Windows icon choice applied as one transaction.
                ApplyIconTransaction(new[]{category},()=>SetWindowsFolderIcon(category),"custom");
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// The icon at the given index of the expanded resource file is extracted to a temporary
        /// PNG in the data folder and applied like a user image; the temporary file is deleted
        /// whether or not that succeeds, since SetFolderIconCore makes its own private copy.
        /// </summary>
        public void SelectWindowsIcon(string category,string resource,int index)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(!Config.Destinations.ContainsKey(category))throw new IOException("القسم غير موجود.");
                var folder=Config.Destinations[category];ValidateFolder(folder,false);
                var expanded=Disk.Full(Environment.ExpandEnvironmentVariables(resource));
                if(Protected(expanded)||Disk.HasReparse(expanded))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                var png=WindowsIconPicker.Extract(expanded,index);
                var temp=Path.Combine(data,"windows-icon-"+Guid.NewGuid().ToString("N")+".png");
                try
                {
                    File.WriteAllBytes(temp,png);
                    ApplyIconTransaction(new[]{category},()=>SetFolderIcon(category,temp),"custom");
                }
                finally{if(File.Exists(temp))File.Delete(temp);}
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        public void SaveSortOptions(bool folders,bool programs)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Config.SortFolders=folders;Config.SortPrograms=programs;
                Save();Revision++;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Replaces the whole list with normalized, case-insensitively distinct paths.
        /// </summary>
        public void SaveSortExclusions(IEnumerable<string> paths)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                Config.SortExclusions=paths.Select(Disk.Full).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                Save();Revision++;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        private bool SortExcluded(string p)
        {
            return Config.SortExclusions.Any(x=>Disk.Under(p,x));
        }
        /// <summary>
        /// Checks a shortcut before it is moved or trusted. The expanded target must be rooted,
        /// exist, and be neither protected nor a reparse point; the working directory and icon
        /// path, when set, must be absolute. On any failure it throws IOException with the reason,
        /// otherwise it returns games or apps by matching GameName on the shortcut path and target
        /// together, so it never returns null.
        /// </summary>
        private string ShortcutCategory(string path)
        {
            var link=ShellLinkFile.Read(path);
            var target=Environment.ExpandEnvironmentVariables(link.Target);
            var work=link.WorkingDirectory;
            var icon=link.IconPath;
            if(string.IsNullOrWhiteSpace(target)||!Path.IsPathRooted(target)||Protected(target)||Disk.HasReparse(target)||
               (!File.Exists(target)&&!Directory.Exists(target)))
                throw new IOException("اختصار غير مؤكد أو معطّل؛ بقي في مكانه.");
            if(!string.IsNullOrWhiteSpace(work)&&!Path.IsPathRooted(Environment.ExpandEnvironmentVariables(work)))
                throw new IOException("اختصار يعتمد على مسار نسبي؛ بقي في مكانه.");
            var expandedIcon=Environment.ExpandEnvironmentVariables((icon??"").Trim('"'));
            if(expandedIcon.Length>0&&!Path.IsPathRooted(expandedIcon))
                throw new IOException("اختصار يعتمد على مسار نسبي؛ بقي في مكانه.");
            return GameName(path+" "+target)?"ألعاب":"التطبيقات";
        }
        /// <summary>
        /// Case-insensitive keyword match anywhere in the text; for example
        /// "C:\Games\Minecraft\launcher.exe" matches, so its shortcut goes to the games category.
        /// </summary>
        private static bool GameName(string text)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text,@"steam|epic.?games|ubisoft|battle\.net|rockstar|fivem|fortnite|gta[v5]?|grand.?theft|call.of.duty|minecraft|artcraft|black.ops",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// True only for items directly on DesktopPath, not in its subfolders.
        /// </summary>
        private bool OwnDesktopEntry(string path)
        {
            return string.Equals(Path.GetDirectoryName(Disk.Full(path)),Disk.Full(DesktopPath),StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Desktop entries eligible for organizing; besides the usual filters, a folder that
        /// contains any category destination is left out, so a layout folder is never linked into
        /// its own children.
        /// </summary>
        private bool SortCandidate(string path)
        {
            if(!OwnDesktopEntry(path)||Forbidden(path)||DestinationPath(path)||Temporary(path)||Disk.ReparseOrHidden(path))return false;
            // Keep generic desktop containers out of the result grid.
            if(string.Equals(Disk.Full(path),Disk.Full(Path.Combine(DesktopPath,"سطح المكتب")),StringComparison.OrdinalIgnoreCase)||
               (!string.IsNullOrEmpty(Config.DestinationContainer)&&
                string.Equals(Disk.Full(path),Disk.Full(Config.DestinationContainer),StringComparison.OrdinalIgnoreCase)))return false;
            if(Config.Destinations.Values.Any(d=>Disk.Under(d,path)))return false;
            return File.Exists(path)||Directory.Exists(path);
        }
        /// <summary>
        /// Starts every item as "keep" with a generic reason and fills in a plan by type. Length,
        /// Modified and Attributes are recorded so OrganizeDesktop can tell whether the item
        /// changed after the preview.
        /// </summary>
        private SortItem DescribeSort(string path,string monitor)
        {
            var item=new SortItem{
                Path=Disk.Full(path),Monitor=monitor,Action="keep",Reason="نوع غير مؤكد أو ملف مرتبط؛ بقي في مكانه.",
                Excluded=SortExcluded(path),Attributes=(int)File.GetAttributes(path)
            };
            // Folders are never moved; when folder sorting is on they get a "folder-access" link
            // in the documents category.
            if(Directory.Exists(path))
            {
                if(Config.SortFolders)
                {
                    item.Category="الملفات";item.Action="folder-access";item.Reason="وصول للمجلد مع حفظ مساره الأصلي";
                }
                else item.Reason="ترتيب المجلدات متوقف";
                return item;
            }
            var info=new FileInfo(path);item.Length=info.Length;item.Modified=info.LastWriteTimeUtc.Ticks;
            var ext=info.Extension.ToLowerInvariant();
            if(ext==".lnk")
            {
                if(!Config.SortPrograms){item.Reason="ترتيب التطبيقات والألعاب متوقف";return item;}
                try{item.Category=ShortcutCategory(path);item.Action="move-shortcut";item.Reason="نقل الاختصار فقط مع حفظ بياناته";}
                catch(IOException ex){item.Reason=ex.Message;}
                return item;
            }
            // Executables stay in place and get an "app-access" shortcut, classified by GameName
            // on the file path alone.
            if(ext==".exe")
            {
                if(Config.SortPrograms)
                {
                    item.Action="app-access";
                    item.Category=GameName(path)?"ألعاب":"التطبيقات";
                    item.Reason="إنشاء اختصار مع حفظ ملف التشغيل ومساره";
                }
                else item.Reason="ترتيب التطبيقات والألعاب متوقف";
                return item;
            }
            // Guarded internet shortcuts keep the default "keep" plan.
            if(ProtectedUrl(path))return item;
            string reason;item.Category=Classify(path,out reason);
            // Games-category results from Classify (launcher .url files) are moved only when
            // program sorting is on; otherwise the item is kept and Classify's reason, if any, is
            // shown.
            if(item.Category!=null&&(item.Category!="ألعاب"||Config.SortPrograms)){item.Action="move";item.Reason="نقل الملف إلى قسمه";}
            else{item.Category=null;if(!string.IsNullOrEmpty(reason))item.Reason=reason;}
            return item;
        }
        /// <summary>
        /// Builds the plan for desktop items. With a monitor chosen, the snapshot must list it,
        /// auto-arrange must be off when there are several monitors, and only items whose icon the
        /// snapshot places on that monitor are included; items missing from the snapshot get a null
        /// screen and drop out. Items that fail to describe are skipped, and the result is sorted
        /// by Name.
        /// </summary>
        public List<SortItem> PreviewDesktop(DesktopSnapshot snapshot,string monitor)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(monitor!=null&&(snapshot==null||!snapshot.Monitors.Any(x=>x.Id==monitor)))throw new IOException("الشاشة المختارة غير متصلة. حدّث المعاينة.");
                if(monitor!=null&&snapshot.AutoArrange&&snapshot.Monitors.Count>1)
                    throw new IOException("لترتيب شاشة واحدة مع إبقاء الأخرى كما هي، عطّل «ترتيب تلقائي للأيقونات» من عرض سطح المكتب ثم حدّث المعاينة.");
                // Several icons with the same normalized path collapse to the first one's monitor.
                var icons=snapshot==null?new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase):snapshot.Icons.GroupBy(i=>Disk.Full(i.Path),StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First().Monitor,StringComparer.OrdinalIgnoreCase);
                var planned=new List<SortItem>();
                foreach(var path in Directory.EnumerateFileSystemEntries(DesktopPath))
                {
                    if(!SortCandidate(path))continue;
                    string screen;
                    icons.TryGetValue(Disk.Full(path),out screen);
                    if(monitor!=null&&screen!=monitor)continue;
                    try{planned.Add(DescribeSort(path,screen));}
                    catch(IOException){}
                    catch(UnauthorizedAccessException){}
                }
                return planned.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// The stored plan is never trusted: a fresh preview is made under the lock, and an item
        /// runs only if it still exists, is not excluded, is not "keep", and has the same action,
        /// category, size, modification time and attributes. Everything else counts as skipped, and
        /// per-item errors are collected while the others go on.
        /// </summary>
        public SortResult OrganizeDesktop(IEnumerable<SortItem> planned,string monitor,DesktopSnapshot current)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                var fresh=PreviewDesktop(current,monitor).ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);
                var result=new SortResult();
                foreach(var item in planned)
                {
                    SortItem live;
                    if(!fresh.TryGetValue(item.Path,out live)||live.Excluded||item.Excluded||live.Action=="keep"||live.Action!=item.Action||live.Category!=item.Category||
                       live.Length!=item.Length||live.Modified!=item.Modified||live.Attributes!=item.Attributes)
                    {result.Skipped++;continue;}
                    try
                    {
                        if(live.Action=="folder-access"||live.Action=="app-access")CreateDesktopAccess(live);
                        else MoveCore(live.Path,live.Category,true);
                        result.Completed++;
                    }
                    catch(Exception ex){result.Errors.Add(live.Name+": "+ex.Message);result.Skipped++;}
                }
                return result;
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Creates a folder link or program shortcut in the category folder and hides the original
        /// instead of moving it. The "prepared" entry is logged first. For programs the executable
        /// is hashed, then the unique link name is claimed with CreateNew before the shortcut is
        /// written, and the link's own hash is stored for UndoDesktopAccess.
        /// </summary>
        private void CreateDesktopAccess(SortItem item)
        {
            if(!SortCandidate(item.Path)||SortExcluded(item.Path))throw new IOException("هذا العنصر مستثنى أو غير موجود.");
            var folder=Config.Destinations[item.Category];ValidateFolder(folder,false);
            var e=new Entry{Id=Guid.NewGuid().ToString("N"),Source=item.Path,Category=item.Category,
                Status="prepared",Time=DateTime.Now,OriginalAttributes=(int)File.GetAttributes(item.Path),
                AccessKind=item.Action};
            e.Destination=Disk.Unique(Path.Combine(folder,item.Name+(item.Action=="app-access"?".lnk":"")));
            Add(e);
            var created=false;
            try
            {
                if(item.Action=="folder-access")
                {
                    DirectoryAccess.Create(e.Destination,item.Path);created=true;
                }
                else
                {
                    using(var original=new FileStream(item.Path,FileMode.Open,FileAccess.Read,FileShare.Read))
                    {
                        e.Hash=Disk.Hash(original);
                        // Claim the unique link first so concurrent organizers cannot select the same
                        // destination and overwrite each other's shortcut.
                        using(var claim=File.Open(e.Destination,FileMode.CreateNew,FileAccess.Write)){}
                        created=true;
                        ShellLinkFile.Create(e.Destination,item.Path,Path.GetDirectoryName(item.Path),null,null);
                    }
                }
                if(item.Action=="app-access")e.AccessHash=Disk.Hash(e.Destination);
                // Hidden is added on top of the original attributes, which are kept in the entry
                // so undo can tell whether the item was already hidden.
                File.SetAttributes(item.Path,(FileAttributes)(e.OriginalAttributes|(int)FileAttributes.Hidden));
                e.Status="access";Append(e);IconFiles.Notify(DesktopPath);
            }
            catch
            {
                // On failure the original attributes are restored and only a link this call
                // created is removed; cleanup errors are ignored, so the "interrupted" record is
                // still written before the rethrow.
                try
                {
                    File.SetAttributes(item.Path,(FileAttributes)e.OriginalAttributes);
                    if(created&&item.Action=="folder-access"&&Directory.Exists(e.Destination))DirectoryAccess.Remove(e.Destination,item.Path);
                    else if(created&&File.Exists(e.Destination))File.Delete(e.Destination);
                }
                catch{}
                e.Status="interrupted";e.Reason="تعذر إكمال وصول العنصر؛ بقي مساره الأصلي محفوظًا.";Append(e);
                throw;
            }
        }
        /// <summary>
        /// Undoes only an "access" entry whose source is still a visible, non-excluded item on the
        /// desktop and whose link still lies directly in a current category folder. A program
        /// shortcut must still have its recorded hash, a valid target and that target equal to the
        /// source before it is deleted.
        /// </summary>
        public void UndoDesktopAccess(Entry entry)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(entry.Status!="access"||!OwnDesktopEntry(entry.Source)||Protected(entry.Source)||SortExcluded(entry.Source)||
                   ((!Directory.Exists(entry.Source))&&(!File.Exists(entry.Source)))||Disk.HasReparse(entry.Source))throw new IOException("هذه العملية لا يمكن التراجع عنها تلقائيًا.");
                if(!Config.Destinations.Values.Any(d=>string.Equals(Disk.Full(Path.GetDirectoryName(entry.Destination)),Disk.Full(d),StringComparison.OrdinalIgnoreCase)))throw new IOException("تغيرت وجهة القسم؛ راجع رابط العنصر.");
                if(entry.AccessKind=="folder-access")
                    DirectoryAccess.Remove(entry.Destination,entry.Source);
                else
                {
                    if(!File.Exists(entry.Destination)||Disk.HasReparse(entry.Destination)||
                       Disk.Hash(entry.Destination)!=entry.AccessHash||ShortcutCategory(entry.Destination)==null||
                       !string.Equals(ShellLinkFile.Read(entry.Destination).Target,entry.Source,StringComparison.OrdinalIgnoreCase))
                        throw new IOException("تغيّر الاختصار؛ أوقفنا التراجع.");
                    File.Delete(entry.Destination);
                }
                // Only Hidden is cleared, and only if the item was not hidden originally; other
                // attribute changes made since then are kept.
                var restored=File.GetAttributes(entry.Source);
                if((entry.OriginalAttributes&(int)FileAttributes.Hidden)==0)restored&=~FileAttributes.Hidden;
                File.SetAttributes(entry.Source,restored);
                entry.Status="undone";Append(entry);IconFiles.Notify(DesktopPath);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// "desktop" when every built-in destination is Desktop\&lt;name&gt;, "nested" when each is
        /// &lt;container&gt;\&lt;name&gt;, otherwise "custom". For example, after one built-in
        /// folder is moved with SetDestination the result is "custom". Custom categories are
        /// ignored.
        /// </summary>
        public string DetectDestinationLayout(string testDesktop=null)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(testDesktop!=null&&!TestMode)throw new InvalidOperationException();
                var desktop=testDesktop??DesktopPath;
                if(Categories.All(c=>string.Equals(Disk.Full(Config.Destinations[c]),Disk.Full(Path.Combine(desktop,c)),StringComparison.OrdinalIgnoreCase)))
                    return "desktop";
                var container=Config.DestinationContainer??Path.Combine(desktop,"سطح المكتب");
                return Categories.All(c=>string.Equals(Disk.Full(Config.Destinations[c]),Disk.Full(Path.Combine(container,c)),StringComparison.OrdinalIgnoreCase))?"nested":"custom";
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Moves all built-in destinations under one parent, the desktop or a container. Each new
        /// folder is checked first (not forbidden, not a reparse point or file, not containing a
        /// root, independent of custom destinations), then created and validated. Files in the old
        /// folders stay where they are, and folders created here remain even if a later step fails.
        /// </summary>
        public void SetDestinationLayout(bool direct,string container,string bundle,string testDesktop=null)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(testDesktop!=null&&!TestMode)throw new InvalidOperationException();
                var desktop=testDesktop??DesktopPath;
                var parent=Disk.Full(direct?desktop:container);
                if(Forbidden(parent)||!Directory.Exists(parent)||Disk.ReparseOrHidden(parent))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                var destinations=Categories.ToDictionary(c=>c,c=>Path.Combine(parent,c));
                foreach(var folder in destinations.Values)
                {
                    if(Forbidden(folder)||Disk.HasReparse(folder)||File.Exists(folder))
                        throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                    if(Config.Roots.Any(r=>Disk.Under(r,folder)))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                    if(Config.Destinations.Any(d=>!Categories.Contains(d.Key)&&(Disk.Under(folder,d.Value)||Disk.Under(d.Value,folder))))
                        throw new IOException("اختر وجهة مستقلة عن الأقسام الأخرى.");
                    if(Directory.Exists(folder))ValidateFolder(folder,false);
                }
                // Only categories whose folder actually changes get their icon applied again.
                var changed=Categories.Where(c=>!string.Equals(Disk.Full(Config.Destinations[c]),Disk.Full(destinations[c]),StringComparison.OrdinalIgnoreCase)).ToArray();
                var old=new Dictionary<string,string>(Config.Destinations);
                var previews=new Dictionary<string,string>(Config.Icons);
                var native=new List<string>(Config.NativeIcons);
                var oldLayout=Config.DestinationLayout;
                var oldContainer=Config.DestinationContainer;
                var oldTheme=Config.IconTheme;
                foreach(var folder in destinations.Values)
                {
                    Directory.CreateDirectory(folder);
                    ValidateFolder(folder,false);
                }
                try
                {
                    // Transfer icons to the destinations selected by the new layout, not to the old
                    // paths that are being replaced.
                    foreach(var pair in destinations)Config.Destinations[pair.Key]=pair.Value;
                    Config.DestinationLayout=direct?"desktop":"nested";
                    if(!direct)Config.DestinationContainer=parent;
                    if(changed.Length>0)
                        ApplyIconTransaction(changed,()=>{
                            var count=0;
                            foreach(var category in changed)
                            {
                                // Each changed folder gets the same style as before: Windows icon
                                // for native choices or the "windows" theme, else its saved
                                // preview image if it still exists, else the old theme's image,
                                // with "classic" used when the old theme id is not a known theme.
                                if(native.Contains(category)||oldTheme=="windows")SetWindowsFolderIcon(category);
                                else{string preview;if(previews.TryGetValue(category,out preview)&&File.Exists(preview))SetFolderIcon(category,preview);
                                    else SetFolderIcon(category,IconThemes.Image(bundle,IconThemes.All.Any(t=>t.Id==oldTheme)?oldTheme:"classic",category));}
                                if(TestMode&&LayoutFailureAfterForTests>0&&++count==LayoutFailureAfterForTests)
                                    throw new IOException("Simulated layout icon failure");
                            }
                        },oldTheme);
                    else Save();
                    Revision++;
                }
                catch
                {
                    // On failure the destinations, layout and container are restored and saved;
                    // ApplyIconTransaction has already rolled back the icons before this catch
                    // runs.
                    Config.Destinations=old;Config.DestinationLayout=oldLayout;Config.DestinationContainer=oldContainer;Save();
                    throw;
                }
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Recreates only the built-in folders that still follow the layout path; a destination set
        /// by the user elsewhere is left alone, even when missing.
        /// </summary>
        public void EnsureDefaultFolders(string testDesktop=null)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(testDesktop!=null&&!TestMode)throw new InvalidOperationException();
                var desktop=testDesktop??DesktopPath;
                var nestedParent=Config.DestinationLayout=="desktop"
                    ? desktop
                    : (Config.DestinationContainer??Path.Combine(desktop,"سطح المكتب"));
                foreach(var category in Categories)
                {
                    var destination=Config.Destinations[category];
                    // Custom destinations remain user-owned; only layout-owned category folders are recreated.
                    if(!string.Equals(Disk.Full(destination),Disk.Full(Path.Combine(nestedParent,category)),StringComparison.OrdinalIgnoreCase))continue;
                    if(Forbidden(destination)||Disk.HasReparse(destination))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                    Directory.CreateDirectory(destination);ValidateFolder(destination,false);
                }
                Save();
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }

        /// <summary>
        /// Runs only until the initialized flag is set. Existing icons or backups mark the theme as
        /// custom without touching any folder; otherwise the classic theme is applied to every
        /// built-in folder.
        /// </summary>
        public void InitializeIconThemes(string bundle)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(Config.IconThemeInitialized)return;
                if(Config.Icons.Count>0||Config.IconBackups.Count>0)
                {
                    Config.IconTheme="custom";Config.IconThemeInitialized=true;Save();return;
                }
                ApplyIconTheme(bundle,"classic");
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Applies one theme to all built-in categories as a single transaction; the id "windows"
        /// uses the native folder icon instead of a bundle image.
        /// </summary>
        public void ApplyIconTheme(string bundle,string id)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                IconThemes.Validate(bundle,id);
                ApplyIconTransaction(Categories,()=>{
                    var count=0;
                    foreach(var category in Categories)
                    {
                        if(id=="windows")SetWindowsFolderIcon(category);
                        else SetFolderIcon(category,IconThemes.Image(bundle,id,category));
                        if(TestMode&&ThemeApplyFailureAfterForTests>0&&++count==ThemeApplyFailureAfterForTests)
                            throw new IOException("Simulated theme write failure");
                    }
                },id);
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Lets any category, including a custom one, use the image a theme has for one of the
        /// built-in categories; the theme then becomes custom.
        /// </summary>
        public void SelectThemeIcon(string category,string bundle,string id,string sourceCategory)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                if(!Config.Destinations.ContainsKey(category)||!Categories.Contains(sourceCategory))throw new IOException("القسم غير موجود.");
                IconThemes.Validate(bundle,id);
                ApplyIconTransaction(new[]{category},()=>{
                    if(id=="windows")SetWindowsFolderIcon(category);
                    else SetFolderIcon(category,IconThemes.Image(bundle,id,sourceCategory));
                },"custom");
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Runs apply as all-or-nothing over the given categories' folders. Each category must own
        /// a distinct folder, so two categories sharing one folder throw before anything changes.
        /// Every folder and its desktop.ini are checked up front, and a snapshot of each folder is
        /// taken before any change. Nested SetFolderIcon calls save as they go, and a failure
        /// restores every snapshot and the icon settings.
        /// </summary>
        private void ApplyIconTransaction(string[] categories,Action apply,string selectedTheme)
        {
            var taken = false;
            try
            {
                Monitor.Enter(Gate, ref taken);
                var distinct=categories.Select(c=>Config.Destinations[c]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if(distinct.Count!=categories.Length)throw new IOException("اختر وجهة مستقلة عن الأقسام الأخرى.");
                foreach(var folder in distinct)
                {
                    if(Forbidden(folder))throw new IOException("هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.");
                    ValidateFolder(folder,false);
                    if(Disk.HasReparse(Path.Combine(folder,"desktop.ini")))throw new IOException("ملف تخصيص المجلد رابط؛ لم نعدّله.");
                }
                // For each folder the desktop.ini bytes and text, both sets of attributes and the
                // tokened icon files already present are captured; icon files not in this set are
                // the ones this transaction added.
                var snapshots=distinct.Select(f=>{
                    var ini=Path.Combine(f,"desktop.ini");
                    return new ThemeSnapshot{Folder=f,Ini=ini,Text=File.Exists(ini)?File.ReadAllText(ini):"",
                        Bytes=File.Exists(ini)?File.ReadAllBytes(ini):null,FolderAttrs=File.GetAttributes(f),
                        IniAttrs=File.Exists(ini)?File.GetAttributes(ini):0,
                        LocalIcons=new HashSet<string>(Directory.GetFiles(f,"cyvebex-icon-*.ico"),StringComparer.OrdinalIgnoreCase)};
                }).ToList();
                var oldTheme=Config.IconTheme;var oldInitialized=Config.IconThemeInitialized;
                var oldSettings=new Dictionary<string,string>(Config.Icons);
                // IconBackups is deep-copied through a JSON round trip because SetFolderIconCore
                // changes existing IconBackup objects in place (InstalledIcon); the other maps
                // only get entries replaced, so shallow copies are enough.
                var oldSettingsFile=Disk.Json().Deserialize<Dictionary<string,IconBackup>>(Disk.Json().Serialize(Config.IconBackups));
                var oldNative=new List<string>(Config.NativeIcons);
                try
                {
                    apply();
                    Config.IconTheme=selectedTheme;Config.IconThemeInitialized=true;Save();Revision++;
                }
                catch(Exception ex)
                {
                    var rollbackErrors=new List<string>();
                    foreach(var snap in snapshots)
                    {
                        try
                        {
                            // Rollback per folder: shell icon, desktop.ini content and attributes
                            // (or deletion if none existed), folder attributes, then removal of
                            // new tokened icon files. One folder's failure is recorded and the
                            // rest are still restored.
                            IconFiles.RestoreShellIcon(snap.Folder,IconFiles.GetLines(snap.Text));
                            if(File.Exists(snap.Ini))File.SetAttributes(snap.Ini,FileAttributes.Normal);
                            if(snap.Bytes==null)
                            {
                                if(File.Exists(snap.Ini))File.Delete(snap.Ini);
                            }
                            else
                            {
                                File.WriteAllBytes(snap.Ini,snap.Bytes);
                                File.SetAttributes(snap.Ini,snap.IniAttrs);
                            }
                            File.SetAttributes(snap.Folder,snap.FolderAttrs);
                            IconFiles.Notify(snap.Folder);
                            foreach(var local in Directory.GetFiles(snap.Folder,"cyvebex-icon-*.ico"))
                                if(!snap.LocalIcons.Contains(local))
                                {
                                    File.SetAttributes(local,FileAttributes.Normal);File.Delete(local);
                                }
                        }
                        catch(Exception rollbackEx){rollbackErrors.Add(rollbackEx.Message);}
                    }
                    // Settings are restored and saved even when some folders failed to roll back;
                    // those failures are reported together, with the original error as inner
                    // exception.
                    Config.Icons=oldSettings;Config.NativeIcons=oldNative;Config.IconBackups=oldSettingsFile;Config.IconTheme=oldTheme;Config.IconThemeInitialized=oldInitialized;
                    Save();Revision++;
                    if(rollbackErrors.Count>0)throw new IOException("تعذر تطبيق الثيم واسترجاع بعض الأيقونات. "+String.Join("; ",rollbackErrors),ex);
                    throw;
                }
                // Installed icons referenced only by the pre-transaction map are now unused by completed folders.
                foreach(var old in oldSettingsFile.Values.Select(b=>b.InstalledIcon).Where(p=>!string.IsNullOrEmpty(p)))
                    if(snapshots.Any(s=>s.LocalIcons.Contains(old))&&
                       !Config.IconBackups.Values.Any(b=>string.Equals(b.InstalledIcon,old,StringComparison.OrdinalIgnoreCase)))
                        try{File.SetAttributes(old,FileAttributes.Normal);File.Delete(old);}catch{}
                // Keep private originals only when they are the active custom icon.
                foreach(var keptIcon in oldSettings.Values)
                {
                    // Private previews under data\icons that no category uses any more are deleted
                    // together with their .ico twin; paths outside that folder are never deleted.
                    if(!Disk.Under(keptIcon,Path.Combine(data,"icons")))continue;
                    if(!Config.Icons.Values.Contains(keptIcon))
                        try{File.Delete(keptIcon);File.Delete(Path.ChangeExtension(keptIcon,".ico"));}catch{}
                }
            }
            finally
            {
                if(taken) Monitor.Exit(Gate);
            }
        }
        /// <summary>
        /// Pre-transaction state of one folder; Bytes null means it had no desktop.ini, so rollback
        /// deletes any that was created.
        /// </summary>
        private class ThemeSnapshot
        {
            public string Folder,Ini,Text;
            public byte[] Bytes;
            public FileAttributes FolderAttrs,IniAttrs;
            public HashSet<string> LocalIcons;
        }
    }
}
