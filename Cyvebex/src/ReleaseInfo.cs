/*
 * Holds the release version, the version shown to users and the update and store addresses as
 * compile-time constants for the whole app.
 */
using System;

namespace Cyvebex {
	/// <summary>
	/// Release constants that must have one in-process source.
	/// </summary>
	public static class ReleaseInfo {
		public const string Version = "1.0.1";
		public const string DisplayVersion = "1.0.1";
		public const string UpdateOrigin = "https://updates.example";
		public const string StoreUrl = "https://store.example/";
	}
}
