/*
 * Runs the installer and launcher engines end to end against a local FeedServer. Most tests
 * publish files with PatchFeed.Publish into a temporary feed folder, install or update through
 * InstallerEngine or PatchEngine, and check the files, the .aurora metadata and the counters the
 * engine reports. Other tests call PatchEngine.Validate, PatchEngine.Recover and
 * ReliableTransfer.Download directly with hand-built manifests, journals and HTTP servers. The
 * launcher engine reads its feed back from the AuroraLauncher.json that the install wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Aurora;
using PatchFeedStandIn;
using Xunit;

// The install, update, repair and release-check jobs against the feed stand-in on 127.0.0.1. The tests of
// this class run one after another, so AURORA_FEED is set for one install at a time.
public class FeedTests {
    /// <summary>
    /// Manifests signed by PatchFeed.Sign verify against this key in the Validate and Update calls
    /// below.
    /// </summary>
    static readonly string Key = new StreamReader(typeof(InstallerEngine).Assembly.GetManifestResourceStream("Aurora.PublicKey")).ReadToEnd();
    /// <summary>
    /// Alternates relative path and file text, the form Feed.Publish takes; it holds three files.
    /// </summary>
    static readonly string[] Files = { "TwelveSky2.exe", "game v1", "Data/map.bin", "map", "Data/sound.bin", "sound" };
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Each call gives a new empty folder under the temp path, so no two tests share a game or feed
    /// folder.
    /// </summary>
    internal static string NewFolder() { string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }
    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is then released for a
    /// listener to take.
    /// </summary>
    internal static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    /// <summary>
    /// Owns one feed folder and a FeedServer serving it on a fresh port; Dispose stops the server
    /// but leaves the folder.
    /// </summary>
    sealed class Feed : IDisposable {
        public readonly string Folder = NewFolder(), Url; readonly FeedServer server;
        public Feed() { int port = FreePort(); server = new FeedServer(Folder, port); Url = "http://127.0.0.1:" + port + "/"; }
        /// <summary>
        /// Writes each path and text pair into a new game folder, creating subfolders such as Data,
        /// then publishes it. content/ keeps earlier files by hash, while the manifest and
        /// freshness files are replaced.
        /// </summary>
        public void Publish(long version, params string[] pathsAndTexts) {
            string game = NewFolder();
            for (int i = 0; i < pathsAndTexts.Length; i += 2) { string path = Path.Combine(game, pathsAndTexts[i]); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, pathsAndTexts[i + 1]); }
            PatchFeed.Publish(game, Folder, version);
        }
        public void Dispose() { server.Dispose(); }
    }
    /// <summary>
    /// AURORA_FEED is read by the installer to choose its feed; the install test checks that this
    /// call saves EN as the language and reports no desktop shortcut.
    /// </summary>
    static InstallResult Install(string feed, string root) {
        Environment.SetEnvironmentVariable("AURORA_FEED", feed);
        return InstallerEngine.Production(root, null).Install(None, true, "EN", false);
    }
    // The launcher's engine: the feed from the AuroraLauncher.json that the installer wrote.
    static PatchEngine Launcher(string root) { return new PatchEngine(root, Key, Json.Read<LauncherConfig>(File.ReadAllText(Path.Combine(root, "AuroraLauncher.json"))).feed, null); }
    /// <summary>
    /// Publishes Files as version 1 and installs it into a fresh folder, returning that root for
    /// later updates or repairs.
    /// </summary>
    static string Installed(Feed feed) { feed.Publish(1, Files); string root = Path.Combine(NewFolder(), "AURORA-SKY2"); Install(feed.Url, root); return root; }

    [Fact]
    public void InstallerInstallsTheGameTheLauncherAndTheSettings() {
        using (var feed = new Feed()) {
            feed.Publish(1, Files);
            // meta is the .aurora folder where the install keeps its version, receipt and
            // downloads.
            string root = Path.Combine(NewFolder(), "AURORA-SKY2"), meta = Path.Combine(root, ".aurora");
            InstallResult result = Install(feed.Url, root);
            // files counts the three published files; the launcher written beside them is not
            // among them.
            Assert.Equal(1, result.version); Assert.Equal(3, result.files); Assert.False(result.desktopShortcut);
            for (int i = 0; i < Files.Length; i += 2) Assert.Equal(Files[i + 1], File.ReadAllText(Path.Combine(root, Files[i])));
            Assert.Equal(InstallerEngine.LauncherHash, PatchEngine.Hash(Path.Combine(root, "AuroraLauncher.exe")));
            Assert.Equal(feed.Url, Json.Read<LauncherConfig>(File.ReadAllText(Path.Combine(root, "AuroraLauncher.json"))).feed);
            Assert.Equal("EN", GameSettings.Load(root).language);
            Assert.Equal("1", File.ReadAllText(Path.Combine(meta, "version")));
            Assert.Equal(InstallerEngine.LauncherHash, Json.Read<InstallResult>(File.ReadAllText(Path.Combine(meta, "install-receipt.json"))).launcherSha256);
            // A finished install leaves its downloads folder empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(meta, "downloads")));
        }
    }

    [Fact]
    public void LauncherUpdateInstallsTheChangedFileAndTakesTheRestFromTheCache() {
        using (var feed = new Feed()) {
            string root = Installed(feed);
            feed.Publish(2, "TwelveSky2.exe", "game v2", "Data/map.bin", "map", "Data/sound.bin", "sound");
            PatchEngine engine = Launcher(root);
            Assert.Equal(2, engine.Update(None, false).version);
            Assert.Equal("game v2", File.ReadAllText(Path.Combine(root, "TwelveSky2.exe")));
            // Only the executable changed between versions 1 and 2, so one file is hashed and the
            // two with unchanged content come from the cache.
            Assert.Equal(1, engine.HashedFiles); Assert.Equal(2, engine.CachedFiles);
            Assert.Equal("2", File.ReadAllText(Path.Combine(root, ".aurora", "version")));
        }
    }

    [Fact]
    public void RepairHashesEveryFileAndRestoresOneTheQuickCheckTrusts() {
        using (var feed = new Feed()) {
            string root = Installed(feed), map = Path.Combine(root, "Data", "map.bin");
            // A write time that the file system keeps to the tick, recorded in the cache by a first check.
            var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc); File.SetLastWriteTimeUtc(map, written);
            PatchEngine engine = Launcher(root);
            engine.Update(None, false);
            // Same length and same write time as recorded, so a quick check cannot tell the
            // changed file apart.
            File.WriteAllText(map, "MAP"); File.SetLastWriteTimeUtc(map, written);
            engine.Update(None, false);
            // A non-repair Update trusts the cached entry for all three files, so the changed text
            // stays.
            Assert.Equal(3, engine.CachedFiles); Assert.Equal("MAP", File.ReadAllText(map));
            // Passing true hashes every file again; map.bin no longer matches the manifest and
            // gets its published text back.
            engine.Update(None, true);
            Assert.Equal(3, engine.HashedFiles); Assert.Equal("map", File.ReadAllText(map));
        }
    }

    [Fact]
    public void ReleaseCheckReadsTheNoticeAndFallsBackToTheSignedManifest() {
        using (var feed = new Feed()) {
            feed.Publish(3, Files);
            var engine = new PatchEngine(NewFolder(), Key, feed.Url, null);
            // With freshness.json present, the engine reads the small signed notice, marked by
            // smallProbe. Its digest is the SHA-256 of manifest.json, as Publish stored it in
            // manifestSha256.
            VerifiedRelease notice = engine.ReadRemoteRelease(None);
            Assert.True(notice.smallProbe); Assert.Equal(3, notice.manifest.version);
            Assert.Equal(PatchEngine.Hash(Path.Combine(feed.Folder, "manifest.json")), notice.digest);
            // Without freshness.json the full signed manifest is read, and it yields the same
            // digest because it hashes the same bytes.
            File.Delete(Path.Combine(feed.Folder, "freshness.json"));
            VerifiedRelease full = engine.ReadRemoteRelease(None);
            Assert.False(full.smallProbe); Assert.Equal(notice.digest, full.digest); Assert.Equal(3, full.manifest.files.Length);
        }
    }

    [Fact]
    public void ManifestsThatBreakTheRulesAreRefused() {
        string root = NewFolder(), hash = new string('a', 64);
        // Every entry shares one 64-character hash and size 1, so only the paths decide which rule
        // applies.
        Func<string[], byte[]> manifest = paths => Encoding.UTF8.GetBytes(Json.Write(new Manifest { version = 1, loginHost = "127.0.0.1", loginPort = 12000, files = paths.Select(p => new PatchFile { path = p, sha256 = hash, size = 1 }).ToArray() }));
        byte[] good = manifest(new[] { "TwelveSky2.exe", "Data/a.bin" });
        Assert.Equal(2, PatchEngine.Validate(good, PatchFeed.Sign(good), Key, root).files.Length);
        // A signature made over a different manifest body is refused.
        Assert.Throws<InvalidDataException>(() => PatchEngine.Validate(good, PatchFeed.Sign(manifest(new[] { "TwelveSky2.exe" })), Key, root));
        // Each list breaks one rule: a path leaving the root, the settings file, a file under
        // .aurora, two paths differing only in case, and a list without the game executable.
        foreach (var paths in new[] { new[] { "TwelveSky2.exe", "../evil.dll" }, new[] { "TwelveSky2.exe", "GameSettings.ini" }, new[] { "TwelveSky2.exe", ".aurora/version" }, new[] { "TwelveSky2.exe", "Data/A.bin", "data/a.bin" }, new[] { "Data/a.bin" } }) {
            byte[] body = manifest(paths);
            Assert.Throws<InvalidDataException>(() => PatchEngine.Validate(body, PatchFeed.Sign(body), Key, root));
        }
    }

    [Fact]
    public void AnOlderReleaseThanInstalledIsRefused() {
        using (var feed = new Feed()) {
            feed.Publish(1, Files);
            // The recorded installed version, 5, is newer than the published 1.
            string root = NewFolder(); Directory.CreateDirectory(Path.Combine(root, ".aurora")); File.WriteAllText(Path.Combine(root, ".aurora", "version"), "5");
            Assert.Throws<InvalidDataException>(() => new PatchEngine(root, Key, feed.Url, null).Update(None, false));
            // The refusal comes before any game file is written.
            Assert.False(File.Exists(Path.Combine(root, "TwelveSky2.exe")));
        }
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedTransaction() {
        // Lays out a half-finished transaction by hand. The journal lists one overwritten file
        // with backup 0 and one file that did not exist before, with backup 1. old-version keeps
        // the version to restore.
        string root = NewFolder(), tx = Path.Combine(root, ".aurora", "transaction"); Directory.CreateDirectory(tx);
        File.WriteAllText(Path.Combine(root, "TwelveSky2.exe"), "game v2"); File.WriteAllText(Path.Combine(tx, "0"), "game v1");
        File.WriteAllText(Path.Combine(root, "new.bin"), "new");
        File.WriteAllText(Path.Combine(tx, "journal.json"), Json.Write(new[] { new PatchEngine.JournalEntry { path = "TwelveSky2.exe", backup = "0", existed = true }, new PatchEngine.JournalEntry { path = "new.bin", backup = "1", existed = false } }));
        File.WriteAllText(Path.Combine(tx, "old-version"), "1"); File.WriteAllText(Path.Combine(root, ".aurora", "version"), "2");
        // Recover copies the backup over the existing file, deletes the new file, writes
        // old-version back and removes the transaction folder.
        PatchEngine.Recover(root);
        Assert.Equal("game v1", File.ReadAllText(Path.Combine(root, "TwelveSky2.exe")));
        Assert.False(File.Exists(Path.Combine(root, "new.bin")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(root, ".aurora", "version")));
        Assert.False(Directory.Exists(tx));
    }

    [Fact]
    public void DownloadsResumeWithIfRangeAndStopAtNotFoundOrPastTheDeclaredSize() {
        using (var feed = new Feed()) {
            feed.Publish(1, "TwelveSky2.exe", "0123456789abcdef");
            // The single content file is named by its SHA-256, which is what the server's If-Range
            // check compares against.
            var uri = new Uri(feed.Url); string content = "content/" + Directory.GetFiles(Path.Combine(feed.Folder, "content")).Select(Path.GetFileName).Single(), part = Path.Combine(NewFolder(), "part");
            long progress = 0; int retries = 0;
            using (var output = new FileStream(part, FileMode.Create, FileAccess.ReadWrite)) {
                // Five bytes already in the output make Download request the rest from byte 5, so
                // the server answers 206 with bytes 5 to 15.
                output.Write(Encoding.ASCII.GetBytes("XXXXX"), 0, 5);
                ReliableTransfer.Download(uri, content, output, 16, None, n => progress += n, () => retries++);
            }
            // progress reaches 16, the five kept bytes plus the eleven received.
            Assert.Equal("XXXXX56789abcdef", File.ReadAllText(part)); Assert.Equal(16, progress);
            // A 404 is thrown at once as WebException and is not retried.
            var missing = Assert.Throws<WebException>(() => ReliableTransfer.Download(uri, "content/" + new string('0', 64), new MemoryStream(), 16, None, null, () => retries++));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            // A declared size of 10 for a 16-byte file ends in InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ReliableTransfer.Download(uri, content, new MemoryStream(), 10, None, null, () => retries++));
            // None of the three downloads above called the retry callback.
            Assert.Equal(0, retries);
        }
    }

    // A few lines of HttpListener for what the stand-in never answers: a 200 to a range request, and a 503.
    [Fact]
    public void DownloadsStartOverOnAWholeFileAndRetryAServerError() {
        // The second request gets 503; every other request gets the whole 16-byte body with 200,
        // whatever Range asked for.
        int port = FreePort(), requests = 0; var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(() => { while (true) { HttpListenerContext c; try { c = listener.GetContext(); } catch (Exception) { return; }
            if (requests++ == 1) c.Response.StatusCode = 503; else { c.Response.ContentLength64 = 16; c.Response.OutputStream.Write(Encoding.ASCII.GetBytes("0123456789abcdef"), 0, 16); }
            c.Response.Close(); } }) { IsBackground = true }.Start();
        try {
            var uri = new Uri("http://127.0.0.1:" + port + "/"); string part = Path.Combine(NewFolder(), "part"); long progress = 0; int retries = 0;
            using (var output = new FileStream(part, FileMode.Create, FileAccess.ReadWrite)) {
                output.Write(Encoding.ASCII.GetBytes("XXXXX"), 0, 5);
                // This server answers the range request with 200, so Download starts over and the
                // five X bytes are overwritten.
                ReliableTransfer.Download(uri, "content/" + new string('a', 64), output, 16, None, n => progress += n, () => retries++);
            }
            Assert.Equal("0123456789abcdef", File.ReadAllText(part)); Assert.Equal(16, progress); Assert.Equal(0, retries);
            var body = new MemoryStream();
            // This is the second request overall, so it gets 503. Download calls the retry
            // callback once, and the third request returns the body.
            ReliableTransfer.Download(uri, "manifest.json", body, 16, None, null, () => retries++);
            Assert.Equal(1, retries); Assert.Equal(16, body.Length); Assert.Equal(3, requests);
        } finally { listener.Close(); }
    }

    [Fact]
    public void InstallerRefusesAFolderOfAnotherFeed() {
        using (var feed = new Feed()) {
            // The folder already has a launcher config naming another feed URL, so the install
            // throws an IOException that mentions a different server.
            string root = NewFolder(); File.WriteAllText(Path.Combine(root, "AuroraLauncher.json"), Json.Write(new LauncherConfig { feed = "http://127.0.0.1:1/" }));
            Assert.Contains("different server", Assert.Throws<IOException>(() => Install(feed.Url, root)).Message);
        }
    }
}
