/*
 * Exercises the signed update path end to end with a throwaway RSA key. A local delegate signs
 * release manifests into envelopes, and UpdateClient.Verify is expected to accept genuine ones and
 * throw IOException for tampered, forged, malformed or out-of-policy ones, while IsNewer is probed
 * on equal and bumped versions. Each outcome goes to the caller's check callback with a label, and
 * a final case confirms that old settings JSON still loads.
 */
namespace Cyvebex;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class UpdateTests {
	public static void Run(Action<bool, string> check) {
		// A fresh 2048-bit key is made on every run, and PersistKeyInCsp set to false keeps it
		// from being stored in the key container after disposal.
		using (var rsa = new RSACryptoServiceProvider(2048)) {
			rsa.PersistKeyInCsp = false;
			string publicKey = rsa.ToXmlString(false);
			// Serializes the manifest, signs its UTF-8 bytes with SHA-256, and wraps both as
			// Base64 in a SignedRelease; because it reads release only when called, later edits to
			// release are signed fresh.
			Func<ReleaseManifest, string> sign = delegate(ReleaseManifest release) {
				byte[] payload = Encoding.UTF8.GetBytes(Disk.Json().Serialize(release));
				return Disk.Json().Serialize(new SignedRelease
				{
					payload = Convert.ToBase64String(payload),
					signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
				});
			};
			var release = new ReleaseManifest
			{
				version = "1.0.1", url = "https://updates.example/releases/Cyvebex-Setup-1.0.1.exe", bytes = 15000000,
				sha256 = new string('a', 64), notes = "Public release"
			};
			string envelope = sign(release);
			var verified = UpdateClient.Verify(envelope, publicKey);
			// The check passes only if Verify returns the 1.0.1 payload and IsNewer reports false
			// for it.
			check(verified.version == "1.0.1" && !UpdateClient.IsNewer(verified),
				"signed current release verifies and does not downgrade or reinstall");
			var current = new Version("1.0.1");
			// Bumps the build field, so 1.0.1 becomes 1.0.2.
			release.version = new Version(current.Major, current.Minor, current.Build + 1).ToString();
			check(UpdateClient.IsNewer(UpdateClient.Verify(sign(release), publicKey)), "newer signed semantic version is recognized");
			// Passes only when Verify throws IOException; any other exception type escapes Run,
			// and a normal return fails the check.
			Action<string, string> expectUntrusted = delegate(string json, string label) {
				bool untrusted = false;
				try { UpdateClient.Verify(json, publicKey); }
				catch (IOException) { untrusted = true; }
				check(untrusted, label);
			};
			// Keeps the original signature but swaps in a {} payload, so the signature no longer
			// matches the bytes.
			var tampered = Disk.Json().Deserialize<SignedRelease>(envelope);
			tampered.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"));
			expectUntrusted(Disk.Json().Serialize(tampered), "tampered release payload is rejected");
			var forged = Disk.Json().Deserialize<SignedRelease>(envelope);
			forged.signature = Convert.ToBase64String(new byte[256]);
			expectUntrusted(Disk.Json().Serialize(forged), "forged signature is rejected");
			string[] unsafeUrls = new[] {
				"http://updates.example/releases/update.exe",
				"https://example.com/releases/update.exe",
				"https://updates.example/other/update.exe",
				"https://updates.example/releases/update.exe?x=1",
				"https://updates.example/releases/update.zip"
			};
			foreach (string url in unsafeUrls) {
				release.url = url;
				expectUntrusted(sign(release), "unsafe update URL rejected: " + url);
			}
			release.url = "https://updates.example/releases/update.exe";
			// 67108865 is one byte over 64 MiB, and 65537 below is one character over 64 KiB.
			release.bytes = 67108865;
			expectUntrusted(sign(release), "oversized update metadata rejected");
			release.bytes = 1;
			release.sha256 = "invalid";
			expectUntrusted(sign(release), "invalid SHA-256 metadata rejected");
			expectUntrusted("not json", "invalid release JSON rejected");
			expectUntrusted(new string('a', 65537), "oversized release envelope rejected");
			var migrated = Disk.Json().Deserialize<Settings>("{\"DarkMode\":true,\"Language\":\"en\"}");
			check(!migrated.DisableAnimations && migrated.DarkMode && migrated.Language == "en",
				"public release migration preserves old preferences");
		}
	}
}
