/*
 * Drives Updater against an UpdateServer that publishes release 8 from a release folder and the
 * client folder. Each test builds its own temporary tree with an older l2.ini, an identical
 * interface.u and no npcgrp.dat, so a check should find exactly two files to install. The Check
 * helper runs Recover, Verify, CheckCompatibility and Check in that order. Snapshot compares the
 * client before and after a step to prove that the step wrote nothing. The tests cover install
 * with backup, resumed downloads, the offline manifest, journal rollback, cancellation, refused
 * manifests, client compatibility and PreserveConnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SyraTix.Tests
{
    /// <summary>
    /// A client with outdated files, a release of newer ones published by the stand-in server, and
    /// an Updater joined to it as Launcher.RunCheck makes one.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit runs each test on a new instance, so every test gets its own GUID-named root and
        /// nothing leaks between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "syratix-" + Guid.NewGuid().ToString("N"));
        readonly string client, release, cache, bundled;
        readonly UpdateServer server = new UpdateServer();
        readonly Updater updater;
        readonly Manifest published;

        public UpdaterTests()
        {
            // Nothing ever creates bundled, so the stable.json and files paths built from it point
            // at nothing on disk.
            client = Path.Combine(dir, "client"); release = Path.Combine(dir, "release"); cache = Path.Combine(dir, "cache"); bundled = Path.Combine(dir, "patch");
            Write(client, "system/L2.exe", "exe"); Write(client, "system/Core.dll", "core"); Write(client, "system/Engine.dll", "engine");
            Write(client, "system/l2.ini", "ini old"); Write(client, "system/interface.u", "interface");
            // Compared with the client, l2.ini differs, interface.u matches and npcgrp.dat is new,
            // so only l2.ini and npcgrp.dat should be reported.
            Write(release, "system/l2.ini", "ini new"); Write(release, "system/interface.u", "interface"); Write(release, "system/npcgrp.dat", "npc table 2026");
            // The client folder is passed as well, and the compatibility test expects the manifest
            // to reject this client once its Engine.dll, Core.dll or L2.exe change.
            published = server.Publish(8, release, client);
            // Both callbacks do nothing, and ReleaseFloor 8 equals the published release.
            updater = new Updater(client, cache, server.PublicKey, (s, p) => { }, () => { }, server) { ReleaseFloor = 8 };
        }

        /// <summary>
        /// The updater is disposed before the whole temporary tree is deleted recursively.
        /// </summary>
        public void Dispose() { updater.Dispose(); Directory.Delete(dir, true); }

        static void Write(string root, string path, string text)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        string Read(string path) { return File.ReadAllText(Path.Combine(client, path)); }

        Dictionary<string, string> Snapshot()
        {
            // Maps every full path under the client to its text, so equal snapshots mean no file
            // was added, removed or changed.
            return Directory.GetFiles(client, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
        }

        /// <summary>The steps of Launcher.RunCheck before any install.</summary>
        async Task<Tuple<Manifest, List<PatchFile>>> Check()
        {
            // Recover runs first, so an interrupted install is rolled back before the client is
            // compared with the manifest.
            updater.Recover();
            var m = updater.Verify(await updater.LoadManifest(Path.Combine(bundled, "stable.json"), CancellationToken.None), updater.MinimumRelease);
            updater.CheckCompatibility(m);
            return Tuple.Create(m, updater.Check(m));
        }

        /// <summary>
        /// A JSON round trip gives a deep copy, so a test can change paths or expiry and re-sign
        /// without altering published.
        /// </summary>
        Manifest Copy() { return Json.Read<Manifest>(Json.Write(published)); }

        [Fact]
        public async Task CheckReportsExactlyTheChangedFilesAndWritesNothing()
        {
            var before = Snapshot();
            var changed = (await Check()).Item2;
            // The paths are sorted so the assertion does not depend on the order Check returns
            // them in.
            Assert.Equal(new[] { "system/l2.ini", "system/npcgrp.dat" }, changed.Select(f => f.path).OrderBy(p => p));
            // Check must only read, so the client must look exactly as it did before.
            Assert.Equal(before, Snapshot());
            Assert.False(updater.UsedOfflineManifest);
        }

        [Fact]
        public async Task ApplyInstallsTheReleaseAndKeepsTheOldFile()
        {
            var check = await Check();
            await updater.Apply(check.Item1, check.Item2, Path.Combine(bundled, "files"), CancellationToken.None);
            // A second Check that finds nothing proves every reported file was installed.
            Assert.Empty((await Check()).Item2);
            Assert.Equal("ini new", Read("system/l2.ini"));
            Assert.Equal("npc table 2026", Read("system/npcgrp.dat"));
            Assert.Equal("8", File.ReadAllText(Path.Combine(cache, "release.txt")));
            // The replaced l2.ini is kept under previous in the backup folder, and
            // transaction.json is gone once Apply commits.
            Assert.Equal("ini old", Read("L2Talrator-Launcher-Backup/previous/system/l2.ini"));
            Assert.False(File.Exists(Path.Combine(client, "L2Talrator-Launcher-Backup", "transaction.json")));
        }

        [Fact]
        public async Task ApplyResumesAPartialDownloadWithARange()
        {
            var check = await Check();
            var npc = check.Item2.Single(f => f.path == "system/npcgrp.dat");
            // The part file holds the 9 characters of "npc table", so the download should resume
            // from byte 9 and append only " 2026".
            File.WriteAllText(Path.Combine(cache, npc.sha256 + ".bin.part"), "npc table");
            await updater.Apply(check.Item1, check.Item2, Path.Combine(bundled, "files"), CancellationToken.None);
            Assert.Contains("/launcher/files/" + npc.sha256 + " from 9", server.Requests);
            Assert.Equal("npc table 2026", Read("system/npcgrp.dat"));
        }

        [Fact]
        public async Task OfflineUsesTheManifestCachedOnline()
        {
            // This online load caches the manifest that the offline load must return unchanged.
            var online = await updater.LoadManifest(Path.Combine(bundled, "stable.json"), CancellationToken.None);
            server.Offline = true;
            Assert.Equal(online, await updater.LoadManifest(Path.Combine(bundled, "stable.json"), CancellationToken.None));
            Assert.True(updater.UsedOfflineManifest);
        }

        [Fact]
        public async Task OfflineWithNoLocalCopyFails()
        {
            // With the cache empty and no bundled stable.json, LoadManifest has nothing to fall
            // back on and throws.
            server.Offline = true;
            var e = await Assert.ThrowsAsync<IOException>(() => updater.LoadManifest(Path.Combine(bundled, "stable.json"), CancellationToken.None));
            Assert.Equal("No valid local update is available. Please check your connection.", e.Message);
        }

        [Fact]
        public void RecoverRollsBackAnInterruptedInstall()
        {
            // Left as Apply leaves it after replacing l2.ini and adding npcgrp.dat, before the commit.
            Write(client, "L2Talrator-Launcher-Backup/previous/system/l2.ini", "ini old");
            Write(client, "system/l2.ini", "ini new"); Write(client, "system/npcgrp.dat", "npc table 2026");
            var journal = new Journal();
            // An entry with existed true is restored from previous, and one with existed false was
            // new and is deleted.
            journal.entries.Add(new JournalEntry { path = "system/l2.ini", existed = true });
            journal.entries.Add(new JournalEntry { path = "system/npcgrp.dat", existed = false });
            Write(client, "L2Talrator-Launcher-Backup/transaction.json", Json.Write(journal));
            updater.Recover();
            Assert.Equal("ini old", Read("system/l2.ini"));
            Assert.False(File.Exists(Path.Combine(client, "system", "npcgrp.dat")));
            Assert.False(File.Exists(Path.Combine(client, "L2Talrator-Launcher-Backup", "transaction.json")));
        }

        [Fact]
        public async Task CancelledApplyLeavesTheClientUnchanged()
        {
            var check = await Check();
            var before = Snapshot();
            using (var cancel = new CancellationTokenSource())
            {
                // The token is cancelled before Apply starts, so Apply must throw
                // OperationCanceledException or a subclass and leave every client file untouched.
                cancel.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.Apply(check.Item1, check.Item2, Path.Combine(bundled, "files"), cancel.Token));
            }
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public async Task StatusCarriesTheFlagAndTheNews()
        {
            server.GameOnline = false;
            server.News = new[] { new LauncherNews { title = "Siege", description = "Saturday at 20:00" } };
            var info = Json.Read<LauncherInfo>(await updater.GetText("/launcher/info", 16384, CancellationToken.None));
            Assert.False(info.game_online);
            Assert.Equal("Siege", info.news[0].title);
            Assert.Equal("Saturday at 20:00", info.news[0].description);
        }

        [Fact]
        public void VerifyRefusesBadManifests()
        {
            // Each altered copy is re-signed with this server's key, so only the one changed field
            // can cause a refusal; the unaltered copy passes with a minimum of 8.
            Assert.Equal(8, updater.Verify(server.Sign(Copy()), 8).release);
            // A new UpdateServer signs with a different key.
            Assert.Throws<IOException>(() => updater.Verify(new UpdateServer().Sign(Copy()), 8));
            var expired = Copy(); expired.expires = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
            Assert.Throws<IOException>(() => updater.Verify(server.Sign(expired), 8));
            // Release 8 falls below the required minimum of 9.
            Assert.Throws<IOException>(() => updater.Verify(server.Sign(Copy()), 9));
            var unapproved = Copy(); unapproved.files[0].path = "system/evil.dll";
            Assert.Throws<IOException>(() => updater.Verify(server.Sign(unapproved), 8));
            var duplicate = Copy(); duplicate.files[1].path = duplicate.files[0].path;
            Assert.Throws<IOException>(() => updater.Verify(server.Sign(duplicate), 8));
        }

        [Fact]
        public void CompatibilityNeedsTheTestedClient()
        {
            // This passes on the exact client the release was published from.
            updater.CheckCompatibility(published);
            Write(client, "system/Engine.dll", "engine other");
            Assert.Throws<IOException>(() => updater.CheckCompatibility(published));
            // Once the manifest itself replaces Engine.dll, a changed local Engine.dll is
            // accepted, but Core.dll and L2.exe must still match.
            var replacesEngine = Copy(); replacesEngine.files[0].path = "system/Engine.dll";
            updater.CheckCompatibility(replacesEngine);
            Write(client, "system/Core.dll", "core other");
            Assert.Throws<IOException>(() => updater.CheckCompatibility(replacesEngine));
            Write(client, "system/Core.dll", "core"); Write(client, "system/L2.exe", "exe other");
            Assert.Throws<IOException>(() => updater.CheckCompatibility(replacesEngine));
        }

        [Fact]
        public async Task PreserveConnectionLeavesL2IniOut()
        {
            // With PreserveConnection, Check drops l2.ini, and Apply refuses it even when it is
            // passed in directly, so the old file stays.
            updater.PreserveConnection = true;
            var check = await Check();
            Assert.Equal(new[] { "system/npcgrp.dat" }, check.Item2.Select(f => f.path));
            var ini = published.files.Where(f => f.path == "system/l2.ini").ToList();
            await Assert.ThrowsAsync<IOException>(() => updater.Apply(check.Item1, ini, Path.Combine(bundled, "files"), CancellationToken.None));
            Assert.Equal("ini old", Read("system/l2.ini"));
        }
    }
}
