/*
 * Runs the WPF front end of the sorter and hands every file operation to the Engine. Main handles
 * the command-line modes, keeps one instance per session with a named mutex and a wake-up event,
 * then builds the window from embedded XAML and starts the engine. Each page is rebuilt into the
 * shared body panel by Render, which runs only when it can take engine.Gate and no Run task is
 * active. Changes go through Run on a background task and end in a fresh Render, and a two-second
 * timer re-renders whenever engine.Revision moves. Dialogs read the config, close, and apply their
 * result through Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace Cyvebex
{
    /// <summary>
    /// Holds all UI state for one window. Its fields are touched only on the UI thread, except
    /// sortMessage and sortRows, which the organize run sets from its Run task before the closing
    /// Render.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Per-user Run key that Startup reads and SetStartup writes; the program's entry there is
        /// the value named "Cyvebex".
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Returns an HRESULT, so zero means success; ApplyTitleTheme relies on this to decide
        /// whether to try its second attribute.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Lives across renders because UpdateSettings rebuilds the label on every Render;
        /// CheckUpdate writes the current status here first.
        /// </summary>
        private string updateMessage = "تحقق من وجود إصدار جديد عند رغبتك.";
        /// <summary>
        /// Result of the last check-only run; UpdateSettings shows the install button only while
        /// this is newer than the running build.
        /// </summary>
        private ReleaseManifest availableRelease;
        /// <summary>
        /// Set while CheckUpdate runs, so both update buttons render disabled and a second click
        /// returns at once.
        /// </summary>
        private bool updateBusy;
        /// <summary>
        /// Label from the most recent render, kept so download progress can change its text without
        /// rebuilding the whole page.
        /// </summary>
        private TextBlock updateLabel;
        /// <summary>
        /// Adds the update card to the settings page, with the install button only after a check
        /// found a newer release.
        /// </summary>
        private void UpdateSettings()
        {
            // A new label is made on each render, and the field is repointed to it so the progress
            // callback always writes to the visible one.
            updateLabel = Text(updateMessage, 13, "#718196");
            var check = Btn("التحقق من التحديثات", delegate { CheckUpdate(false); });
            check.IsEnabled = !updateBusy;
            var stack = Stack(
                Text("تحديث", 20, "#15263B"),
                Text(T("الإصدار الحالي:") + " " + ReleaseInfo.DisplayVersion, 14, "#15263B"),
                updateLabel,
                check);
            // availableRelease is null until a check succeeds, so a fresh start shows only the
            // check button.
            if (availableRelease != null && UpdateClient.IsNewer(availableRelease))
            {
                var install = Btn("تنزيل التحديث وتثبيته", delegate { CheckUpdate(true); });
                install.IsEnabled = !updateBusy;
                stack.Children.Add(install);
            }
            stack.Children.Add(Text("تُحفظ إعداداتك وأماكن الحفظ وسجل النقل أثناء التحديث.", 12, "#718196"));
            body.Children.Add(Card(stack));
        }

        /// <summary>
        /// In check mode it records the release and a status message. In install mode it checks
        /// again rather than trusting availableRelease, downloads, starts the downloaded program
        /// and quits. Both paths end in the finally block, which clears updateBusy and re-renders
        /// unless Quit has already run.
        /// </summary>
        private async void CheckUpdate(bool install)
        {
            // Refuses to start while a Run task holds working, so an update never starts alongside
            // a file operation.
            if (updateBusy || working) return;
            updateBusy = true;
            updateMessage = install ? "جارٍ تنزيل التحديث والتحقق منه…" : "جارٍ التحقق من التحديثات…";
            // Shows the busy message and the disabled buttons before the network call starts.
            Render();
            try
            {
                // The blocking check runs on the thread pool, and the await resumes on the UI
                // thread, so the fields below are set there.
                ReleaseManifest release = await Task.Run(delegate { return UpdateClient.Check(); });
                // The check-only path returns here; the finally block still clears updateBusy and
                // renders the new message.
                if (!install)
                {
                    availableRelease = release;
                    updateMessage = UpdateClient.IsNewer(availableRelease)
                        ? T("يتوفر إصدار جديد:") + " " + availableRelease.version
                        : T("تستخدم أحدث إصدار من رتّب.");
                    return;
                }
                var current = release;
                // No newer release: the stale availableRelease is dropped so the install button
                // disappears on the next render.
                if (!UpdateClient.IsNewer(current)) { availableRelease = null; updateMessage = "تستخدم أحدث إصدار من رتّب."; return; }
                // Progress<int> is created on the UI thread, so every Report from the download
                // thread is posted back here and may touch the label directly.
                var progress = new Progress<int>(delegate (int percent)
                {
                    updateMessage = T("جارٍ تنزيل التحديث…") + " " + percent + "٪";
                    if (updateLabel != null) updateLabel.Text = updateMessage;
                });
                string helper = await Task.Run(delegate
                    {
                        return UpdateClient.Download(current, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Cyvebex", "updates"), new Action<int>(((IProgress<int>)progress).Report));
                    });
                string originalApp = helper;
                // The launched program receives "--update" and this process's id; its folder
                // becomes the working directory.
                var info = new ProcessStartInfo(originalApp, "--update " + Process.GetCurrentProcess().Id);
                info.UseShellExecute = true;
                info.WorkingDirectory = Path.GetDirectoryName(originalApp);
                Process.Start(info);
                // Quit runs Cleanup, which sets exiting, so the finally block skips Render after
                // shutdown has begun.
                Quit();
            }
            catch (Exception ex)
            {
                // Network failures get a fixed connection message; any other failure shows the
                // exception's own text.
                updateMessage = ex is WebException ? "تعذر الاتصال بخادم التحديث. تحقق من الإنترنت ثم أعد المحاولة." : ex.Message;
            }
            finally
            {
                updateBusy = false;
                // After Quit the window and engine are torn down, so rendering then would touch
                // disposed state.
                if (!exiting) Render();
            }
        }
        /// <summary>
        /// Adds a card with a credit line and a button that opens a web page in the default browser
        /// through the shell.
        /// </summary>
        private void TeamCredit()
        {
            var link = Btn("زيارة متجر نجمة الشمال", delegate
            {
                Process.Start(new ProcessStartInfo(ReleaseInfo.StoreUrl) { UseShellExecute = true });
            });

            body.Children.Add(Card(Stack(
                Text("تم تطوير التطبيق من قبل فريق نجمة الشمال", 16, "#15263B"),
                link
            )));
        }
        /// <summary>
        /// Preview rows for the organize page; null means no preview is loaded, and OrganizePage
        /// then shows a placeholder and calls LoadSort.
        /// </summary>
        private List<SortItem> sortRows;
        /// <summary>
        /// Monitors reported by the last desktop read, used to fill the screen picker.
        /// </summary>
        private List<DesktopMonitor> sortMonitors = new List<DesktopMonitor>();
        /// <summary>
        /// Chosen monitor id, or null for all screens; the picker's empty id is turned into null.
        /// </summary>
        private string sortMonitor;
        /// <summary>
        /// True while a LoadSort thread runs; it blocks a second load and disables the page's
        /// controls.
        /// </summary>
        private bool sortLoading;
        /// <summary>
        /// Raised on each load start; a finished load whose captured number differs is thrown away.
        /// </summary>
        private int sortGeneration;
        /// <summary>
        /// Summary left by the last organize run, shown above the preview until a later run
        /// replaces it.
        /// </summary>
        private string sortMessage = "";
        /// <summary>
        /// Error or warning text from the last desktop read, reset when a new load starts.
        /// </summary>
        private string sortReadError = "";
        /// <summary>
        /// Builds the common shell for the small option dialogs, matching the main window's
        /// direction, font and surface brush.
        /// </summary>
        private Window OptionsWindow(string title, double width = 560, double height = 680)
        {
            var dialog = new Window
            {
                Owner = window,
                Title = T(title),
                Width = width,
                Height = height,
                MinHeight = 380,
                MinWidth = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = window.FlowDirection,
                FontFamily = window.FontFamily,
                FontSize = 14,
                Background = (Brush)window.Resources["Surface"]
            };
            // Merging the main window's resources lets DynamicResource theme brushes and the Card
            // style resolve inside the dialog.
            dialog.Resources.MergedDictionaries.Add(window.Resources);
            // The native handle exists only from SourceInitialized on, so the title bar theme is
            // applied then.
            dialog.SourceInitialized += delegate { ApplyTitleTheme(dialog); };
            return dialog;
        }

        /// <summary>
        /// Shows one category's settings. Config values are copied under engine.Gate at open time,
        /// so the dialog shows that snapshot even if the engine changes it later.
        /// </summary>
        private void CategorySettingsDialog(string category)
        {
            // Does nothing while a Run task is active, since every action here ends in Run, which
            // would refuse to start.
            if (working) return;
            Window dialog = OptionsWindow("إعدادات القسم", 560, 680);

            string folderPath;
            string language;
            List<string> rules = null;
            // Taken with the gate so the watch processors can't change the dictionaries while they
            // are read.
            lock (engine.Gate)
            {
                // A category with no destination entry shows an empty path rather than throwing.
                folderPath = engine.Config.Destinations.ContainsKey(category)
                    ? engine.Config.Destinations[category]
                    : "";
                language = engine.Config.Language;
                // rules stays null for built-in categories; only keys in CustomRules get the edit
                // and remove buttons below.
                if (engine.Config.CustomRules.ContainsKey(category))
                    rules = engine.Config.CustomRules[category].ToList();
            }

            StackPanel stack = Stack(Icon(category, 80), Text(category, 24, "#15263B"));
            stack.Margin = new Thickness(28);

            TextBlock destination = Text(folderPath, 12, "#718196");
            // Paths are always laid out left to right; only the alignment follows the language.
            destination.FlowDirection = FlowDirection.LeftToRight;
            destination.TextAlignment = language == "en" ? TextAlignment.Left : TextAlignment.Right;
            stack.Children.Add(destination);

            // Closes this dialog before running the follow-up, so pickers and dialogs opened next
            // are never stacked over this modal window.
            Action<Action> choose = delegate(Action action) { dialog.Close(); action(); };
            stack.Children.Add(Btn("تغيير المكان", delegate
            {
                choose(delegate
                {
                    // The picked folder is saved by Run on a background task; cancelling the
                    // picker changes nothing.
                    PickFolder("اختر مكان حفظ " + category, delegate(string p) { Run(delegate { engine.SetDestination(category, p); }); });
                });
            }));
            stack.Children.Add(Btn("فتح المجلد", delegate
            {
                // Uses the path captured at open time; OpenFolder creates the folder if it is
                // missing.
                OpenFolder(folderPath);
            }));
            stack.Children.Add(Btn("تغيير الأيقونة من صورة", delegate
            {
                choose(delegate { ChooseIcon(category); });
            }));
            stack.Children.Add(Btn("اختيار أيقونة من الثيم", delegate
            {
                choose(delegate { ThemeIconDialog(category); });
            }));
            stack.Children.Add(Btn("اختيار أيقونة من ويندوز", delegate { choose(delegate { ChooseWindowsIcon(category); }); }));
            Button reset = Btn("استعادة الأيقونة الأصلية", delegate
            {
                // Restores the default folder icon for this category on a background task.
                choose(delegate { Run(delegate { engine.RestoreFolderIcon(category); }); });
            });
            stack.Children.Add(reset);
            stack.Children.Add(Text("الأيقونة الأصلية هي مجلد ويندوز الطبيعي.", 12, "#718196"));

            // Custom categories also list their extensions and can be edited or removed.
            if (rules != null)
            {
                stack.Children.Add(Text(string.Join("  ", rules), 12, "#718196"));
                stack.Children.Add(Btn("تعديل الاسم والصيغ", delegate { choose(delegate { CategoryDialog(category); }); }));
                stack.Children.Add(Btn("إزالة القسم من التطبيق", delegate
                {
                    // The remove runs only on an explicit Yes; any other answer leaves the dialog
                    // open.
                    if (MessageBox.Show(dialog,
                        T("تُزال قاعدة التصنيف فقط. المجلد والملفات يبقون في مكانهم."),
                        T("إزالة القسم «" + category + "»؟"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                        choose(delegate { Run(delegate { engine.RemoveCategory(category); }); });
                }));
            }

            stack.Children.Add(Btn("إغلاق", delegate { dialog.Close(); }));
            // Wrapped in a scroll viewer because the button list can be taller than the dialog's
            // minimum height.
            dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Blocks until closed; the actions chosen above run after their own close call.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Reads desktop icon positions and builds the preview on a background thread, then posts
        /// the result back to the UI thread. The monitor choice is captured at start, so a later
        /// change in the picker doesn't affect this run.
        /// </summary>
        private void LoadSort()
        {
            // Only one load at a time, and none while a Run task may be moving desktop items.
            if (sortLoading || working) return;
            sortLoading = true;
            sortReadError = "";
            // The number captured here is compared when the result arrives.
            int generation = ++sortGeneration;
            string monitor = sortMonitor;
            new Thread(delegate()
            {
                List<SortItem> rows = null;
                List<DesktopMonitor> monitors = new List<DesktopMonitor>();
                string error = "";
                try
                {
                    DesktopSnapshot snapshot = null;
                    // Monitors come from the same snapshot the preview uses, so picker and rows
                    // match.
                    try { snapshot = DesktopView.Read(); monitors = snapshot.Monitors; }
                    catch (IOException) { if (monitor != null) throw; error = "تعذر تحديد مواقع الأيقونات؛ المعاينة تشمل سطح المكتب كاملًا."; }
                    rows = engine.PreviewDesktop(snapshot, monitor);
                }
                catch (Exception ex) { error = ex.Message; }
                // Posted back to the UI thread, since all sort fields and Render belong to it.
                window.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // A result from an older load is ignored.
                    if (generation != sortGeneration) return;
                    sortLoading = false;
                    // A failed load becomes an empty list rather than null, so the page shows zero
                    // items instead of starting another load.
                    sortRows = rows ?? new List<SortItem>();
                    sortMonitors = monitors;
                    sortReadError = error;
                    // Re-renders only if the organize page is still showing; otherwise the rows
                    // wait for the next visit.
                    if (page == "organize") Render();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Builds the organize page: screen picker, option buttons, messages, the preview table and
        /// the run button. With no preview loaded it shows a placeholder and starts LoadSort.
        /// </summary>
        private void OrganizePage()
        {
            Heading("رتّب سطح مكتبك", "اختر الشاشة، راجع العناصر، ثم اضغط رتّب الآن.");
            StackPanel explain = Stack(
                Text("ترتيب الملفات الموجودة", 21, "#15263B"),
                Text("نرتّب العناصر الموجودة على سطح المكتب عند طلبك فقط. البرامج والمجلدات تحتفظ بمساراتها الأصلية، والملفات غير المؤكدة تبقى للمراجعة.", 13, "#718196"));
            body.Children.Add(Card(explain));

            // The first entry, with an empty id, stands for all screens.
            var screenChoices = new List<ScreenChoice>(new[] { new ScreenChoice { Id = "", Label = T("جميع الشاشات") } });
            foreach (DesktopMonitor m in sortMonitors)
                screenChoices.Add(new ScreenChoice
                {
                    Id = m.Id,
                    Label = T("الشاشة") + " " + m.Number + (m.Primary ? " — " + T("الرئيسية") : "") + " · " + m.Width + " × " + m.Height
                });
            ComboBox screens = new ComboBox
            {
                ItemsSource = screenChoices,
                DisplayMemberPath = "Label",
                SelectedValuePath = "Id",
                SelectedValue = sortMonitor ?? "",
                Margin = new Thickness(0, 0, 0, 12)
            };
            screens.IsEnabled = !sortLoading;
            // Attached after SelectedValue is set, so building the combo doesn't trigger a reload.
            screens.SelectionChanged += delegate
            {
                sortMonitor = screens.SelectedValue as string;
                // Empty id is stored as null, the value LoadSort and the engine treat as all
                // screens.
                if (string.IsNullOrEmpty(sortMonitor)) sortMonitor = null;
                // Clears the rows before LoadSort so the Render that follows shows the loading
                // placeholder.
                sortRows = null;
                LoadSort();
                Render();
            };
            body.Children.Add(Text("الشاشة المراد ترتيبها", 17, "#15263B"));
            body.Children.Add(screens);

            // Four columns: settings, exclusions, refresh and the run button added at the end.
            UniformGrid actions = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 10) };
            actions.Children.Add(Btn("الإعدادات", SortOptionsDialog));
            actions.Children.Add(Btn("استثناء", SortExclusionsDialog));
            actions.Children.Add(Btn("تحديث المعاينة", delegate
            {
                if (working) return;
                sortRows = null;
                LoadSort();
                Render();
            }));
            actions.IsEnabled = !sortLoading;
            body.Children.Add(actions);
            if (!string.IsNullOrEmpty(sortMessage)) Info(sortMessage);
            if (!string.IsNullOrEmpty(sortReadError)) Info(sortReadError);
            // Reached on a first visit or after any step that set sortRows to null. LoadSort
            // returns at once if a load is already running.
            if (sortRows == null)
            {
                body.Children.Add(Text("جارٍ قراءة سطح المكتب…", 15, "#15263B"));
                LoadSort();
                return;
            }
            // Labels are set on every render so a language switch relabels the rows. A null
            // category means the item stays, and exclusion overrides the engine's reason.
            foreach (SortItem item in sortRows)
            {
                item.CategoryLabel = item.Category == null ? T("يبقى بمكانه") : T(item.Category);
                item.ActionLabel = item.Excluded ? T("مستثنى") : T(item.Reason);
            }

            // Counts rows that will really move. Example: 10 rows with 3 excluded and 2 marked
            // "keep" shows 5 / 10.
            int actionable = sortRows.Count(x => !x.Excluded && x.Action != "keep");
            body.Children.Add(Text(T("عناصر جاهزة للترتيب:") + " " + actionable + " / " + sortRows.Count, 16, "#15263B"));
            int nameWidth = 205, categoryWidth = 105, actionWidth = 370;
            var list = new ListView
            {
                ItemsSource = sortRows,
                Height = 210,
                Margin = new Thickness(0, 3, 0, 12),
                Background = Color("#FFFFFF"),
                Foreground = Color("#15263B"),
                BorderBrush = Color("#E7EBF2")
            };
            // Resource references replace the fixed brushes set above, so the table follows theme
            // changes; the fixed values only apply if the keys are missing.
            list.SetResourceReference(Control.BackgroundProperty, "CardSurface");
            list.SetResourceReference(Control.ForegroundProperty, "Ink");
            list.SetResourceReference(Control.BorderBrushProperty, "Stroke");
            // Column headers get a minimal template of a border and content presenter, so they use
            // the theme's button and stroke brushes instead of the default look.
            var header = new Style(typeof(GridViewColumnHeader));
            header.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Ink")));
            var template = new ControlTemplate(typeof(GridViewColumnHeader));
            var chrome = new FrameworkElementFactory(typeof(Border));
            chrome.SetResourceReference(Border.BackgroundProperty, "ButtonSurface");
            chrome.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            label.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            label.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 5, 8, 5));
            chrome.AppendChild(label);
            template.VisualTree = chrome;
            header.Setters.Add(new Setter(Control.TemplateProperty, template));
            // Keyed by type, this style applies to every header inside this list only.
            list.Resources[typeof(GridViewColumnHeader)] = header;
            // Recycling virtualization keeps large desktops cheap; CanContentScroll must be true
            // or the panel lays out every row.
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(list, true);
            var grid = new GridView();
            grid.Columns.Add(new GridViewColumn { Header = T("العنصر"), DisplayMemberBinding = new Binding("Name"), Width = nameWidth });
            grid.Columns.Add(new GridViewColumn { Header = T("القسم"), DisplayMemberBinding = new Binding("CategoryLabel"), Width = categoryWidth });
            grid.Columns.Add(new GridViewColumn { Header = T("الإجراء"), DisplayMemberBinding = new Binding("ActionLabel"), Width = actionWidth });
            list.View = grid;
            body.Children.Add(list);

            // Runs the preview as shown: the rows are copied to an array and the monitor captured,
            // so changes made while the task runs don't affect it.
            Button run = Btn("رتّب الآن", delegate
            {
                if (working || sortLoading || sortRows == null) return;
                // The page controls are disabled at once; the Render at the end of Run rebuilds
                // them enabled.
                actions.IsEnabled = false;
                screens.IsEnabled = false;
                SortItem[] plan = sortRows.ToArray();
                string monitor = sortMonitor;
                Run(delegate
                {
                    DesktopSnapshot s = null;
                    // Icon positions are read again at run time with the same rule as LoadSort:
                    // tolerated for all screens, fatal for one monitor.
                    try { s = DesktopView.Read(); } catch (IOException) { if (monitor != null) throw; }
                    SortResult r = engine.OrganizeDesktop(plan, monitor, s);
                    // Example: 12 completed and 3 skipped gives a message with both counts; at
                    // most six error lines follow.
                    sortMessage = T("تم ترتيب:") + " " + r.Completed + "  •  " + T("بقي بمكانه:") + " " + r.Skipped;
                    if (r.Errors.Count > 0) sortMessage += "\n" + string.Join("\n", r.Errors.Take(6));
                    // Clearing the rows makes the Render after Run load a fresh preview.
                    sortRows = null;
                });
            });
            run.Background = Color("#196E62");
            run.Foreground = Brushes.White;
            // Disabled when nothing would move, so a click can't start an empty run.
            run.IsEnabled = actionable > 0 && !sortLoading;
            actions.Children.Add(run);
            body.Children.Add(Text("الاستثناءات الدائمة محمية. عناصر سطح المكتب المشتركة لكل الحسابات وأيقونات النظام تبقى كما هي. التراجع متاح من سجل النقل.", 12, "#718196"));
        }

        /// <summary>
        /// Edits two sorting options; saving reloads the preview because they change which rows the
        /// engine moves.
        /// </summary>
        private void SortOptionsDialog()
        {
            // Blocked while a load or task runs, since saving changes the rules the preview was
            // built from.
            if (working || sortLoading) return;
            Window dialog = OptionsWindow("إعدادات الترتيب", 550, 470);
            CheckBox folders = new CheckBox
            {
                Content = T("ترتيب المجلدات مع حفظ مساراتها"),
                IsChecked = engine.Config.SortFolders
            };
            CheckBox apps = new CheckBox
            {
                Content = T("ترتيب اختصارات التطبيقات والألعاب"),
                IsChecked = engine.Config.SortPrograms
            };
            StackPanel panel = Stack(
                Text("إعدادات الترتيب", 24, "#15263B"),
                folders,
                apps,
                Text("مجلدات المشاريع تبقى في مكانها الأصلي ويظهر وصول لها داخل قسم الملفات. ملفات التشغيل تبقى في مسارها ويُنشأ اختصار لها. لا ننقل تثبيت التطبيقات أو الألعاب.", 13, "#718196"),
                Btn("حفظ", delegate
                {
                    // Saved synchronously on the UI thread, unlike most changes that go through
                    // Run.
                    engine.SaveSortOptions(folders.IsChecked == true, apps.IsChecked == true);
                    dialog.Close();
                    // The old preview no longer matches the options, so it is dropped and
                    // reloaded.
                    sortRows = null;
                    LoadSort();
                    Render();
                }));
            panel.Margin = new Thickness(28);
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Edits the permanent sort exclusions. Checkbox changes touch only a local set, and the
        /// engine sees them only when Save is clicked; closing the window any other way discards
        /// them.
        /// </summary>
        private void SortExclusionsDialog()
        {
            if (working || sortLoading) return;
            Window dialog = OptionsWindow("استثناء من الترتيب", 650, 680);
            StackPanel panel = Stack(
                Text("استثناء من الترتيب", 24, "#15263B"),
                Text("حدد العناصر التي تريد إبقاءها على سطح المكتب. هذه الاستثناءات محفوظة للترتيب اليدوي ولا تحذف أي ملف.", 13, "#718196"));
            panel.Margin = new Thickness(24);
            // Matches paths without regard to case, the same way Windows treats them.
            HashSet<string> excluded = new HashSet<string>(engine.Config.SortExclusions, StringComparer.OrdinalIgnoreCase);
            StackPanel rows = new StackPanel();
            // Declared as null first so the button handlers below can call draw after it is
            // assigned.
            Action draw = null;
            draw = delegate
            {
                rows.Children.Clear();
                // Lists every previewed path plus every excluded path without duplicates, so an
                // exclusion whose item is gone from the desktop can still be unchecked.
                string[] all = (sortRows ?? new List<SortItem>()).Select(x => x.Path)
                    .Concat(excluded).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (string path in all)
                {
                    // Each row keeps its own path for its Checked and Unchecked handlers.
                    string value = path;
                    CheckBox row = new CheckBox
                    {
                        Content = Path.GetFileName(value),
                        ToolTip = value,
                        IsChecked = excluded.Contains(value),
                        Margin = new Thickness(0, 5, 0, 5)
                    };
                    // Checking and unchecking only edit the local set; the list is not redrawn.
                    row.Checked += delegate { excluded.Add(value); };
                    row.Unchecked += delegate { excluded.Remove(value); };
                    rows.Children.Add(row);
                }
            };
            panel.Children.Add(new ScrollViewer { Content = rows, Height = 350, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            panel.Children.Add(Btn("استثناء ملف", delegate
            {
                Microsoft.Win32.OpenFileDialog files = new Microsoft.Win32.OpenFileDialog
                {
                    Title = T("استثناء ملف"),
                    Multiselect = true,
                    CheckFileExists = true
                };
                if (files.ShowDialog(dialog) == true)
                {
                    // Files picked in the dialog are excluded at once and shown as checked rows
                    // after the redraw.
                    foreach (string path in files.FileNames) excluded.Add(path);
                    draw();
                }
            }));
            panel.Children.Add(Btn("استثناء مجلد", delegate
            {
                PickFolder("اختر مجلدًا للاستثناء", delegate(string path) { excluded.Add(path); draw(); });
            }));
            panel.Children.Add(Btn("حفظ", delegate
            {
                // Only the Save button writes the set back and reloads the preview.
                engine.SaveSortExclusions(excluded);
                dialog.Close();
                sortRows = null;
                LoadSort();
                Render();
            }));
            draw();
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns a fixed-size image for an icon path. The special path "windows:" draws
        /// WindowsFolderIcon's PNG, and a missing file gives an empty image of the same size so
        /// layouts stay aligned.
        /// </summary>
        private Image ThemeImage(string path, int size)
        {
            Image image = new Image
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 8),
                FlowDirection = FlowDirection.LeftToRight
            };
            if (path == "windows:" || File.Exists(path))
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed and the
                // file is not left open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                if (path == "windows:") bmp.StreamSource = new MemoryStream(WindowsFolderIcon.Png());
                else bmp.UriSource = new Uri(path);
                // Decodes at twice the display width rather than the source's full size.
                bmp.DecodePixelWidth = size * 2;
                bmp.EndInit();
                // The memory stream is no longer needed after an OnLoad decode.
                if (bmp.StreamSource != null) bmp.StreamSource.Dispose();
                // A frozen bitmap can't change and can be shared between elements.
                bmp.Freeze();
                image.Source = bmp;
            }
            // motion is null until Build creates it, so images made before that get no effect.
            if (motion != null) motion.Icon(image);
            return image;
        }

        /// <summary>
        /// Shows one card per icon theme with a preview of every base category; the current theme's
        /// card is outlined and its button is disabled.
        /// </summary>
        private void ThemeSettings()
        {
            body.Children.Add(Text("الثيمات", 21, "#15263B"));
            body.Children.Add(Text("اختر شكل المجلدات. يتغيّر داخل التطبيق وفي مستكشف الملفات، وتبقى الملفات في أماكنها.", 13, "#718196"));
            // The "custom" theme id means the user set icons one by one; applying a theme then
            // replaces only the base categories.
            if (engine.Config.IconTheme == "custom")
                body.Children.Add(Text("أيقونات مخصصة حاليًا. اختيار ثيم يستبدل أيقونات الأقسام الأساسية فقط.", 12, "#718196"));
            UniformGrid grid = new UniformGrid { Columns = 2 };
            foreach (FolderTheme theme in IconThemes.All)
            {
                bool current = engine.Config.IconTheme == theme.Id;
                UniformGrid icons = new UniformGrid { Columns = 7, Margin = new Thickness(0, 8, 0, 8), FlowDirection = FlowDirection.LeftToRight };
                foreach (string category in Engine.Categories)
                {
                    Image image = ThemeImage(IconThemes.Image(baseDir, theme.Id, category), 36);
                    image.ToolTip = T(category);
                    icons.Children.Add(image);
                }
                // Each button captures its own theme from the foreach, and the apply runs on a
                // background task through Run.
                Button use = Btn(current ? "✓ الثيم الحالي" : "استخدام الثيم", delegate { Run(delegate { engine.ApplyIconTheme(baseDir, theme.Id); }); });
                use.IsEnabled = !current;
                // Gives screen readers the theme name, since the visible caption is only the
                // status text.
                AutomationProperties.SetName(use, T(current ? "الثيم الحالي" : "استخدام الثيم") + " — " + T(theme.Name));
                if (current) { use.Background = Color("#196E62"); use.Foreground = Brushes.White; }
                Border card = Card(Stack(Text(theme.Name, 17, "#15263B"), Text(theme.Description, 12, "#718196"), icons, use));
                card.Padding = new Thickness(16);
                card.Margin = new Thickness(0, 0, 10, 12);
                if (current) { card.BorderBrush = Color("#196E62"); card.BorderThickness = new Thickness(2); }
                grid.Children.Add(card);
            }
            body.Children.Add(grid);
        }

        /// <summary>
        /// Shows every icon of every theme as a button. Choosing one closes the dialog and assigns
        /// that single image to the given category, leaving other categories untouched.
        /// </summary>
        private void ThemeIconDialog(string category)
        {
            if (working) return;
            Window dialog = new Window
            {
                Owner = window,
                Title = T("اختيار أيقونة من الثيم"),
                Width = 780,
                Height = 730,
                MinWidth = 720,
                MinHeight = 550,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = window.FlowDirection,
                FontFamily = window.FontFamily,
                FontSize = 14,
                Background = (Brush)window.Resources["Surface"]
            };
            // Shares the main window's resources so theme brushes resolve here too.
            dialog.Resources.MergedDictionaries.Add(window.Resources);
            StackPanel panel = Stack(
                Text("اختيار أيقونة من الثيم", 24, "#15263B"),
                Text(T("القسم:") + " " + T(category), 16, "#15263B"),
                Text("اختر أيقونة واحدة من أي ثيم. باقي الأقسام تبقى كما هي.", 13, "#718196"));
            panel.Margin = new Thickness(24);
            foreach (FolderTheme theme in IconThemes.All)
            {
                panel.Children.Add(Text(theme.Name, 17, "#15263B"));
                UniformGrid grid = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 18) };
                // The windows theme has a single folder image, so it offers one button instead of
                // one per category.
                string[] icons = theme.Id == "windows" ? new[] { "الملفات" } : Engine.Categories;
                foreach (string source in icons)
                {
                    Button button = Btn("", delegate
                    {
                        dialog.Close();
                        // source is the category whose image is taken, which may differ from the
                        // category being changed.
                        Run(delegate { engine.SelectThemeIcon(category, baseDir, theme.Id, source); });
                    });
                    button.Content = Stack(ThemeImage(IconThemes.Image(baseDir, theme.Id, source), 44),
                        Text(theme.Id == "windows" ? "مجلد ويندوز" : source, 11, "#15263B"));
                    button.Padding = new Thickness(5, 10, 5, 4);
                    button.Margin = new Thickness(3);
                    button.ToolTip = T(theme.Name) + " — " + T(source);
                    AutomationProperties.SetName(button, T(theme.Name) + " — " + T(source));
                    grid.Children.Add(button);
                }
                panel.Children.Add(grid);
            }
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Lets the user place category folders on the desktop or inside one main folder. The Apply
        /// button is enabled only when the choice differs from the current layout.
        /// </summary>
        private void DestinationLayoutSettings()
        {
            // The engine reports "desktop", "nested" or "custom"; for "custom" neither radio
            // starts checked and Apply stays disabled until one is picked.
            string existing = engine.DetectDestinationLayout();
            string container = engine.Config.DestinationContainer;
            string desktop = engine.DesktopPath;
            var direct = new RadioButton
            {
                Content = T("مجلدات الأقسام مباشرة على سطح المكتب"),
                GroupName = "SaveLayout",
                IsChecked = existing == "desktop",
                Margin = new Thickness(0, 7, 0, 10),
                Foreground = Color("#15263B")
            };
            var nested = new RadioButton
            {
                Content = T("مجلدات الأقسام داخل مجلد رئيسي"),
                GroupName = "SaveLayout",
                IsChecked = existing == "nested",
                Margin = new Thickness(0, 7, 0, 10),
                Foreground = Color("#15263B")
            };
            var path = new TextBox { Text = container, IsReadOnly = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 0, 0, 8) };
            var preview = Text("", 12, "#718196");
            preview.FlowDirection = FlowDirection.LeftToRight;
            // Made with an empty handler so the update closure can refer to it; the real click
            // handler is attached below.
            Button apply = Btn("تطبيق مكان المجلدات", delegate { });
            // Refreshes the preview paths and the Apply state. Example: current layout "nested" at
            // C:\A with C:\B picked enables Apply, while re-picking C:\A leaves it disabled,
            // compared without regard to case.
            Action update = delegate
            {
                bool onDesktop = direct.IsChecked == true;
                // The read-only path box is disabled for the desktop layout, where its value is
                // not used.
                path.IsEnabled = !onDesktop;
                string folder = onDesktop ? desktop : path.Text;
                preview.Text = Path.Combine(folder, "الصور") + "\n" + Path.Combine(folder, "الأصوات");
                apply.IsEnabled = (direct.IsChecked == true || nested.IsChecked == true) &&
                    (existing != (onDesktop ? "desktop" : "nested") ||
                     (!onDesktop && !string.Equals(container, path.Text, StringComparison.OrdinalIgnoreCase)));
            };
            Button pick = Btn("اختيار المجلد الرئيسي", delegate
            {
                // Picking a main folder also switches to the nested choice.
                PickFolder("اختر المجلد الرئيسي للأقسام", delegate(string p) { path.Text = p; nested.IsChecked = true; update(); });
            });
            // Only Checked is handled; in a group, checking one radio unchecks the other, so one
            // event per change is enough.
            direct.Checked += delegate { update(); };
            nested.Checked += delegate { update(); };
            apply.Click += delegate(object s, RoutedEventArgs e)
            {
                // Both values are read on the UI thread before the background task starts.
                bool onDesktop = direct.IsChecked == true;
                string chosen = path.Text;
                Run(delegate { engine.SetDestinationLayout(onDesktop, chosen, baseDir); });
            };
            StackPanel panel = Stack(Text("مكان مجلدات الأقسام", 20, "#15263B"),
                Text("اختر ظهور مجلدات الصور والتطبيقات وباقي الأقسام على سطح المكتب، أو جمعها داخل مجلد رئيسي.", 13, "#718196"));
            if (existing == "custom") panel.Children.Add(Text("أماكن الحفظ الحالية مخصصة لكل قسم.", 12, "#718196"));
            foreach (UIElement item in new UIElement[] { direct, nested, path, pick, preview,
                Text("يُطبّق على الملفات الجديدة فقط. الملفات السابقة تبقى في أماكنها، والأقسام المخصصة لا تتغير.", 12, "#718196"), apply })
                panel.Children.Add(item);
            // Sets the initial preview and Apply state before the card is shown.
            update();
            body.Children.Add(Card(panel));
        }
        /// <summary>
        /// Translates a source string for the current language; nearly every visible text in this
        /// class passes through here.
        /// </summary>
        private string T(string text) { return Locale.Translate(text, engine.Config.Language); }

        /// <summary>
        /// Applies the current language to the window: flow direction, title, brand labels,
        /// navigation, language button and tray menu, then reapplies the theme. Render calls it
        /// each time, so a language change shows on the next render.
        /// </summary>
        private void ApplyLanguage()
        {
            bool en = engine.Config.Language == "en";
            window.FlowDirection = en ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            window.Title = T("رتّب — مساحة أهدأ");
            var brand = new Dictionary<string, string>
            {
                {"BrandText", "رتّب"}, {"BrandTagline", "كل شيء، في مكانه"},
                {"PrivacyTitle", "خصوصيتك محفوظة"}, {"PrivacyDescription", "يعمل على جهازك فقط،\nبدون حساب أو رفع ملفات."},
                {"VersionText", T("الإصدار") + " " + ReleaseInfo.DisplayVersion + " • Windows"}
            };
            foreach (var item in brand)
            {
                // Brand elements missing from the XAML are skipped.
                TextBlock label = window.FindName(item.Key) as TextBlock;
                if (label != null) label.Text = T(item.Value);
            }
            var pages = new Dictionary<string, string> {
                {"home", "نظرة عامة"}, {"organize", "رتّب"}, {"destinations", "أماكن الحفظ"}, {"watch", "أماكن المراقبة"},
                {"review", "بانتظار قرارك"}, {"history", "سجل النقل"}, {"settings", "الإعدادات"} };
            // Buttons are found by their Tag key; the organize button gets fixed labels instead of
            // a translation.
            foreach (Button button in nav.Children)
                button.Content = (string)button.Tag == "organize" ? (en ? "Organize" : "رتّب") : T(pages[(string)button.Tag]);
            // The button names the language it switches to, not the current one.
            languageButton.Content = en ? "عربي" : "EN";
            languageButton.ToolTip = en ? "التبديل إلى العربية" : "Switch to English";
            if (tray != null)
            {
                // Menu items are changed by position, so this list must match the order in which
                // Build adds them: open, pause, exit.
                tray.ContextMenuStrip.RightToLeft = en ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
                string[] items = { "فتح رتّب", "إيقاف / استئناف", "خروج" };
                for (int i = 0; i < items.Length; i++)
                    tray.ContextMenuStrip.Items[i].Text = T(items[i]);
            }
            // The logo's container is left-aligned in both languages.
            var logo = window.FindName("BrandLogo") as FrameworkElement;
            if (logo != null && logo.Parent is FrameworkElement)
                ((FrameworkElement)logo.Parent).HorizontalAlignment = HorizontalAlignment.Left;
            // Reapplied so the theme button's tooltip and name are translated too.
            ApplyTheme();
        }

        /// <summary>
        /// Connects the language toggle and applies the starting language; it must run after the
        /// tray is created, because ApplyLanguage updates the tray menu.
        /// </summary>
        private void InitLanguage()
        {
            languageButton = (Button)window.FindName("LanguageToggle");
            languageButton.Click += delegate
            {
                // Ignored during a task or the theme animation, which would be disrupted by the
                // re-render a language change causes.
                if (working || themeAnimating) return;
                // Saved on a background task; the Render after Run applies the new language.
                Run(delegate { engine.SetLanguage(engine.Config.Language == "en" ? "ar" : "en"); });
            };
            ApplyLanguage();
        }
        /// <summary>
        /// Builds a category picker that shows translated labels but returns untranslated keys;
        /// appsOnly limits it to two program categories.
        /// </summary>
        private ComboBox CategoryPicker(bool appsOnly = false)
        {
            // The default picks the general files category, or the applications category in
            // appsOnly mode.
            string[] cats = appsOnly ? new[] { "التطبيقات", "ألعاب" } : engine.AllCategories();
            var combo = new ComboBox
            {
                ItemsSource = cats.Select(k => new CategoryChoice { Key = k, Label = T(k) }).ToList(),
                DisplayMemberPath = "Label",
                SelectedValuePath = "Key",
                SelectedValue = appsOnly ? "التطبيقات" : "الملفات",
                Margin = new Thickness(0, 10, 0, 10),
                Padding = new Thickness(8)
            };
            return combo;
        }
        /// <summary>
        /// Draws the theme button's icon on a 24 by 24 canvas: a sun when sun is true, otherwise a
        /// crescent moon.
        /// </summary>
        private FrameworkElement ThemeGlyph(bool sun)
        {
            Canvas glyph = new Canvas { Width = 24, Height = 24, FlowDirection = FlowDirection.LeftToRight };
            Brush fill = Color(sun ? "#F3C467" : "#6278A3");
            if (sun)
            {
                glyph.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = fill, Margin = new Thickness(7, 7, 0, 0) });
                // Eight rays 45 degrees apart, each from radius 8 to 11 around (12,12). Example: i
                // = 2 gives angle π/2 and a ray from (12,20) to (12,23).
                for (int i = 0; i < 8; i++)
                {
                    double angle = Math.PI * i / 4;
                    glyph.Children.Add(new Line
                    {
                        X1 = 12 + 8 * Math.Cos(angle), Y1 = 12 + 8 * Math.Sin(angle),
                        X2 = 12 + 11 * Math.Cos(angle), Y2 = 12 + 11 * Math.Sin(angle),
                        Stroke = fill, StrokeThickness = 1, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                    });
                }
            }
            else
            {
                // The crescent is a circle of radius 9 with a smaller arc cut back in, plus two
                // small dots.
                glyph.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 19.7,15.3 A 9,9 0 1 1 8.7,4.3 A 7.2,7.2 0 0 0 19.7,15.3 Z"),
                    Fill = fill
                });
                glyph.Children.Add(new Ellipse { Width = 2.5, Height = 2.5, Fill = fill, Margin = new Thickness(17, 3, 0, 0) });
                glyph.Children.Add(new Ellipse { Width = 1, Height = 1, Fill = fill, Margin = new Thickness(21, 8, 0, 0) });
            }
            return glyph;
        }

        /// <summary>
        /// Entry point. Test, probe and icon-repair modes return before any UI is made; otherwise
        /// it ensures a single instance per session, runs the UI and releases the named handles on
        /// exit.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Test mode returns the test run's exit code without touching real data.
            if (args.Contains("--test")) return Tests.Run(args);
            // Writes one desktop snapshot as JSON next to the executable, or the exception text on
            // failure; exit code 0 or 1.
            if (args.Contains("--desktop-probe"))
            {
                try
                {
                    Disk.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop-probe.json"), DesktopView.Read());
                    return 0;
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop-probe-error.txt"), ex.ToString());
                    return 1;
                }
            }
            // Reapplies each category's installed folder icon. Folders that are forbidden or
            // reparse points, or that have no backup record or icon file, are skipped.
            if (args.Contains("--repair-icons"))
            {
                using (Engine repairEngine = new Engine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvebex"), false))
                {
                    foreach (string category in repairEngine.Config.Icons.Keys)
                    {
                        string folder = repairEngine.Config.Destinations[category];
                        IconBackup backup;
                        if (repairEngine.Forbidden(folder) || Disk.HasReparse(folder) ||
                            !repairEngine.Config.IconBackups.TryGetValue(Disk.Full(folder), out backup) ||
                            !File.Exists(backup.InstalledIcon))
                            continue;
                        IconFiles.ApplyShellIcon(folder, backup.InstalledIcon);
                    }
                }
                return 0;
            }
            // Sandbox mode keeps its data beside the executable and uses its own mutex and event
            // names, so it can run beside a normal instance.
            bool sandbox = args.Contains("--sandbox");
            string dataDir = sandbox ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sandbox-data")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvebex");
            bool created;
            // Names under Local\ are per session; created tells whether this process now owns the
            // mutex.
            instance = new Mutex(true, "Local\\Cyvebex.Desktop.1" + (sandbox ? ".sandbox" : ""), out created);
            show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Cyvebex.Show.1" + (sandbox ? ".sandbox" : ""));
            // A second launch only signals the running instance to show its window, then exits
            // with 0.
            if (!created)
            {
                show.Set(); show.Dispose(); instance.Dispose(); return 0;
            }
            try
            {
                // Shutdown is explicit because closing the main window only hides it; Quit is what
                // ends app.Run.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                App ui = new App();
                ui.engine = new Engine(dataDir, sandbox);
                // Unhandled UI exceptions are shown and marked handled, so the process keeps
                // running.
                app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
                {
                    MessageBox.Show(ui.T("تعذر إتمام الطلب: " + e.Exception.Message), ui.T("رتّب"));
                    e.Handled = true;
                };
                if (sandbox)
                {
                    // The sandbox first points roots and destinations inside its data folder, then
                    // replaces them with test-inbox and a nested container under test-desktop;
                    // only the second set is saved.
                    string inbox = Path.Combine(dataDir, "inbox");
                    Directory.CreateDirectory(inbox);
                    ui.engine.Config.Roots = new List<string> { inbox };
                    foreach (string c in Engine.Categories)
                    {
                        string d = Path.Combine(dataDir, "destinations", c);
                        Directory.CreateDirectory(d);
                        ui.engine.Config.Destinations[c] = d;
                    }
                    string supportedInbox = Path.Combine(ui.baseDir, "test-inbox");
                    Directory.CreateDirectory(supportedInbox);
                    ui.engine.Config.Roots = new List<string> { supportedInbox };
                    // DesktopForTests points the engine at this folder in place of the real
                    // desktop.
                    ui.engine.DesktopForTests = Path.Combine(ui.baseDir, "test-desktop");
                    Directory.CreateDirectory(ui.engine.DesktopForTests);
                    ui.engine.Config.DestinationContainer = Path.Combine(ui.engine.DesktopForTests, "سطح المكتب");
                    ui.engine.Config.DestinationLayout = "nested";
                    foreach (string c in Engine.Categories)
                    {
                        string d = Path.Combine(ui.engine.Config.DestinationContainer, c);
                        Directory.CreateDirectory(d);
                        ui.engine.Config.Destinations[c] = d;
                    }
                    ui.engine.Save();
                }
                // Order matters: folders and icon themes exist before the UI is built, the window
                // exists before the engine starts reporting, and one Render fills it.
                if (!sandbox) ui.engine.EnsureDefaultFolders();
                ui.engine.InitializeIconThemes(ui.baseDir);
                ui.Build();
                ui.engine.Start();
                ui.Render();
                // Waits on the show event on the thread pool for the life of the process (timeout
                // -1, not once only), so every later launch brings the window up. Show is posted
                // to the UI thread, and failures after shutdown are swallowed.
                waiter = ThreadPool.RegisterWaitForSingleObject(show, delegate
                {
                    try { app.Dispatcher.BeginInvoke(new Action(ui.Show)); } catch { }
                }, null, -1, false);
                // Windows logoff or shutdown also cleans up the tray icon and engine.
                app.SessionEnding += delegate { ui.Cleanup(); };
                // "--background" starts hidden, leaving only the tray icon; the Run entry written
                // by SetStartup passes it.
                if (!args.Contains("--background")) ui.Show();
                // Blocks until Quit calls Shutdown.
                app.Run();
                // Cleanup may already have run through Quit; it is safe to repeat because it nulls
                // each field it releases.
                ui.Cleanup();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("لم يبدأ رتّب؛ لم ننقل أي ملفات.\n" + ex.Message, "رتّب");
                return 1;
            }
            finally
            {
                // Each release is attempted separately so a failure in one doesn't skip the
                // others.
                if (waiter != null) { try { waiter.Unregister(null); } catch { } waiter = null; }
                if (instance != null) { try { instance.ReleaseMutex(); } catch { } instance.Dispose(); }
                if (show != null) show.Dispose();
            }
        }
        /// <summary>
        /// Set by Cleanup; from then on the window really closes, and Show and post-update renders
        /// do nothing.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// True while a Run task is active. Render, most dialogs and the timer skip work while it
        /// is set, and Run's completion clears it.
        /// </summary>
        private bool working;
        /// <summary>
        /// Key of the page being shown; the navigation buttons set it before calling Render.
        /// </summary>
        private string page = "home";
        /// <summary>
        /// Engine revision seen by the last Render; -1 can't match, so the first timer tick always
        /// compares as changed.
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// Page actually built by the last Render; it differs from page when a Render was skipped
        /// for the gate.
        /// </summary>
        private string renderedPage;
        /// <summary>
        /// Held for the whole process so later launches see it as owned.
        /// </summary>
        private static Mutex instance;
        private static EventWaitHandle show;
        private static RegisteredWaitHandle waiter;
        /// <summary>
        /// Folder of the executable, used for icons, theme images and the sandbox test folders.
        /// </summary>
        private string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private Engine engine;
        private Window window;
        private StackPanel body, nav;
        private TextBlock title, subtitle, footer;
        private Button pause;
        private System.Windows.Forms.NotifyIcon tray;
        private DispatcherTimer refresh;
        /// <summary>
        /// Stops the animations, timer, tray icon and engine in that order, nulling each one.
        /// Errors during disposal are ignored so shutdown always finishes.
        /// </summary>
        private void Cleanup()
        {
            exiting = true;
            // Set exiting first so nothing triggered during teardown re-renders.
            if (motion != null) { motion.Dispose(); motion = null; }
            if (refresh != null) { try { refresh.Stop(); } catch { } refresh = null; }
            if (tray != null)
            {
                // Hiding the tray icon before disposing removes it from the notification area at
                // once.
                try { tray.Visible = false; tray.Dispose(); } catch { }
                tray = null;
            }
            if (engine != null)
            {
                try { engine.Dispose(); } catch { }
                engine = null;
            }
        }
        /// <summary>
        /// Drives the short UI animations; its predicate rereads DisableAnimations on each use.
        /// </summary>
        private InterfaceMotion motion;
        private Button themeButton;
        private Button languageButton;
        private Grid surface;
        private Canvas overlay;
        /// <summary>
        /// True while the theme overlay animation runs; it blocks another toggle and the language
        /// switch.
        /// </summary>
        private bool themeAnimating;

        /// <summary>
        /// Loads the window from embedded XAML, finds its named parts, adds the navigation buttons,
        /// tray icon and menu, and starts the refresh timer. InitTheme and InitLanguage must follow
        /// the lookups they rely on.
        /// </summary>
        private void Build()
        {
            // Main.xaml is an embedded resource of this assembly; the cast fails if its root is
            // not a Window.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
                window = (Window)XamlReader.Load(stream);
            motion = new InterfaceMotion(delegate { return !engine.Config.DisableAnimations; });
            motion.Attach(window);
            body = (StackPanel)window.FindName("Body"); nav = (StackPanel)window.FindName("Nav");
            title = (TextBlock)window.FindName("PageTitle"); subtitle = (TextBlock)window.FindName("PageSub");
            footer = (TextBlock)window.FindName("Footer"); pause = (Button)window.FindName("Pause");
            // Uses Cyvebex.ico beside the executable, falling back to the brand folder; if neither
            // exists the window keeps its default icon.
            string icon = File.Exists(Path.Combine(baseDir, "Cyvebex.ico")) ? Path.Combine(baseDir, "Cyvebex.ico") : Path.Combine(baseDir, "brand/Cyvebex.ico");
            if (File.Exists(icon)) window.Icon = BitmapFrame.Create(new Uri(icon));
            Image brandLogo = (Image)window.FindName("BrandLogo");
            if (brandLogo != null)
            {
                // The logo falls back the same way, and the image stays empty if no file is found.
                string logoPath = Path.Combine(baseDir, "assets/brand-logo.png");
                if (!File.Exists(logoPath)) logoPath = Path.Combine(baseDir, "brand/cyvebex-app-256.png");
                if (File.Exists(logoPath))
                {
                    BitmapImage logo = new BitmapImage();
                    logo.BeginInit();
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.UriSource = new Uri(logoPath);
                    logo.EndInit();
                    brandLogo.Source = logo;
                }
            }

            // Each pair is a page key and its source label; the key goes in the button's Tag,
            // which Render and ApplyLanguage read.
            var pages = new[] { new[] { "home", "نظرة عامة" }, new[] { "organize", "رتّب" }, new[] { "destinations", "أماكن الحفظ" },
                new[] { "watch", "أماكن المراقبة" }, new[] { "review", "بانتظار قرارك" }, new[] { "history", "سجل النقل" }, new[] { "settings", "الإعدادات" } };
            foreach (var p in pages)
            {
                string key = p[0];
                // key is a fresh variable per loop so each button opens its own page.
                Button b = Btn(p[1], delegate { page = key; Render(); });
                b.Tag = key;
                b.HorizontalContentAlignment = HorizontalAlignment.Right;
                b.Margin = new Thickness(0, 4, 0, 4);
                nav.Children.Add(b);
            }
            // Pausing or resuming runs on a background task; Render then updates the button's text
            // and color.
            pause.Click += delegate { Run(delegate { engine.SetEnabled(!engine.IsEnabled); }); };
            InitTheme();
            // Unless exiting, closing is cancelled and the window only hidden, so watching
            // continues in the tray. A theme animation in progress is dropped at once.
            window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (!exiting) { e.Cancel = true; if (themeAnimating) { overlay.Children.Clear(); overlay.Visibility = Visibility.Collapsed; themeAnimating = false; themeButton.IsEnabled = true; } window.Hide(); } };
            // Hiding by any route also clears a running theme overlay, so a shown window never
            // starts with a stale snapshot on top.
            window.IsVisibleChanged += delegate
            {
                if (!window.IsVisible && themeAnimating)
                {
                    overlay.Children.Clear(); overlay.Visibility = Visibility.Collapsed; themeAnimating = false; themeButton.IsEnabled = true;
                }
            };

            // The tray icon uses the same icon file as the window, or the system application icon.
            tray = new System.Windows.Forms.NotifyIcon();
            tray.Icon = File.Exists(icon) ? new System.Drawing.Icon(icon) : System.Drawing.SystemIcons.Application;
            tray.Text = "رتّب — مراقبة الملفات";
            tray.Visible = true;
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            // The items' order is relied on by ApplyLanguage, which renames them by position.
            menu.Items.Add("فتح رتّب", null, delegate { Show(); });
            menu.Items.Add("إيقاف / استئناف", null, delegate { Run(delegate { engine.SetEnabled(!engine.IsEnabled); }); });
            menu.Items.Add("خروج", null, delegate { Quit(); });
            tray.ContextMenuStrip = menu; tray.DoubleClick += delegate { Show(); };
            // InitLanguage needs the tray and menu that exist by now.
            InitLanguage();
            motion.Button(pause);
            motion.Button(themeButton);
            motion.Button(languageButton);

            // Every two seconds, while the window is visible and no task runs: full Render if the
            // engine's revision moved or a page change was skipped, otherwise only the status
            // line.
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            refresh.Tick += delegate { if (!window.IsVisible || working) return; if (engine.Revision != revision || renderedPage != page) Render(); else UpdateStatus(); };
            refresh.Start();
        }
        /// <summary>
        /// Brings the window to the front. After the WPF calls, it restores and focuses through the
        /// native handle and ignores any failure there. Then it renders and plays the page entry
        /// animation.
        /// </summary>
        private void Show()
        {
            if (exiting) return;
            window.Show(); if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal; window.Activate();
            // 9 is the show mode passed to ShowWindow before asking for foreground focus.
            try { IntPtr h = new System.Windows.Interop.WindowInteropHelper(window).Handle; ShowWindow(h, 9); SetForegroundWindow(h); } catch { }
            Render();
            motion.EnterPage(body, (ScrollViewer)window.FindName("PageScroll"));
        }
        /// <summary>
        /// Stops everything first so exiting is set, then ends app.Run in Main.
        /// </summary>
        private void Quit()
        {
            Cleanup(); Application.Current.Shutdown();
        }
        /// <summary>
        /// Builds a frozen brush after passing the color through ThemeColor. The dark-mode mapping
        /// is applied only at creation, so such brushes change only when the page is rebuilt.
        /// </summary>
        private Brush Color(string x)
        {
            SolidColorBrush brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(ThemeColor(x))); brush.Freeze(); return brush;
        }

        /// <summary>
        /// Every text is translated and color-mapped here; callers pass source text and
        /// light-palette colors.
        /// </summary>
        private TextBlock Text(string value, double size = 14, string color = "#15263B")
        {
            return new TextBlock { Text = T(value), FontSize = size, Foreground = Color(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7) };
        }
        /// <summary>
        /// Exceptions thrown in a click handler are shown in a message box instead of reaching the
        /// dispatcher handler.
        /// </summary>
        private Button Btn(string label, Action click)
        {
            Button b = new Button { Content = T(label) };
            if (motion != null) motion.Button(b);
            b.Click += delegate
            {
                try { click(); }
                catch (Exception ex) { MessageBox.Show(window, T(ex.Message), T("رتّب"), MessageBoxButton.OK, MessageBoxImage.Asterisk); }
            };
            return b;
        }
        private Border Card(UIElement child)
        {
            return new Border { Style = (Style)window.Resources["Card"], Child = child };
        }
        private StackPanel Stack(params UIElement[] children)
        {
            StackPanel p = new StackPanel(); foreach (var c in children) p.Children.Add(c); return p;
        }
        private void Info(string value)
        {
            body.Children.Add(Card(Text(value, 14, "#63758B")));
        }
        /// <summary>
        /// Runs one engine operation on a background task. working blocks a second call, Render and
        /// most dialogs until it ends. The continuation posts back to the UI thread, clears the
        /// flag, shows any error and renders.
        /// </summary>
        private void Run(Action action)
        {
            // A call while another task runs is dropped without notice.
            if (working) return; working = true; pause.IsEnabled = false; footer.Text = T("جارٍ إتمام العملية…");
            Task.Factory.StartNew(action).ContinueWith(t =>
            {
                // GetBaseException unwraps the task's AggregateException, so the message box shows
                // the real error.
                Exception ex = t.Exception == null ? null : t.Exception.GetBaseException();
                try
                {
                    // BeginInvoke can fail once the dispatcher has shut down; that failure is
                    // ignored.
                    window.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // Cleared before Render, which would return at once while working is set.
                        working = false; pause.IsEnabled = true;
                        if (ex != null) MessageBox.Show(window, T(ex.Message), T("رتّب"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Render();
                    }));
                }
                catch { }
            });
        }
        /// <summary>
        /// Refreshes the pause button, footer and tray tooltip. It tries the gate without waiting
        /// and skips this refresh if the engine is busy.
        /// </summary>
        private void UpdateStatus()
        {
            if (!Monitor.TryEnter(engine.Gate)) return;
            try
            {
                pause.Content = T(engine.Config.Enabled ? "إيقاف مؤقت" : "استئناف الترتيب");
                pause.Background = Color(engine.Config.Enabled ? "#196E62" : "#AF7431");
                footer.Text = T((engine.Config.Enabled ? "● المراقبة مفعّلة" : "● الترتيب متوقف مؤقتًا") + "  •  " + engine.Health +
                    (engine.PendingCount > 0 ? "  •  " + engine.PendingCount + " ملفات قيد الانتظار" : ""));
                tray.Text = T(engine.Config.Enabled ? "رتّب — المراقبة مفعّلة" : "رتّب — متوقف مؤقتًا");
            }
            finally { Monitor.Exit(engine.Gate); }
        }
        /// <summary>
        /// Rebuilds the whole current page from engine state while holding engine.Gate. It keeps
        /// the scroll offset when the page is unchanged and plays the entry animation only on a
        /// page change.
        /// </summary>
        private void Render()
        {
            if (working) return;
            // Watch processors share engine.Gate while they scan files. A
            // navigation click must never freeze the whole user interface
            // waiting for that scan to finish.
            if (!Monitor.TryEnter(engine.Gate, 300))
            {
                // A skipped page change is queued again at background priority, so it retries
                // until the gate is free; a same-page refresh is left to the timer.
                if (renderedPage != page) window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Render));
                return;
            }
            try
            {
                bool animate = renderedPage != page;
                // Running animations are stopped before their elements are thrown away.
                motion.StopAll();
                ApplyLanguage();
                ScrollViewer scroll = (ScrollViewer)window.FindName("PageScroll");
                // Same page: keep the offset. New page: start at the top.
                double offset = renderedPage == page ? scroll.VerticalOffset : 0;
                // revision is recorded before building, so the timer compares against the state
                // this render used.
                body.Children.Clear(); revision = engine.Revision; UpdateStatus();
                foreach (Button b in nav.Children)
                {
                    bool active = (string)b.Tag == page;
                    b.Background = active ? NavActiveBrush : NavInactiveBrush;
                    b.Foreground = Color(active ? "#FFFFFF" : "#AEBED1");
                }
                // Exactly one builder runs; an unknown key leaves an empty body.
                if (page == "home") Home();
                if (page == "organize") OrganizePage();
                if (page == "destinations") Destinations();
                if (page == "watch") Watch();
                if (page == "review") Review();
                if (page == "history") History();
                if (page == "settings") SettingsPage();
                renderedPage = page;
                // Layout must update first, or the scroll extent still describes the old content
                // and the offset gets clamped.
                scroll.UpdateLayout();
                scroll.ScrollToVerticalOffset(offset);
                if (animate) motion.EnterPage(body, scroll);
            }
            finally { Monitor.Exit(engine.Gate); }
        }
        private void Heading(string a, string b) { title.Text = T(a); subtitle.Text = T(b); }
        /// <summary>
        /// Builds the home page: status card, up to three recent detections with a scan button,
        /// counts of moved and review entries and watched roots, and the category grid.
        /// </summary>
        private void Home()
        {
            Heading("مساحتك، مرتّبة", "حفظت ملفًا جديدًا؟ رتّب يهتم بالباقي.");
            StackPanel c = Stack(Text(engine.Config.Enabled ? "كل شيء تحت المتابعة" : "خذ راحتك، الترتيب متوقف", 24, "#15263B"),
                Text("يراقب الملفات الجديدة في المجلدات المختارة، وينتظر اكتمالها قبل ترتيبها.", 14, "#536E72"));
            Border hero = Card(c); hero.Background = Color("#E6F3EE"); hero.BorderBrush = Color("#D5E9E1");
            body.Children.Add(hero);
            // Only the first three detections are listed; with none, a waiting hint is shown.
            List<Detection> detected = engine.Detections();
            StackPanel missed = Stack(Text("متابعة الملفات", 18, "#15263B"));
            if (detected.Count == 0)
                missed.Children.Add(Text("بانتظار ملف جديد في أحد مجلدات المراقبة. يمكنك فحص الملفات الموجودة للمراجعة من هنا.", 13, "#718196"));
            foreach (Detection d in detected.Take(3))
            {
                missed.Children.Add(Text(Path.GetFileName(d.Path), 14, "#15263B"));
                missed.Children.Add(Text(d.State, 12, "#718196"));
            }
            missed.Children.Add(Btn("فحص الملفات الموجودة للمراجعة", delegate { Run(delegate { engine.ReviewExisting(); }); }));
            body.Children.Add(Card(missed));
            List<Entry> entries = engine.Snapshot();
            UniformGrid stats = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
            // Each pair is a number and its caption; counts are taken from one engine snapshot.
            foreach (var s in new[]{
                new[]{ entries.Count(e => e.Status == "moved").ToString(), "ملف مرتب" },
                new[]{ entries.Count(e => e.Status == "review").ToString(), "بانتظار قرارك" },
                new[]{ engine.Config.Roots.Count.ToString(), "أماكن للمراقبة" } })
            {
                Border b = Card(Stack(Text(s[0], 30, "#15263B"), Text(s[1], 13, "#718196"))); b.Margin = new Thickness(0, 0, 8, 8); stats.Children.Add(b);
            }
            body.Children.Add(stats);
            body.Children.Add(Text("أقسامك، بنفس ترتيبك", 18, "#15263B")); AddCategoryGrid(false);
            Info("تبقى المجلدات MC3 وlwa وms2 وMC4 / MC 4 ومحتوياتها مستثناة دائمًا. البرامج والألعاب الأصلية تحتفظ بمساراتها.");
        }
        /// <summary>
        /// Resolves a category's icon: a native Windows icon first, then a custom file that still
        /// exists, then the current theme's image. An unknown theme id falls back to "classic".
        /// </summary>
        private Image Icon(string cat, int size)
        {
            string p;
            if (engine.Config.NativeIcons.Contains(cat)) p = "windows:";
            else if (!engine.Config.Icons.TryGetValue(cat, out p) || !File.Exists(p))
                p = IconThemes.Image(baseDir, IconThemes.All.Any(t => t.Id == engine.Config.IconTheme) ? engine.Config.IconTheme : "classic", cat);
            return ThemeImage(p, size);
        }
        /// <summary>
        /// Lays out category cards. Editable mode, used by the destinations page, adds the path and
        /// a settings button; read-only mode makes the whole card open the folder.
        /// </summary>
        private void AddCategoryGrid(bool editable)
        {
            UniformGrid g = new UniformGrid { Columns = editable ? 2 : 3 };
            foreach (string cat in engine.AllCategories())
            {
                // category is copied for the click handlers below.
                string category = cat; Image icon = Icon(cat, editable ? 64 : 60);
                StackPanel s = Stack(icon, Text(cat, 17, "#15263B"));
                if (editable)
                {
                    // Reads the destination by indexer, so each category in AllCategories needs an
                    // entry there.
                    TextBlock path = Text(engine.Config.Destinations[cat], 12, "#718196");
                    path.FlowDirection = FlowDirection.LeftToRight;
                    path.TextAlignment = engine.Config.Language == "en" ? TextAlignment.Left : TextAlignment.Right;
                    s.Children.Add(path); s.Children.Add(Btn("الإعدادات", delegate { CategorySettingsDialog(category); }));
                }
                Border card = Card(s); card.Margin = new Thickness(0, 0, 10, 12);
                motion.Category(card, icon);
                if (!editable)
                {
                    card.Cursor = System.Windows.Input.Cursors.Hand; card.ToolTip = T("فتح المجلد");
                    // Hover only changes opacity, as a pointer cue.
                    card.MouseEnter += delegate { card.Opacity = .82; };
                    card.MouseLeave += delegate { card.Opacity = 1; };
                    card.MouseLeftButtonUp += delegate
                    {
                        // The destination is read at click time, so a folder changed since the
                        // render is still honored.
                        try { OpenFolder(engine.Config.Destinations[category]); }
                        catch (Exception ex) { MessageBox.Show(window, T(ex.Message), T("رتّب"), MessageBoxButton.OK, MessageBoxImage.Asterisk); }
                    };
                }
                g.Children.Add(card);
            }
            body.Children.Add(g);
        }
        /// <summary>
        /// Builds the destinations page: layout settings, the add button and the editable category
        /// grid.
        /// </summary>
        private void Destinations()
        {
            Heading("أماكن الحفظ", "أقسامك وصيغك وأيقوناتك، على طريقتك."); DestinationLayoutSettings();
            body.Children.Add(Btn("＋ إضافة قسم حفظ جديد", delegate { CategoryDialog(null); })); AddCategoryGrid(true);
            Info("الصيغ المخصصة لها أولوية على التصنيف الأساسي، وتُطبّق على الملفات الجديدة في أماكن المراقبة الحالية. مجلد الحفظ وجهة للملفات، ولا نعيد مراقبته كي لا تتكرر عملية النقل.");
        }
        /// <summary>
        /// Shows the folder browser and calls done only on OK; cancelling does nothing.
        /// </summary>
        private void PickFolder(string label, Action<string> done)
        {
            using (System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog { Description = T(label), ShowNewFolderButton = true })
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) done(d.SelectedPath);
        }
        /// <summary>
        /// Creates the folder when missing, then opens it in Explorer; the path is quoted so spaces
        /// survive.
        /// </summary>
        private static void OpenFolder(string p)
        {
            if (!Directory.Exists(p)) Directory.CreateDirectory(p);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + p + "\"") { UseShellExecute = true });
        }
        /// <summary>
        /// Lists the watched roots with their live status and a remove button for each.
        /// </summary>
        private void Watch()
        {
            Heading("أماكن المراقبة", "أضف المجلدات التي تحفظ فيها ملفاتك عادةً.");
            body.Children.Add(Btn("＋ إضافة مجلد للمراقبة", delegate { PickFolder("اختر مجلدًا للمراقبة", delegate(string p) { Run(delegate { engine.AddRoot(p); }); }); }));
            // Iterates over a copy so a background change to Roots can't break the loop.
            foreach (string r in engine.Config.Roots.ToList())
            {
                string root=r; TextBlock path=Text(r,14,"#15263B"); path.FlowDirection=FlowDirection.LeftToRight; path.TextAlignment=engine.Config.Language=="en"?TextAlignment.Left:TextAlignment.Right;
                // A root with no status entry leaves status null and shows the not-yet-connected
                // text.
                string status; engine.RootStatus.TryGetValue(r, out status);
                body.Children.Add(Card(Stack(path, Text(status ?? "لم يبدأ الاتصال بعد", 12, "#718196"), Btn("إزالة من المراقبة", delegate { Run(delegate { engine.RemoveRoot(root); }); }))));
            }
            Info("المراقبة لا تشمل المجلدات الفرعية تلقائيًا لحماية المشاريع. أضف أي مجلد فرعي تحتاجه بشكل مستقل. الملفات السابقة وملفات فترة إغلاق التطبيق تبقى في أماكنها. الملفات التي تصل أثناء الإيقاف المؤقت تنتظر الاستئناف.");
        }
        /// <summary>
        /// Shows up to 100 entries awaiting a decision. Each offers a choice fitting its type, plus
        /// open-location and leave-in-place buttons.
        /// </summary>
        private void Review()
        {
            Heading("بانتظار قرارك", "عندما لا يكون النوع واضحًا، يبقى الملف في مكانه.");
            List<Entry> reviews = engine.Snapshot().Where(e => e.Status == "review").Take(100).ToList();
            if (reviews.Count == 0) { Info("لا توجد ملفات تحتاج مراجعة. عندما يصل ملف غير واضح سيظهر هنا."); return; }
            foreach (Entry e in reviews)
            {
                StackPanel s = Stack(Text(Path.GetFileName(e.Source), 17, "#15263B"), Text(e.Reason, 13, "#718196"));
                TextBlock path=Text(e.Source,11,"#718196"); path.FlowDirection=FlowDirection.LeftToRight; path.TextAlignment=engine.Config.Language=="en"?TextAlignment.Left:TextAlignment.Right;
                s.Children.Add(path);
                string ext = System.IO.Path.GetExtension(e.Source).ToLowerInvariant();
                // .lnk and .exe files are treated as programs: they get a shortcut in a chosen
                // category and are never moved.
                bool unknownProgram = ext == ".lnk" || ext == ".exe";
                ComboBox combo = CategoryPicker(unknownProgram);
                s.Children.Add(combo);
                if (unknownProgram)
                {
                    combo.SelectedValue = "التطبيقات";
                    s.Children.Add(Btn("إنشاء اختصار في القسم", delegate
                    {
                        string cat = (string)combo.SelectedValue ?? "التطبيقات";
                        Run(delegate { engine.CreateShortcut(e, cat); });
                    }));
                }
                else if (!Engine.UnsafeExtension(ext) || ext == ".url")
                {
                    if (!Engine.WebCompanion(e.Source))
                    s.Children.Add(Btn("نقل إلى القسم المختار", delegate
                    {
                        // Falls back to the general files category if nothing is selected.
                        string category = (string)combo.SelectedValue ?? "الملفات";
                        Run(delegate { engine.Move(e.Source, category); });
                    }));
                }
                s.Children.Add(Btn("فتح مكان الملف", delegate { OpenFolder(Path.GetDirectoryName(e.Source)); }));
                // Dismiss keeps the file where it is and clears it from the review list.
                s.Children.Add(Btn("اتركه بمكانه", delegate { Run(delegate { engine.Dismiss(e); }); }));
                body.Children.Add(Card(s));
            }
        }
        /// <summary>
        /// Lists up to 100 log entries other than pending or resolved reviews, with undo where the
        /// engine supports it.
        /// </summary>
        private void History()
        {
            Heading("سجل النقل", "تفاصيل واضحة، وتراجع عندما تحتاجه.");
            List<Entry> entries = engine.Snapshot().Where(e => e.Status != "review" && e.Status != "resolved").Take(100).ToList();
            if (entries.Count == 0) { Info("سجلك يبدأ مع أول ملف. لن ننقل الملفات القديمة بمجرد تشغيل التطبيق."); return; }
            foreach (Entry e in entries)
            {
                // Maps status to a label; any unlisted status, "interrupted" included, gets the
                // needs-checking label.
                string label=e.Status=="moved"?"تم النقل":e.Status=="undone"?"تم التراجع":e.Status=="kept"?"بقي بمكانه":e.Status=="shortcut"?"تم إنشاء اختصار":e.Status=="access"?"وصول آمن مع حفظ المسار":"يحتاج فحصًا";
                StackPanel s=Stack(Text(Path.GetFileName(e.Source),17,"#15263B"),Text(label+"  •  "+e.Time.ToString("yyyy/MM/dd  HH:mm"),12,"#61798C"));
                TextBlock paths=Text(e.Source+(string.IsNullOrEmpty(e.Destination)?"":"\n↓\n"+e.Destination),11,"#718196"); paths.FlowDirection=FlowDirection.LeftToRight; paths.TextAlignment=engine.Config.Language=="en"?TextAlignment.Left:TextAlignment.Right;
                s.Children.Add(paths);
                // Desktop access entries and moved entries use different undo operations.
                if (e.Status=="access") s.Children.Add(Btn("تراجع عن الترتيب",delegate{Run(delegate{engine.UndoDesktopAccess(e);});}));
                if (e.Status=="moved") s.Children.Add(Btn("تراجع عن النقل", delegate { Run(delegate { engine.Undo(e); }); }));
                // Interrupted entries show the engine's reason and offer no undo.
                if (e.Status=="interrupted") s.Children.Add(Text(e.Reason,13,"#A86A2E"));
                body.Children.Add(Card(s));
            }
        }
        /// <summary>
        /// True only when the Run value exists; its contents are not checked.
        /// </summary>
        private bool Startup()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("Cyvebex") != null;
        }
        private void SetStartup(bool on)
        {
            // Writes the quoted executable path with "--background", so login starts hidden.
            // Deleting with false doesn't throw if the value is missing.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) { if (on) k.SetValue("Cyvebex", '"' + Assembly.GetExecutingAssembly().Location + '"' + " --background", RegistryValueKind.String); else k.DeleteValue("Cyvebex", false); }
        }
        /// <summary>
        /// Builds the settings page: updates, motion, themes, login start, exclusions, credit and
        /// the exit button.
        /// </summary>
        private void SettingsPage()
        {
            Heading("على طريقتك", "تحكّم بالتشغيل والاستثناءات من مكان واحد.");
            UpdateSettings();
            MotionSettings();
            ThemeSettings();
            CheckBox startup = new CheckBox { Content = T("تشغيل رتّب عند تسجيل الدخول إلى ويندوز"), IsChecked = Startup() };
            // Written directly on the UI thread; on failure the checkbox is reset from the
            // registry so it never shows an unsaved state.
            startup.Click += delegate { try { SetStartup(startup.IsChecked == true); } catch (Exception ex) { startup.IsChecked = Startup(); MessageBox.Show(window, T(ex.Message), T("رتّب")); } };
            body.Children.Add(Card(Stack(Text("التشغيل في الخلفية", 18, "#15263B"), startup, Text("إغلاق النافذة يُبقي المراقبة بجانب الساعة. استخدم «خروج من التطبيق» لإيقافه بالكامل. يغلق مع إطفاء الجهاز.", 13, "#718196"), Text("إذا عطّلت بدء التشغيل من إعدادات ويندوز، أعد تفعيله من هناك أيضًا.", 12, "#718196"))));

            body.Children.Add(Card(Stack(Text("استثناءاتك الدائمة", 18, "#15263B"), Text("MC3   •   lwa   •   ms2   •   MC4 / MC 4", 17, "#15263B"), Text("هذه المجلدات ومحتوياتها محمية، ولا يمكن إلغاء حمايتها من التطبيق.", 13, "#718196"))));
            body.Children.Add(Btn("＋ استثناء مجلد آخر", delegate { PickFolder("اختر مجلدًا للاستثناء", delegate(string p) { Run(delegate { engine.AddExclusion(p); }); }); }));
            // Copied with ToList so a change during the loop doesn't break it; each button removes
            // its own captured path.
            foreach (string e in engine.Config.Exclusions.ToList())
            {
                string item=e; body.Children.Add(Card(Stack(Text(e,12,"#15263B"), Btn("إزالة الاستثناء الإضافي", delegate { Run(delegate { engine.RemoveExclusion(item); }); }))));
            }
            Info("تصنيف محلي حسب نوع الملف، مع مراجعة الأنواع غير المؤكدة. لا توجد خدمات سحابية أو اشتراك. المراقبة تعتمد على إشعارات ويندوز، ويزيد النشاط مؤقتًا عند التحقق من الملفات الكبيرة.");
            TeamCredit();
            body.Children.Add(Btn("خروج من التطبيق", Quit));
            
        }
        /// <summary>
        /// Adds the animation switch; the change is saved on a background task, and the motion
        /// predicate reads it from then on.
        /// </summary>
        private void MotionSettings()
        {
            CheckBox disabled = new CheckBox
            {
                Content = T("أوقف الأنيميشن"), IsChecked = engine.Config.DisableAnimations
            };
            // A fixed automation id lets UI automation find the checkbox in either language.
            AutomationProperties.SetAutomationId(disabled, "DisableNewAnimations");

            disabled.Click += delegate
            {
                bool value = disabled.IsChecked == true;
                Run(delegate { engine.SetAnimationsDisabled(value); });
            };

            body.Children.Add(Card(Stack(
                Text("الحركة والتفاعل", 20, "#15263B"), disabled,
                Text("يوقف الحركات الجديدة للأيقونات والأزرار والتنقل. حركة تبديل الوضع الليلي والنهاري تبقى كما هي.", 13, "#718196"),
                Text("الحركات قصيرة وتتوقف عند إخفاء النافذة أو تصغيرها، وتحترم إعداد تقليل الحركة في ويندوز.", 12, "#718196"))));
        }
        /// <summary>
        /// Navigation brushes are fixed and frozen; ThemeColor doesn't touch them, so they look the
        /// same in both modes.
        /// </summary>
        static readonly Brush NavActiveBrush = FrozenBrush("#2E4967");

        static readonly Brush NavInactiveBrush = FrozenBrush("#15263B");
        private static Brush FrozenBrush(string value)
        {
            SolidColorBrush brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(value)); brush.Freeze(); return brush;
        }
        /// <summary>
        /// In dark mode, swaps known light-palette colors for dark ones, ignoring case; others pass
        /// through. Example: "#15263B" becomes "#E7EEF8", while "#196E62" stays the same.
        /// </summary>
        private string ThemeColor(string value)
        {
            if (!engine.Config.DarkMode) return value;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"#15263B", "#E7EEF8"}, {"#63758B", "#AEBED2"}, {"#718196", "#AABBD0"}, {"#61798C", "#AABBD0"},
                {"#536E72", "#A1CFC2"}, {"#E6F3EE", "#18382F"}, {"#D5E9E1", "#285046"}, {"#A86A2E", "#EBB575"}
            };
            return map.ContainsKey(value) ? map[value] : value;
        }
        /// <summary>
        /// Finds the theme toggle, the surface to capture and the overlay for the transition, then
        /// applies the current theme.
        /// </summary>
        private void InitTheme()
        {
            themeButton = (Button)window.FindName("ThemeToggle");
            surface = (Grid)window.FindName("RootSurface");
            overlay = (Canvas)window.FindName("ThemeOverlay");
            themeButton.Click += delegate { ToggleTheme(); };
            window.SourceInitialized += delegate { ApplyTitleTheme(); };
            ApplyTheme();
        }
        /// <summary>
        /// Sets the native title bar's dark flag for target, or the main window when null. It does
        /// nothing until the window has a handle, and ignores all errors.
        /// </summary>
        private void ApplyTitleTheme(Window target = null)
        {
            try
            {
                Window owner = target ?? window;
                if (owner == null) return;
                int enabled = engine.Config.DarkMode ? 1 : 0;
                IntPtr handle = new WindowInteropHelper(owner).Handle;
                // Attribute 20 is tried first; 19 is sent only when that call reports failure,
                // with the same 1 or 0 value.
                if (handle != IntPtr.Zero && DwmSetWindowAttribute(
                    handle, 20, ref enabled, 4) != 0)
                    DwmSetWindowAttribute(handle, 19, ref enabled, 4);
            }
            catch { }
        }
        /// <summary>
        /// Replaces the window-level brushes, so everything bound by resource reference restyles at
        /// once. Brushes from Color need the Render that callers run next.
        /// </summary>
        private void ApplyTheme()
        {
            bool dark = engine.Config.DarkMode;
            var colors = new Dictionary<string, string>
            {
                {"Surface", dark ? "#0F1826" : "#F5F7FB"}, {"CardSurface", dark ? "#1C293B" : "#FFFFFF"},
                {"Ink", dark ? "#E7EEF8" : "#15263B"}, {"Muted", dark ? "#AABBD0" : "#6B7D92"}, {"Stroke", dark ? "#304055" : "#E7EBF2"},
                {"ButtonSurface", dark ? "#2A3C52" : "#E9EEF6"}, {"ButtonInk", dark ? "#E4ECF7" : "#243A55"}
            };
            foreach (var item in colors) window.Resources[item.Key] = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(item.Value));
            // The glyph shows the sun in dark mode and the moon in light mode, matching the
            // tooltip's target mode.
            themeButton.Content = ThemeGlyph(dark);
            themeButton.ToolTip = T(dark ? "التبديل إلى الوضع النهاري" : "التبديل إلى الوضع الليلي");
            AutomationProperties.SetName(themeButton, T(dark ? "التبديل إلى الوضع النهاري" : "التبديل إلى الوضع الليلي"));
            ApplyTitleTheme();
        }
        /// <summary>
        /// Switches dark mode with a circular reveal. It captures the current surface, switches and
        /// re-renders, then lays the old image over the page with a hole that grows from the toggle
        /// until the new theme shows everywhere.
        /// </summary>
        private void ToggleTheme()
        {
            if (themeAnimating || working) return;
            // Refuses if the engine holds the gate rather than waiting, so the click never blocks
            // the UI thread.
            if (!Monitor.TryEnter(engine.Gate))
            {
                footer.Text = T("انتظر انتهاء نقل الملف ثم بدّل المظهر.");
                return;
            }
            try
            {
                // Layout is refreshed so the captured size matches what is on screen.
                surface.UpdateLayout(); double width = surface.ActualWidth, height = surface.ActualHeight;
                // A zero-size surface can't be captured, so the theme is switched without
                // animation.
                if (width <= 0 || height <= 0) { engine.SetTheme(!engine.Config.DarkMode); ApplyTheme(); Render(); return; }
                // Scale defaults to 1 and keeps it unless the device transform gives a positive
                // finite value. Example: at 150%, an 800-wide surface becomes 1200 pixels at 144
                // dpi.
                PresentationSource source = PresentationSource.FromVisual(surface); double dpiX = 1, dpiY = 1;
            if (source != null && source.CompositionTarget != null)
                {
                    Matrix device = source.CompositionTarget.TransformToDevice;
                    if (device.M11 > 0 && !double.IsNaN(device.M11) && !double.IsInfinity(device.M11)) dpiX = device.M11;
                    if (device.M22 > 0 && !double.IsNaN(device.M22) && !double.IsInfinity(device.M22)) dpiY = device.M22;
                }
                // At least one pixel each way, rounded up so the capture covers the whole surface.
                int pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpiX));
                int pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpiY));
                RenderTargetBitmap snapshot = new RenderTargetBitmap(pixelWidth, pixelHeight,
                    96 * dpiX, 96 * dpiY, PixelFormats.Pbgra32);
                snapshot.Render(surface); snapshot.Freeze();
                // The center is measured before the re-render, while the button is still where the
                // user clicked it.
                Point center = themeButton.TranslatePoint(
                    new Point(themeButton.ActualWidth / 2, themeButton.ActualHeight / 2), overlay);
                engine.SetTheme(!engine.Config.DarkMode); ApplyTheme(); Render();
                // With client-area animation off, the switch stays and the overlay is never shown;
                // finally still releases the gate.
                if (!SystemParameters.ClientAreaAnimation) return;
                Image oldImage = new Image
                {
                    Source = snapshot, Width = width, Height = height, Stretch = Stretch.Fill,
                    FlowDirection = FlowDirection.LeftToRight
                };
                // The capture is mirrored under right-to-left layout, so the image is flipped and
                // the center's X reflected to line up.
                if (surface.FlowDirection == FlowDirection.RightToLeft)
                {
                    oldImage.RenderTransform = new ScaleTransform(-1, 1, width / 2, height / 2);
                    center = new Point(width - center.X, center.Y);
                }
                // The clip is the full rectangle minus the hole, so the old look stays outside a
                // circle that starts at radius 0.
                EllipseGeometry hole = new EllipseGeometry(center, 0, 0);
                CombinedGeometry clip = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(new Rect(0, 0, width, height)), hole);
                oldImage.Clip = clip;
                overlay.Children.Add(oldImage);
                overlay.Visibility = Visibility.Visible;
                themeAnimating = true;
                themeButton.IsEnabled = false;
                // Radius reaches the farthest corner plus a margin of 12. Example: 800 by 600 with
                // center (760, 30): max(760, 40) = 760, max(30, 570) = 570, and √(760² + 570²) =
                // 950, so 962.
                double radius = Math.Sqrt(Math.Pow(Math.Max(center.X, width - center.X), 2) +
                    Math.Pow(Math.Max(center.Y, height - center.Y), 2)) + 12;
                DoubleAnimation animation = new DoubleAnimation(0, radius, TimeSpan.FromMilliseconds(650))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                // Removing the animations releases the geometry; the overlay is cleared and the
                // button enabled again.
                animation.Completed += delegate
                {
                    hole.BeginAnimation(EllipseGeometry.RadiusXProperty, null);
                    hole.BeginAnimation(EllipseGeometry.RadiusYProperty, null);
                    overlay.Children.Clear(); overlay.Visibility = Visibility.Collapsed;
                    themeAnimating = false; themeButton.IsEnabled = true;
                };
                // The same animation drives both radii so the hole stays a circle.
                hole.BeginAnimation(EllipseGeometry.RadiusXProperty, animation);
                hole.BeginAnimation(EllipseGeometry.RadiusYProperty, animation);
            }
            catch (Exception ex)
            {
                // Any failure clears the overlay state so the button doesn't stay disabled.
                overlay.Children.Clear(); overlay.Visibility = Visibility.Collapsed;
                themeAnimating = false; themeButton.IsEnabled = true;
                MessageBox.Show(window, T(ex.Message), T("رتّب"));
            }
            finally { Monitor.Exit(engine.Gate); }
        }
        /// <summary>
        /// Adds a custom category, or edits one when existing is set. Conflicts with other custom
        /// categories' extensions are shown as the user types, and saving runs on its own task
        /// rather than through Run.
        /// </summary>
        private void CategoryDialog(string existing)
        {
            if (working) return;
            bool editing = existing != null;
            Window dialog = new Window{Owner=window,Title=T(editing?"تعديل القسم":"قسم حفظ جديد"),Width=550,Height=650,MinHeight=600,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,FlowDirection=window.FlowDirection,FontFamily=window.FontFamily,FontSize=14,Background=(Brush)window.Resources["Surface"]};
            dialog.Resources.MergedDictionaries.Add(window.Resources);
            // Lets the save continuation know whether the dialog was closed while it ran.
            bool isClosed=false;
            dialog.Closed+=delegate{isClosed=true;};
            // Names are capped at 40 characters.
            TextBox name=new TextBox{Text=existing??"",MaxLength=40};
            // Editing reads the destination and rules by indexer, so existing must be a custom
            // category with both entries.
            TextBox path=new TextBox{Text=editing?engine.Config.Destinations[existing]:"",IsReadOnly=true,FlowDirection=FlowDirection.LeftToRight};
            TextBox extensions=new TextBox{Text=editing?string.Join(", ",engine.Config.CustomRules[existing]):"",FlowDirection=FlowDirection.LeftToRight};
            TextBlock warning=Text("مثال: pdf, zip أو png, jpg. القسم المخصص يأخذ الأولوية على الأقسام الأساسية.",12,"#718196");
            TextBlock error=Text("",13,"#A86A2E");
            Button b=Btn("اختيار مجلد الحفظ…",delegate{PickFolder("اختر مجلدًا موجودًا أو أنشئ مجلدًا جديدًا",delegate(string p){path.Text=p;});});
            Button save=new Button{Content=T(editing?"حفظ التعديلات":"إضافة القسم"),Background=Color("#196E62"),Foreground=Brushes.White};
            StackPanel panel=Stack(Text(editing?"عدّل قسمك":"مكان جديد لأشياءك",24,"#15263B"),Text("اختر الاسم والصيغ والمجلد، وسيتابع التطبيق الملفات الجديدة من أماكن المراقبة الحالية.",13,"#718196"),Text("اسم القسم",14,"#15263B"),name,Text("يحفظ الملفات في",14,"#15263B"),path,b,Text("صيغ الملفات",14,"#15263B"),extensions,warning,error,save);
            panel.Margin=new Thickness(28);
            dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            // Parses on every keystroke and lists other custom categories sharing an extension.
            // Example: typing "pdf" while another category has pdf names that category as a
            // conflict; a parse IOException shows its message instead.
            extensions.TextChanged+=delegate{try{var exts=Engine.ParseExtensions(extensions.Text);string overlap;lock(engine.Gate)overlap=string.Join("، ",engine.Config.CustomRules.Where(r=>r.Key!=existing&&r.Value.Any(x=>exts.Contains(x))).Select(r=>r.Key));warning.Text=T(overlap.Length>0?"تعارض مع القسم: "+overlap:"الصيغ: "+string.Join("  ",exts)+"\nلها الأولوية على التصنيف الأساسي للملفات الجديدة.");}catch(IOException ex){warning.Text=T(ex.Message);}};
            save.Click+=delegate{
                // Never snapshot destination state on the UI thread. Another
                // background operation may be the one holding the gate.
                string n=name.Text,p=path.Text,x=extensions.Text;
                save.IsEnabled=false;error.Text=T("جارٍ الحفظ…");
                Task.Factory.StartNew(delegate{
                    // An empty path is rejected inside the task, so its message shows through the
                    // same error path as the engine's.
                    if(string.IsNullOrWhiteSpace(p))throw new IOException("اختر مجلد الحفظ أولًا.");
                    engine.SaveCategory(existing,n,p,x);
                }).ContinueWith(t=>{
                    Exception ex=t.Exception==null?null:t.Exception.GetBaseException();
                    try{dialog.Dispatcher.BeginInvoke(new Action(delegate{
                        // If the dialog was closed meanwhile, errors go to a message box and
                        // success only re-renders.
                        if(isClosed){if(ex!=null)MessageBox.Show(window,T(ex.Message),T("رتّب"),MessageBoxButton.OK,MessageBoxImage.Asterisk);else Render();return;}
                        save.IsEnabled=true;
                        // On success the dialog closes and the page re-renders; on failure the
                        // button is enabled again and the message shown.
                        if(ex!=null)error.Text=T(ex.Message);else{dialog.Close();Render();}}));}
                    catch{}});
            };
            dialog.SourceInitialized += delegate { ApplyTitleTheme(dialog); };
            RoutedEventHandler loadedHandler = null;
            // The handler removes itself so the name box gets focus only the first time.
            loadedHandler = delegate { dialog.Loaded -= loadedHandler; name.Focus(); };
            dialog.Loaded += loadedHandler;

            dialog.ShowDialog();
        }
        /// <summary>
        /// Lets the user pick an image or icon file; the category's icon is then built from it on a
        /// background task. Cancel does nothing.
        /// </summary>
        private void ChooseIcon(string category)
        {
            Microsoft.Win32.OpenFileDialog d=new Microsoft.Win32.OpenFileDialog{Title=T("اختر صورة لأيقونة «"+category+"»"),Filter=(engine.Config.Language=="en"?"Images and icons":"صور وأيقونات")+"|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.ico",CheckFileExists=true};
            if(d.ShowDialog(window)==true){string file=d.FileName;Run(delegate{engine.SetFolderIcon(category,file);});}
        }
        /// <summary>
        /// Opens the Windows icon picker over the main window and saves the chosen library path and
        /// index through Run.
        /// </summary>
        private void ChooseWindowsIcon(string category)
        {
            if (working) return;
            WindowsIconChoice choice = WindowsIconPicker.Pick(
                new WindowInteropHelper(window).Handle);
            // A null choice is the dialog's Cancel result. A real
            // system-DLL failure is surfaced by the button's message box instead
            // of pretending that the user canceled the choice.
            if (choice != null) Run(delegate { engine.SelectWindowsIcon(category, choice.Path, choice.Index); });
        }
    }
}
