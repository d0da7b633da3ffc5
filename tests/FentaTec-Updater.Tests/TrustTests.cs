/*
 * Runs the trust commands end to end: each test writes TRUSTEDPATHS values under per-profile
 * Variables keys in HKCU, calls Program.Main with -trust and the temporary bundle path, then reads
 * the values back. The constructor and Dispose bracket every test, so the root key is absent
 * before it and gone after it. Every registry path is AcadRoot plus a profile path.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace FentaTec.Updater.Tests
{
    /// <summary>
    /// Runs the -trust commands through Program.Main on the user's registry (Mono's own store
    /// under ~/.mono/registry). The keys are the test's own: it refuses to run where
    /// HKCU\SOFTWARE\Autodesk already exists, and deletes that key afterwards.
    /// </summary>
    public sealed class TrustTests : IDisposable
    {
        private const string Autodesk = @"SOFTWARE\Autodesk";
        private const string AcadRoot = Autodesk + @"\AutoCAD\";
        private const string Other = @"C:\Other";
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no dashes) keeps the bundle path unique to each
        /// test instance.
        /// </summary>
        private readonly string _bundle = Path.Combine(Path.GetTempPath(), "FentaTec-" + Guid.NewGuid().ToString("N") + ".bundle");
        private readonly string _entry;

        public TrustTests()
        {
            using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(Autodesk))
                if (existing != null) throw new InvalidOperationException("HKCU\\" + Autodesk + " exists already: not touching it");
            // The stored entries are expected with backslashes, so the temp path's '/' separators
            // are converted before comparing.
            _entry = _bundle.Replace('/', '\\');
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown if a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(Autodesk, false);
        }

        [Fact]
        public void Apply_AddsTheBundleOnceToSupportedProfilesOnly()
        {
            // Three profiles get the same starting value, but only the first is expected to
            // change.
            string[] profiles = { @"R24.1\ACAD-5101:40C", @"R24.0\ACAD-4101:40C", @"R24.1\Applications" };
            foreach (string p in profiles) SetTrustedPaths(p + @"\Profiles\Dessin", Other);

            Assert.Equal(0, Trust("apply"));
            // A second apply checks idempotence: the entries must not be appended twice.
            Assert.Equal(0, Trust("apply"));

            // The bundle is expected once as itself and once with a trailing \... after the
            // existing C:\Other entry.
            Assert.Equal(Other + ";" + _entry + ";" + _entry + @"\...", TrustedPaths(profiles[0] + @"\Profiles\Dessin"));
            Assert.Equal(Other, TrustedPaths(profiles[1] + @"\Profiles\Dessin"));
            Assert.Equal(Other, TrustedPaths(profiles[2] + @"\Profiles\Dessin"));
            Assert.Contains(_entry, File.ReadAllText(Log.Path));
        }

        [Fact]
        public void Remove_TakesBothEntriesOutAndCreatesNoVariables()
        {
            const string profiles = @"R25.0\ACAD-8101:40C\Profiles\";
            SetTrustedPaths(profiles + "Dessin", Other + ";" + _entry + ";" + _entry + @"\...");
            // This profile has no Variables key, so remove must leave it without one.
            Registry.CurrentUser.CreateSubKey(AcadRoot + profiles + "Vide").Dispose();

            Assert.Equal(0, Trust("remove"));

            Assert.Equal(Other, TrustedPaths(profiles + "Dessin"));
            using (RegistryKey empty = Registry.CurrentUser.OpenSubKey(AcadRoot + profiles + "Vide"))
                Assert.Empty(empty.GetSubKeyNames());
        }

        /// <summary>
        /// Builds the argument list -trust, verb, -bundle, path and returns Main's exit code, where
        /// 0 means success.
        /// </summary>
        private int Trust(string verb)
        {
            return Program.Main(new[] { "-trust", verb, "-bundle", _bundle });
        }

        private static void SetTrustedPaths(string profile, string value)
        {
            using (RegistryKey vars = Registry.CurrentUser.CreateSubKey(AcadRoot + profile + @"\Variables"))
                vars.SetValue("TRUSTEDPATHS", value);
        }

        private static string TrustedPaths(string profile)
        {
            using (RegistryKey vars = Registry.CurrentUser.OpenSubKey(AcadRoot + profile + @"\Variables"))
                return (string)vars.GetValue("TRUSTEDPATHS");
        }
    }
}
