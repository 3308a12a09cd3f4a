// Checking and downloading updates against the release server's stand-in (stubs/update-server),
// which these tests start on port 443 and stop again; `server.py trust` must have run once.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Cyvebex;
using Xunit;

namespace Cyvebex.Tests {
/// <summary>
/// Runs the update server script as a shared xUnit class fixture in a temporary folder, waiting up
/// to ten seconds for port 443 to accept connections. It tears down by killing the process and
/// deleting the folder. The tests publish random 300000-byte installers through the script. They
/// check that UpdateClient.Check reads the release and that Download reports progress ending at 100
/// and writes exactly the published bytes. They also check that swapped bytes, a release signed
/// with a different key, and version 1.0.1, which the test treats as the current version, each
/// throw IOException.
/// </summary>
public sealed class UpdateServer : IDisposable {
	public readonly string Folder=Path.Combine(Path.GetTempPath(),"cyvebex-releases-"+Guid.NewGuid().ToString("N"));
	readonly string script;
	readonly Process server;
	public UpdateServer(){
		var repository=AppDomain.CurrentDomain.BaseDirectory;
		while(!Directory.Exists(Path.Combine(repository,"stubs")))repository=Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar));
		script=Path.Combine(repository,"stubs","update-server","server.py");
		Directory.CreateDirectory(Folder);
		server=Process.Start(new ProcessStartInfo("python3","\""+script+"\" serve \""+Folder+"\""){UseShellExecute=false});
		Sandbox.WaitFor(()=>{ try { using(new TcpClient("127.0.0.1",443))return true; } catch(SocketException) { return false; } },"update server listening",10);
	}
	/// <summary>Publishes bytes as the installer of a version and returns the served file.</summary>
	public string Publish(byte[] installer,string version){
		var file=Path.Combine(Folder,"installer.bin"); File.WriteAllBytes(file,installer);
		Process.Start(new ProcessStartInfo("python3","\""+script+"\" publish \""+Folder+"\" \""+file+"\" "+version){UseShellExecute=false}).WaitForExit();
		// Returns the served path so a test can overwrite it and swap the bytes after publishing.
		return Path.Combine(Folder,"releases","Cyvebex-Setup-"+version+".exe");
	}
	public void Dispose(){ server.Kill(); server.WaitForExit(); Directory.Delete(Folder,true); }
}

public class UpdateClientTests : IClassFixture<UpdateServer> {
	readonly UpdateServer server;
	public UpdateClientTests(UpdateServer server){ this.server=server; }
	/// <summary>
	/// A given seed always yields the same bytes, so each test's seeds give it distinct installers.
	/// </summary>
	static byte[] Installer(int seed){ var bytes=new byte[300000]; new Random(seed).NextBytes(bytes); return bytes; }

	[Fact]
	public void ChecksAndDownloadsANewerRelease(){
		var installer=Installer(1); server.Publish(installer,"1.0.2");
		var release=UpdateClient.Check();
		Assert.Equal("1.0.2",release.version); Assert.True(UpdateClient.IsNewer(release));
		var progress=new List<int>(); var folder=Path.Combine(server.Folder,"download-"+Guid.NewGuid().ToString("N"));
		var file=UpdateClient.Download(release,folder,progress.Add);
		Assert.Equal("Cyvebex-Setup.exe",Path.GetFileName(file)); Assert.Equal(installer,File.ReadAllBytes(file)); Assert.Equal(100,progress[progress.Count-1]);
	}

	[Fact]
	public void RefusesOtherBytesAnotherKeyAndTheCurrentVersion(){
		var served=server.Publish(Installer(2),"1.0.2");
		var release=UpdateClient.Check();
		// Overwriting the served file after Check keeps the release data but changes the bytes, so
		// Download must throw and leave the download folder empty.
		File.WriteAllBytes(served,Installer(3));
		var folder=Path.Combine(server.Folder,"download-"+Guid.NewGuid().ToString("N"));
		Assert.Throws<IOException>(()=>UpdateClient.Download(release,folder,null));
		Assert.Empty(Directory.GetFiles(folder,"*",SearchOption.AllDirectories));
		// Signs an otherwise valid release with a freshly generated 2048-bit RSA key, so only the
		// signing key differs.
		using(var rsa=new RSACryptoServiceProvider(2048)){
			var payload=Encoding.UTF8.GetBytes(Disk.Json().Serialize(release));
			File.WriteAllText(Path.Combine(server.Folder,"release.json"),Disk.Json().Serialize(new SignedRelease{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))}));
		}
		Assert.Throws<IOException>(()=>UpdateClient.Check());
		// Publishing 1.0.1 restores a properly signed release that Check accepts but Download
		// refuses.
		server.Publish(Installer(4),"1.0.1");
		var current=UpdateClient.Check();
		Assert.Throws<IOException>(()=>UpdateClient.Download(current,folder,null));
	}

	[Fact]
	public void VerifyRefusesForgedTamperedMalformedAndOutOfPolicyEnvelopes(){
		UpdateTests.Run((passed,label)=>Assert.True(passed,label));
	}
}
}
