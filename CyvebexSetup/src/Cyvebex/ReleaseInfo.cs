/*
 * Compile-time constants holding the release version strings and the addresses used for updates
 * and the store.
 */
using System;
namespace Cyvebex {
    public static class ReleaseInfo {
        public const string Version = "1.0.1";
        public const string DisplayVersion = "1.0.1";
        public const string UpdateOrigin = "https://updates.example";
        public const string StoreUrl = "https://store.example/";
    }
}
