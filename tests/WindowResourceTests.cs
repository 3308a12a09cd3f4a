// The window's resources: the embedded Main.xaml that App.Build loads, the theme art beside the
// program, and the credit lines App shows.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Cyvebex;
using Xunit;

namespace Cyvebex.Tests {
/// <summary>
/// Loads the Main.xaml resource embedded in the Engine assembly and checks that every x:Name the
/// window code looks up exists with the expected element type. It also checks that the theme
/// overlay starts collapsed and that a Card style targets Border. Separately, it validates the five
/// shipped icon themes and then a copied bundle, which passes until one icon is deleted. Finally,
/// it checks that two credit lines translate to fixed English text.
/// </summary>
public class WindowResourceTests {
	[Fact]
	public void MainXamlNamesWhatAppLooksUp(){
		XDocument xaml;
		using(var stream=typeof(Engine).Assembly.GetManifestResourceStream("Main.xaml"))xaml=XDocument.Load(stream);
		XNamespace x="http://schemas.microsoft.com/winfx/2006/xaml";
		Assert.Equal("Window",xaml.Root.Name.LocalName);
		// Maps each x:Name to its element's local name; ToDictionary throws on a duplicate name,
		// which also fails the test.
		var named=xaml.Descendants().Where(e=>e.Attribute(x+"Name")!=null).ToDictionary(e=>e.Attribute(x+"Name").Value,e=>e.Name.LocalName);
		var wanted=new[]{"RootSurface:Grid","ThemeOverlay:Canvas","Nav:StackPanel","PageScroll:ScrollViewer","Body:StackPanel","PageTitle:TextBlock","PageSub:TextBlock","Footer:TextBlock",
			"Pause:Button","ThemeToggle:Button","LanguageToggle:Button","BrandLogo:Image","BrandText:TextBlock","BrandTagline:TextBlock","PrivacyTitle:TextBlock","PrivacyDescription:TextBlock","VersionText:TextBlock"};
		// Each wanted entry is name:type, so Pause:Button passes only if the element named Pause
		// is a Button.
		foreach(var pair in wanted.Select(w=>w.Split(':')))Assert.True(named.ContainsKey(pair[0])&&named[pair[0]]==pair[1],pair[0]);
		var overlay=xaml.Descendants().First(e=>(string)e.Attribute(x+"Name")=="ThemeOverlay");
		Assert.Equal("Collapsed",(string)overlay.Attribute("Visibility"));
		Assert.Contains(xaml.Descendants(),e=>e.Name.LocalName=="Style"&&(string)e.Attribute(x+"Key")=="Card"&&(string)e.Attribute("TargetType")=="Border");
	}

	[Fact]
	public void ShippedThemesValidateUntilAFileIsMissing(){
		var program=AppDomain.CurrentDomain.BaseDirectory;
		foreach(var id in new[]{"classic","silver","color","mono","glass"})IconThemes.Validate(program,id);
		var copy=Path.Combine(Path.GetTempPath(),"cyvebex-bundle-"+Guid.NewGuid().ToString("N"));
		try {
			foreach(var file in Directory.GetFiles(Path.Combine(program,"themes"),"*",SearchOption.AllDirectories)){
				// Cutting off the program folder prefix keeps the themes/<id> layout under the new
				// root.
				var target=Path.Combine(copy,file.Substring(program.Length).TrimStart(Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file,target);
			}
			IconThemes.Validate(copy,"glass");
			// Removing a single icon from glass is enough to make validation of that theme throw.
			File.Delete(Path.Combine(copy,"themes","glass","audio.ico"));
			Assert.Throws<IOException>(()=>IconThemes.Validate(copy,"glass"));
		} finally { Directory.Delete(copy,true); }
	}

	[Fact]
	public void CreditLinesTranslate(){
		Assert.Equal("Developed by the Brightleaf team",Locale.Translate("تم تطوير التطبيق من قبل فريق نجمة الشمال","en"));
		Assert.Equal("Visit the Brightleaf store",Locale.Translate("زيارة متجر نجمة الشمال","en"));
	}
}
}
