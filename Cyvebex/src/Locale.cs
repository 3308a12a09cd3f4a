/*
 * Turns Arabic interface text into English when the language code is "en", and otherwise returns
 * it untouched. A table of Arabic|English line pairs is parsed once into a dictionary the first
 * time Locale is used. Translate tries an exact match first and leaves drive-letter paths alone.
 * It then fills message patterns, translating their captured parts recursively, and finally splits
 * bullet-joined or multi-line text into pieces that are translated one by one. Anything it cannot
 * match comes back as the original Arabic. CategoryChoice is a small key and label pair, and the
 * label is what a selection list shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
namespace Cyvebex
{
  /// <summary>
  /// Holds no state apart from the read-only lookup built when the type is initialized, so
  /// Translate can be called from anywhere without a setup call first.
  /// </summary>
  public static class Locale
  {
    /// <summary>
    /// Each non-blank line holds an Arabic key, a '|' and its English text. Only the first '|'
    /// splits the line, so the English side may contain further bars. Because the string is
    /// verbatim, a line break inside an entry is written as the two characters backslash and n, and
    /// Build turns these into a real newline on both sides. Keys must match the text passed in
    /// exactly after trimming, including colons and punctuation, so "بقي بمكانه" and "بقي بمكانه:"
    /// are separate entries.
    /// </summary>
    const string Table = @"
الإصدار|Version
تحديث|Update
الإصدار الحالي:|Current version:
التحقق من التحديثات|Check for updates
تحقق من وجود إصدار جديد عند رغبتك.|Check for a new release when you want.
تنزيل التحديث وتثبيته|Download and install update
تُحفظ إعداداتك وأماكن الحفظ وسجل النقل أثناء التحديث.|Your settings, save locations and activity history are preserved during updates.
جارٍ تنزيل التحديث والتحقق منه…|Downloading and verifying the update…
جارٍ التحقق من التحديثات…|Checking for updates…
يتوفر إصدار جديد:|A new version is available:
تستخدم أحدث إصدار من رتّب.|You are using the latest version of Cyvebex.
جارٍ تنزيل التحديث…|Downloading update…
تعذر الاتصال بخادم التحديث. تحقق من الإنترنت ثم أعد المحاولة.|Cannot reach the update server. Check your connection and try again.
تعذر التحقق من توقيع التحديث. لم نغيّر التطبيق.|The update signature could not be verified. Your app is unchanged.
حجم ملف التحديث غير مطابق.|The update file size does not match.
لم يطابق ملف التحديث النسخة الموثوقة. لم نغيّر التطبيق.|The update file did not match the trusted release. Your app is unchanged.
تم تطوير التطبيق من قبل فريق نجمة الشمال|Developed by the Brightleaf team
زيارة متجر نجمة الشمال|Visit the Brightleaf store
الحركة والتفاعل|Motion and interaction
أوقف الأنيميشن|Turn off animations
يوقف الحركات الجديدة للأيقونات والأزرار والتنقل. حركة تبديل الوضع الليلي والنهاري تبقى كما هي.|Turns off the new icon, button and navigation animations. The existing light and dark mode transition stays unchanged.
الحركات قصيرة وتتوقف عند إخفاء النافذة أو تصغيرها، وتحترم إعداد تقليل الحركة في ويندوز.|Animations are brief, stop when the window is hidden or minimized, and respect Windows animation settings.
حفظ|Save
الملفات الجديدة تصل إلى مكانها المناسب.|New files arrive at their proper place.
إعدادات القسم|Category settings
الأيقونة الأصلية هي مجلد ويندوز الطبيعي.|The original icon is the native Windows folder.
إغلاق|Close
رتّب سطح مكتبك|Organize your desktop
اختر الشاشة، راجع العناصر، ثم اضغط رتّب الآن.|Choose a screen, review the items, then select Organize now.
ترتيب الملفات الموجودة|Organize existing files
نرتّب العناصر الموجودة على سطح المكتب عند طلبك فقط. البرامج والمجلدات تحتفظ بمساراتها الأصلية، والملفات غير المؤكدة تبقى للمراجعة.|Organize existing desktop items only when you ask. Programs and folders retain their original paths; uncertain files stay for review.
جميع الشاشات|All screens
الشاشة|Screen
الرئيسية|Primary
الشاشة المراد ترتيبها|Screen to organize
استثناء|Exclude
تحديث المعاينة|Refresh preview
تعذر تحديد مواقع الأيقونات؛ المعاينة تشمل سطح المكتب كاملًا.|Icon positions are unavailable; the preview includes the entire desktop.
تعذر قراءة مواقع أيقونات سطح المكتب. افتح سطح المكتب ثم أعد المحاولة.|Cannot read desktop icon positions. Open the desktop and try again.
الشاشة المختارة غير متصلة. حدّث المعاينة.|The selected screen is disconnected. Refresh the preview.
لترتيب شاشة واحدة مع إبقاء الأخرى كما هي، عطّل «ترتيب تلقائي للأيقونات» من عرض سطح المكتب ثم حدّث المعاينة.|To organize one screen without rearranging the others, turn off Auto arrange icons in the desktop View menu, then refresh.
جارٍ قراءة سطح المكتب…|Reading desktop items…
عناصر جاهزة للترتيب:|Items ready to organize:
يبقى بمكانه|Keep in place
مستثنى|Excluded
العنصر|Item
القسم|Category
الإجراء|Action
رتّب الآن|Organize now
تم ترتيب:|Organized:
بقي بمكانه:|Kept in place:
الاستثناءات الدائمة محمية. عناصر سطح المكتب المشتركة لكل الحسابات وأيقونات النظام تبقى كما هي. التراجع متاح من سجل النقل.|Permanent exclusions are protected. Shared desktop items and system icons stay in place. Undo is available in Activity history.
إعدادات الترتيب|Organization settings
ترتيب المجلدات مع حفظ مساراتها|Organize folders while preserving their paths
ترتيب اختصارات التطبيقات والألعاب|Organize application and game shortcuts
مجلدات المشاريع تبقى في مكانها الأصلي ويظهر وصول لها داخل قسم الملفات. ملفات التشغيل تبقى في مسارها ويُنشأ اختصار لها. لا ننقل تثبيت التطبيقات أو الألعاب.|Project folders retain their physical paths and appear through links in Files. Executables retain their paths and get shortcuts. Application and game installations are preserved.
استثناء من الترتيب|Exclude from organization
حدد العناصر التي تريد إبقاءها على سطح المكتب. هذه الاستثناءات محفوظة للترتيب اليدوي ولا تحذف أي ملف.|Choose items to keep on the desktop. Exclusions are saved for manual organization and do not delete any files.
استثناء ملف|Exclude a file
استثناء مجلد|Exclude a folder
نقل الملف إلى قسمه|Move file to its category
نقل الاختصار فقط مع حفظ بياناته|Move only the shortcut, preserving its data
وصول للمجلد مع حفظ مساره الأصلي|Link folder while preserving its original path
إنشاء اختصار مع حفظ ملف التشغيل ومساره|Create a shortcut, preserving the executable and its path
نوع غير مؤكد أو ملف مرتبط؛ بقي في مكانه.|Uncertain type or linked file; kept in place.
ترتيب المجلدات متوقف|Folder organization is disabled
ترتيب التطبيقات والألعاب متوقف|Application and game organization is disabled
اختصار غير مؤكد أو معطّل؛ بقي في مكانه.|Uncertain or broken shortcut; kept in place.
اختصار يعتمد على مسار نسبي؛ بقي في مكانه.|Shortcut depends on a relative path; kept in place.
وصول آمن مع حفظ المسار|Linked while preserving the original path
تراجع عن الترتيب|Undo organization
تعذر إنشاء وصول آمن مع حفظ المسار؛ بقي المجلد الأصلي في مكانه.|Could not create a verified folder link. The original folder is unchanged.
تعذر التحقق من رابط المجلد.|Could not verify the folder link.
تغيّر رابط المجلد؛ أوقفنا التراجع لحماية الملفات.|The folder link changed. Undo stopped to protect files.
تعذر التحقق من الاختصار.|Could not verify the shortcut.
تغيرت وجهة القسم؛ راجع رابط العنصر.|The category destination changed. Check the item link.
تغيّر الاختصار؛ أوقفنا التراجع.|The shortcut changed. Undo stopped.
اختيار أيقونة من ويندوز|Choose a Windows icon
تعذر قراءة ملف الأيقونات. اختر ملفًا محليًا موجودًا.|Cannot read the icon library. Choose an existing local file.
الأيقونة المحددة غير موجودة في هذا الملف. اختر أيقونة أخرى.|The selected icon is not available in this file. Choose another icon.
زجاج شفاف|Clear glass
مربعات زجاجية شفافة بحواف مضيئة ورموز بيضاء.|Transparent glass tiles with luminous edges and white symbols.
ويندوز الطبيعي|Windows default
مجلد ويندوز الأصلي باللون الأصفر البيج.|The original beige-yellow Windows folder.
مجلد ويندوز|Windows folder
اختيار أيقونة من الثيم|Choose an icon from a theme
اختر أيقونة واحدة من أي ثيم. باقي الأقسام تبقى كما هي.|Choose one icon from any theme. Other categories stay as they are.
القسم:|Category:
مكان مجلدات الأقسام|Category folder location
مجلدات الأقسام مباشرة على سطح المكتب|Category folders directly on the desktop
مجلدات الأقسام داخل مجلد رئيسي|Category folders inside a main folder
اختيار المجلد الرئيسي|Choose the main folder
اختر المجلد الرئيسي للأقسام|Choose a main folder for the categories
تطبيق مكان المجلدات|Apply folder location
اختر ظهور مجلدات الصور والتطبيقات وباقي الأقسام على سطح المكتب، أو جمعها داخل مجلد رئيسي.|Place Pictures, Applications and the other category folders on your desktop, or group them inside one main folder.
أماكن الحفظ الحالية مخصصة لكل قسم.|Save locations are currently customized by category.
يُطبّق على الملفات الجديدة فقط. الملفات السابقة تبقى في أماكنها، والأقسام المخصصة لا تتغير.|Applies to new files only. Existing files stay in place, and custom categories remain unchanged.
الثيمات|Themes
الأصوات|Audio
الأزرق الأصلي|Original blue
فضي ناعم|Soft silver
دوائر ملوّنة|Color circles
أبيض وفحمي|White and charcoal
الأيقونات الزرقاء المعتمدة، مع أسماء الأقسام.|The original blue folders, with category names.
درجات فضية ورموز مجسمة هادئة.|Soft silver tiles with sculpted symbols.
ألوان مبهجة ومجلدات صفراء لكل قسم.|Bright circles and a yellow folder for every category.
رموز بيضاء واضحة على خلفية فحمية.|Crisp white symbols on charcoal tiles.
اختر شكل المجلدات. يتغيّر داخل التطبيق وفي مستكشف الملفات، وتبقى الملفات في أماكنها.|Choose your folder style. It changes in the app and File Explorer; your files stay in place.
أيقونات مخصصة حاليًا. اختيار ثيم يستبدل أيقونات الأقسام الأساسية فقط.|Custom icons are in use. Choosing a theme replaces only the built-in category icons.
✓ الثيم الحالي|✓ Current theme
الثيم الحالي|Current theme
استخدام الثيم|Use theme
الثيم غير موجود.|This theme does not exist.
ملفات الثيم غير مكتملة؛ أعد تثبيت التطبيق.|Theme files are missing. Reinstall the app.
رتّب|Cyvebex
رتّب — مساحة أهدأ|Cyvebex — A calmer space
كل شيء، في مكانه|Everything in its place
خصوصيتك محفوظة|Your privacy stays yours
يعمل على جهازك فقط،\nبدون حساب أو رفع ملفات.|Runs on your device.\nNo account or uploads.
الإصدار 1.0 • Windows|Version 1.0 • Windows
نظرة عامة|Overview
أماكن الحفظ|Save locations
أماكن المراقبة|Watched folders
بانتظار قرارك|Needs your review
سجل النقل|Activity history
الإعدادات|Settings
مساحتك، مرتّبة|Your space, organized
حفظت ملفًا جديدًا؟ رتّب يهتم بالباقي.|Saved a new file? Cyvebex takes it from here.
كل شيء تحت المتابعة|Everything is being watched
خذ راحتك، الترتيب متوقف|Take your time. Sorting is paused
يراقب الملفات الجديدة في المجلدات المختارة، وينتظر اكتمالها قبل ترتيبها.|Watches new files in your selected folders and waits for saving to finish.
متابعة الملفات|Live file activity
بانتظار ملف جديد في أحد مجلدات المراقبة. يمكنك فحص الملفات الموجودة للمراجعة من هنا.|Waiting for new files in your watched folders. You can also review existing files here.
فحص الملفات الموجودة للمراجعة|Review existing files
ملف مرتب|Files organized
أماكن للمراقبة|Watched locations
أقسامك، بنفس ترتيبك|Your categories, your way
تبقى المجلدات MC3 وlwa وms2 وMC4 / MC 4 ومحتوياتها مستثناة دائمًا. البرامج والألعاب الأصلية تحتفظ بمساراتها.|MC3, lwa, ms2, MC4 / MC 4 and their contents are always excluded. Original app and game paths stay in place.
التطبيقات|Applications
الصور|Pictures
ألعاب|Games
الفيديوهات|Videos
الملفات|Files
ملفات الطباعة|3D printing
تغيير المكان|Change location
فتح المجلد|Open folder
تعديل الاسم والصيغ|Edit name and formats
إزالة القسم من التطبيق|Remove category
تُزال قاعدة التصنيف فقط. المجلد والملفات يبقون في مكانهم.|Only the sorting rule is removed. The folder and its files stay where they are.
تغيير الأيقونة من صورة|Choose an icon image
استعادة الأيقونة الأصلية|Restore original icon
أقسامك وصيغك وأيقوناتك، على طريقتك.|Your categories, formats and icons, your way.
＋ إضافة قسم حفظ جديد|＋ Add a save category
الصيغ المخصصة لها أولوية على التصنيف الأساسي، وتُطبّق على الملفات الجديدة في أماكن المراقبة الحالية. مجلد الحفظ وجهة للملفات، ولا نعيد مراقبته كي لا تتكرر عملية النقل.|Custom formats take priority for new files in your watched folders. Save locations are destinations and are excluded from monitoring to prevent repeated moves.
أضف المجلدات التي تحفظ فيها ملفاتك عادةً.|Add the folders where you usually save files.
＋ إضافة مجلد للمراقبة|＋ Add a watched folder
اختر مجلدًا للمراقبة|Choose a folder to watch
لم يبدأ الاتصال بعد|Not connected yet
إزالة من المراقبة|Stop watching
المراقبة لا تشمل المجلدات الفرعية تلقائيًا لحماية المشاريع. أضف أي مجلد فرعي تحتاجه بشكل مستقل. الملفات السابقة وملفات فترة إغلاق التطبيق تبقى في أماكنها. الملفات التي تصل أثناء الإيقاف المؤقت تنتظر الاستئناف.|Subfolders are not watched automatically to protect projects. Add each subfolder separately. Files saved before the app started or while it was closed stay in place. Files detected while paused wait until you resume.
عندما لا يكون النوع واضحًا، يبقى الملف في مكانه.|Files with uncertain types stay in place until you decide.
لا توجد ملفات تحتاج مراجعة. عندما يصل ملف غير واضح سيظهر هنا.|Nothing needs review. Uncertain files will appear here.
إنشاء اختصار في القسم|Create a shortcut in this category
نقل إلى القسم المختار|Move to selected category
فتح مكان الملف|Open file location
اتركه بمكانه|Keep it in place
تفاصيل واضحة، وتراجع عندما تحتاجه.|Clear details, with undo when you need it.
سجلك يبدأ مع أول ملف. لن ننقل الملفات القديمة بمجرد تشغيل التطبيق.|Your history starts with the first file. Existing files are not moved just because you open the app.
تم النقل|Moved
تم التراجع|Undone
بقي بمكانه|Kept in place
تم إنشاء اختصار|Shortcut created
يحتاج فحصًا|Needs attention
تراجع عن النقل|Undo this move
على طريقتك|Make it yours
تحكّم بالتشغيل والاستثناءات من مكان واحد.|Manage startup and exclusions in one place.
تشغيل رتّب عند تسجيل الدخول إلى ويندوز|Start Cyvebex when I sign in to Windows
التشغيل في الخلفية|Background operation
إغلاق النافذة يُبقي المراقبة بجانب الساعة. استخدم «خروج من التطبيق» لإيقافه بالكامل. يغلق مع إطفاء الجهاز.|Closing the window keeps monitoring in the system tray. Choose Exit to stop the app completely. It closes when Windows shuts down.
إذا عطّلت بدء التشغيل من إعدادات ويندوز، أعد تفعيله من هناك أيضًا.|If you disable startup in Windows settings, enable it there again too.
استثناءاتك الدائمة|Always excluded
هذه المجلدات ومحتوياتها محمية، ولا يمكن إلغاء حمايتها من التطبيق.|These folders and their contents are protected. Their protection cannot be disabled here.
＋ استثناء مجلد آخر|＋ Exclude another folder
اختر مجلدًا للاستثناء|Choose a folder to exclude
إزالة الاستثناء الإضافي|Remove this extra exclusion
تصنيف محلي حسب نوع الملف، مع مراجعة الأنواع غير المؤكدة. لا توجد خدمات سحابية أو اشتراك. المراقبة تعتمد على إشعارات ويندوز، ويزيد النشاط مؤقتًا عند التحقق من الملفات الكبيرة.|Local rules classify files, with review for uncertain types. No cloud service or subscription. Windows file notifications keep monitoring light; checking large files may briefly use more resources.
خروج من التطبيق|Exit app
إيقاف مؤقت|Pause sorting
استئناف الترتيب|Resume sorting
جارٍ إتمام العملية…|Working…
● المراقبة مفعّلة|● Monitoring is on
● الترتيب متوقف مؤقتًا|● Sorting is paused
رتّب — المراقبة مفعّلة|Cyvebex — Monitoring is on
رتّب — متوقف مؤقتًا|Cyvebex — Paused
فتح رتّب|Open Cyvebex
إيقاف / استئناف|Pause / Resume
خروج|Exit
التبديل إلى الوضع النهاري|Switch to light mode
التبديل إلى الوضع الليلي|Switch to dark mode
انتظر انتهاء نقل الملف ثم بدّل المظهر.|Wait for the current transfer to finish before changing the theme.
تعديل القسم|Edit category
قسم حفظ جديد|New save category
مثال: pdf, zip أو png, jpg. القسم المخصص يأخذ الأولوية على الأقسام الأساسية.|Example: pdf, zip or png, jpg. Custom categories take priority over default categories.
اختيار مجلد الحفظ…|Choose destination folder…
اختر مجلدًا موجودًا أو أنشئ مجلدًا جديدًا|Choose an existing folder or create a new one
حفظ التعديلات|Save changes
إضافة القسم|Add category
عدّل قسمك|Edit your category
مكان جديد لأشياءك|A new place for your files
اختر الاسم والصيغ والمجلد، وسيتابع التطبيق الملفات الجديدة من أماكن المراقبة الحالية.|Choose a name, formats and folder. Cyvebex will sort new files from your watched locations.
اسم القسم|Category name
يحفظ الملفات في|Save files to
صيغ الملفات|File formats
اختر مجلد الحفظ أولًا.|Choose a destination folder first.
جارٍ الحفظ…|Saving…
لها الأولوية على التصنيف الأساسي للملفات الجديدة.|These formats take priority for new files.
تم التقاط الملف؛ ننتظر اكتمال الحفظ|File detected; waiting for saving to finish
مراقبة مباشرة + فحص احتياطي|Live monitoring + fallback checks
تتم متابعة الملفات بالفحص الاحتياطي|Following files with fallback checks
انقطع التنبيه الفوري؛ الفحص الاحتياطي مفعّل|Live notifications disconnected; fallback checks are active
مجلد غير متاح؛ راجع أماكن المراقبة|A folder is unavailable; check watched folders
هذه صفحة ويب محفوظة، وليست ملف صورة. لحفظ صورة من المتصفح استخدم «حفظ الصورة باسم». تبقى الصفحة ومرفقاتها معًا في مكانها.|This is a saved web page, not an image. Use Save image as in your browser to save the image itself. The page and its resources stay together.
اختصار إنترنت يحتاج مراجعة الوجهة.|This internet shortcut needs a destination review.
نوع غير مؤكد أو ملف مشروع؛ اختر التصنيف يدويًا إذا كان ملفًا مستقلًا.|Uncertain type or project file. Choose a category only if this file is standalone.
ملف تشغيل أو اختصار؛ يبقى بمكانه لحماية مسارات البرامج. يمكن إنشاء اختصار له داخل القسم.|An executable or shortcut stays in place to protect program paths. You can create a shortcut in the category.
نوع غير مؤكد؛ يحتاج مراجعة.|Uncertain type; review needed.
اختصار غير معتاد؛ يحتاج مراجعة.|Unusual shortcut; review needed.
عملية توقفت؛ افحص الأصل والوجهة قبل أي تعديل.|A transfer was interrupted. Check the original and destination before making changes.
افحص المصدر والوجهة؛ لا يتم حذف أي نسخة إضافية تلقائيًا.|Check the source and destination. Additional copies are not deleted automatically.
المجلد غير موجود.|The folder does not exist.
اختر مجلدًا موجودًا.|Choose an existing folder.
هذا المجلد مستثنى أو تابع للنظام أو رابط لمكان آخر.|This folder is excluded, a system folder or a link to another location.
اختر مجلدًا محددًا، وليس القرص أو مجلد المستخدم بالكامل.|Choose a specific folder rather than a whole drive or your entire user folder.
هذا المجلد وجهة حفظ؛ لا يمكن مراقبته أيضًا.|This folder is a save destination and cannot also be watched.
لا تجعل الوجهة مجلد مراقبة أو مجلدًا يحتوي عليه.|The destination cannot be a watched folder or contain one.
اختر وجهة مستقلة عن الأقسام الأخرى.|Choose a destination separate from other categories.
الملف خارج نطاق النقل المسموح.|The file is outside the allowed transfer scope.
الملف غير موجود.|The file does not exist.
الاختصار يشير إلى مجلد محمي.|The shortcut points to a protected folder.
صفحة الويب مرتبطة بمجلد مرفقات؛ نتركهما معًا لحماية العرض.|This web page has a resource folder. Both stay together to preserve the page.
هذا النوع يبقى في مكانه. استخدم إنشاء اختصار للتطبيق أو اللعبة.|This file type stays in place. Use Create shortcut for the app or game.
التحقق من النسخة لم ينجح؛ الأصل محفوظ.|Copy verification failed. The original was kept.
تغيّر المصدر؛ احتفظنا بالنسختين.|The source changed. Both copies were kept.
تحقق المحتوى يحتاج مراجعة.|Content verification needs review.
هذه العملية لا يمكن التراجع عنها تلقائيًا.|This operation cannot be undone automatically.
يوجد ملف بالاسم الأصلي؛ لن نستبدله.|The original name is already in use. Nothing was overwritten.
المجلد الأصلي غير موجود.|The original folder does not exist.
تغير الملف بعد النقل؛ أوقفنا التراجع لحماية التعديلات.|The file changed after moving. Undo was stopped to preserve the edits.
تعذر التحقق من النسخة المسترجعة.|The restored copy could not be verified.
اختر التطبيقات أو ألعاب.|Choose Applications or Games.
هذا العنصر مستثنى أو غير موجود.|This item is excluded or no longer exists.
إنشاء الاختصار متاح لملفات exe وlnk فقط.|Shortcut creation is available for EXE and LNK files only.
الاختصار يشير إلى مسار مستثنى أو غير واضح.|The shortcut points to an excluded or uncertain path.
أضف صيغة واحدة على الأقل، مثل png أو pdf.|Add at least one format, such as png or pdf.
اكتب اسمًا من 1 إلى 40 حرفًا، بدون رموز المسارات.|Use 1–40 characters without path separators or invalid filename characters.
يمكن تعديل صيغ الأقسام المخصصة فقط.|Only custom category formats can be edited.
هذا الاسم مستخدم؛ اختر اسمًا آخر.|This name is already in use. Choose another.
الأقسام الأساسية لا تُزال.|Default categories cannot be removed.
القسم غير موجود.|The category does not exist.
الصورة في مسار مستثنى أو رابط؛ اختر صورة أخرى.|This image is in an excluded or linked path. Choose another image.
ملف تخصيص المجلد رابط؛ لم نعدّله.|The folder settings file is a link and was left unchanged.
ملف التخصيص رابط؛ لم نعدّله.|The customization file is a link and was left unchanged.
اختر صورة أصغر من 50 ميجابايت.|Choose an image smaller than 50 MB.
أبعاد الصورة كبيرة جدًا؛ اختر صورة حتى 12000 بكسل.|The image is too large. Choose an image up to 12000 pixels per side.
";
    /// <summary>
    /// Parses Table into a map from Arabic key to English text by splitting on newlines and cutting
    /// each line at its first bar.
    /// </summary>
    static Dictionary<string,string> Build()
    {
      Dictionary<string,string> d = new Dictionary<string,string>();
      // The empty line right after @" has no bar, so i is -1, and a line starting with a bar gives
      // i of 0. Both are skipped, so no empty key is ever stored. Trim removes the indentation and
      // also a trailing carriage return if the source has CRLF line endings. Assigning through the
      // indexer instead of Add means a repeated key does not throw; the later line in the table
      // wins.
      foreach (string line in Table.Split('\n')) { int i=line.IndexOf('|'); if (i>0) d[line.Substring(0,i).Trim().Replace("\\n","\n")]=line.Substring(i+1).Trim().Replace("\\n","\n"); }
      return d;
    }
    /// <summary>
    /// Built once on first use of the class. Table is a compile-time constant, so it is already
    /// available when this initializer runs.
    /// </summary>
    static readonly Dictionary<string,string> English = Build();
    /// <summary>
    /// The order of the steps below matters. A whole-string table hit beats any pattern, and a path
    /// beats both patterns and splitting. The first matching pattern wins, and bullet splitting is
    /// tried before newline splitting. Recursion always ends because each nested call gets a
    /// strictly shorter piece: a captured group behind a fixed prefix, a segment without the bullet
    /// separator, or a line without a newline.
    /// </summary>
    public static string Translate(string text, string language)
    {
      // The comparison is ordinal and case-sensitive, so only exactly "en" translates; "EN",
      // "en-US" or a null language return the Arabic unchanged. Null or empty text is returned as
      // given, so a null input gives null back.
      if (language != "en" || string.IsNullOrEmpty(text)) return text;
      string exact;
      // An exact hit returns at once. This also keeps multi-line table entries, such as the
      // two-line privacy note, together instead of splitting them line by line further down.
      if (English.TryGetValue(text, out exact)) return exact;
      // Text that starts with a drive letter, a colon and a slash or backslash, such as "C:\Users"
      // or "D:/Data", is treated as a path and kept as is. This also stops the recursive calls
      // below from altering folder names inside a path that a pattern captured.
      if (System.Text.RegularExpressions.Regex.IsMatch(text, "^[A-Za-z]:[\\\\/]")) return text;
      // Each entry pairs an anchored Arabic pattern with an English replacement that uses $1 and
      // $2 for the captured parts. The array is built anew on every call that reaches this point.
      // Because the loop stops at the first match, a pattern must not sit behind a shorter one
      // that would also match its text.
      string[][] patterns = new string[][]{
        new[]{"^تم النقل إلى «(.+)»$","Moved to “$1”"},new[]{"^بانتظار قرارك: (.+)$","Needs review: $1"},new[]{@"^(\d+) من (\d+) مجلدات متصلة$","$1 of $2 folders connected"},new[]{@"^(\d+) ملفات قيد الانتظار$","$1 files waiting"},
        new[]{"^اختر مكان حفظ (.+)$","Choose a destination for $1"},new[]{"^إزالة القسم «(.+)»؟$","Remove “$1”?"},new[]{"^اختر صورة لأيقونة «(.+)»$","Choose an icon image for “$1”"},
        new[]{"^ملف موجود يمكن نقله إلى «(.+)». لن ينتقل حتى تختار ذلك.$","Existing file that can move to “$1”. It stays in place until you decide."},new[]{"^تعذر الوصول: (.+)$","Cannot access: $1"},new[]{"^تعذر النقل: (.+)$","Could not move: $1"},new[]{"^لم يكتمل النقل: (.+)$","Transfer not completed: $1"},
        new[]{"^تعارض مع القسم: (.+)$","Conflicts with category: $1"},new[]{"^الصيغ: (.+)$","Formats: $1"},new[]{"^تعذر إتمام الطلب: (.+)$","Could not complete the request: $1"},
        new[]{"^صيغة غير صالحة: (.+). مثال: png, jpg, pdf$","Invalid format: $1. Example: png, jpg, pdf"},new[]{"^الصيغة (.+) خاصة بالتشغيل أو النظام أو الملفات المؤقتة؛ لا نسمح بنقلها تلقائيًا.$","The format $1 is executable, system or temporary data and cannot be sorted automatically."},
        new[]{"^الصيغة (.+) مرتبطة بالقسم «(.+)». عدّل القسم الآخر أولًا.$","The format $1 already belongs to “$2”. Edit that category first."}};
      // Patterns are tried in array order against the whole text, and the ^ and $ anchors require
      // the entire string to fit.
      foreach (string[] p in patterns)
      {
        // Singleline lets '.' match a newline, so a captured name or detail, such as the message
        // after "تعذر النقل: ", can span several lines and still match.
        System.Text.RegularExpressions.Match name = System.Text.RegularExpressions.Regex.Match(text, p[0], System.Text.RegularExpressions.RegexOptions.Singleline);
        // A pattern that does not match moves the loop on. A matching one is applied twice, here
        // to read the groups and in Replace below, with the same options, so both see the same
        // captures.
        if (!name.Success) continue;
        // Replace first produces the English sentence around the Arabic captures, which are still
        // untranslated; for example, "بانتظار قرارك: الصور" becomes "Needs review: الصور".
        string result = System.Text.RegularExpressions.Regex.Replace(text, p[0], p[1], System.Text.RegularExpressions.RegexOptions.Singleline);
        // Each captured value is translated with the same language, skipping group 0, which is the
        // whole match. Every occurrence of that value in the result is then replaced: "الصور" maps
        // to "Pictures", giving "Needs review: Pictures". In "3 من 5 مجلدات متصلة", the captures
        // "3" and "5" find no entry, pattern, bullet or newline, so they come back unchanged and
        // the result is "3 of 5 folders connected". A captured path stays as is because of the
        // drive-letter check.
        foreach (System.Text.RegularExpressions.Group group in name.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1)) result = result.Replace(group.Value, Translate(group.Value, language));
        // Only the first matching pattern is applied; later patterns are never tried for this
        // text.
        return result;
      }
      // Status lines joined by two spaces, a bullet and two spaces are translated segment by
      // segment and rejoined with the same separator. StringSplitOptions.None keeps empty
      // segments, so the number of separators is preserved. A segment that still holds newlines is
      // split further by the next step in its own call.
      if (text.Contains("  •  ")) return string.Join("  •  ", text.Split(new string[]{"  •  "}, StringSplitOptions.None).Select(x=>Translate(x,language)));
      // Multi-line text that is not a single table entry is translated line by line. A message
      // built from several known sentences therefore comes out fully English, while unknown lines
      // stay Arabic.
      if (text.Contains("\n")) return string.Join("\n", text.Split('\n').Select(x=>Translate(x,language)));
      // When no rule applies, the Arabic text is the fallback. A caller can tell whether a
      // translation happened only by comparing the result with the input.
      return text;
    }
  }
  /// <summary>
  /// Pairs a Key that code reads from the selected item with a Label shown to the user. Overriding
  /// ToString makes Windows Forms lists without a display member, and WPF item controls without a
  /// template or display path, show Label. If Label is null, ToString returns null.
  /// </summary>
  public class CategoryChoice { public string Key { get; set; } public string Label { get; set; } public override string ToString() { return Label; } }
}
