// The installer's payload and path rules, through its Package class (the Setup window class
// itself cannot load under Mono). The installer has its own Cyvebex.* copies, hence the alias.
extern alias setup;
using System;
using System.IO;
using Xunit;
using Package = setup::CyvebexSetup.Package;

namespace Cyvebex.Tests {
/// <summary>
/// Checks that Package.Extract writes the program and its theme icons into a new folder and returns
/// exactly the files it wrote, with matching hashes. It also checks that SafePath refuses relative
/// escapes and rooted paths, and that CheckParents refuses a directory reached through a symbolic
/// link.
/// </summary>
public class PackageTests {
	[Fact]
	public void ExtractsTheVerifiedProgramAndThemes(){
		using(var s=new Sandbox()){
			var folder=Path.Combine(s.Root,"install");
			var files=Package.Extract(folder);
			// The extracted program must match, byte for byte, the Cyvebex.exe the tests run
			// beside, so the payload is neither altered nor replaced.
			Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Cyvebex.exe")),File.ReadAllBytes(Path.Combine(folder,"Cyvebex.exe")));
			Assert.Equal(35,Directory.GetFiles(Path.Combine(folder,"themes"),"*.ico",SearchOption.AllDirectories).Length);
			Assert.All(files,f=>Assert.Equal(f.Hash,Package.Hash(Package.SafePath(folder,f.Path))));
			// Equal counts mean the returned list covers every file on disk and adds none.
			Assert.Equal(Directory.GetFiles(folder,"*",SearchOption.AllDirectories).Length,files.Count);
		}
	}

	[Fact]
	public void RefusesPathsLeavingTheFolderOrThroughLinks(){
		using(var s=new Sandbox()){
			Assert.Throws<IOException>(()=>Package.SafePath(s.Root,"../escape.exe"));
			// A rooted path is refused even when it points inside the root.
			Assert.Throws<IOException>(()=>Package.SafePath(s.Root,Path.Combine(s.Root,"app.exe")));
			var real=Path.Combine(s.Root,"real"); Directory.CreateDirectory(real);
			// ln -s makes a real symbolic link, so this test needs ln on the path.
			var link=Path.Combine(s.Root,"linked"); System.Diagnostics.Process.Start("ln","-s \""+real+"\" \""+link+"\"").WaitForExit();
			Package.CheckParents(Path.Combine(real,"Cyvebex.exe"));
			Assert.Throws<IOException>(()=>Package.CheckParents(Path.Combine(link,"Cyvebex.exe")));
		}
	}
}
}
