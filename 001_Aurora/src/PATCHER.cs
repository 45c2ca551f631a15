/*
 * Keeps a game directory in step with a signed remote release, and loads and saves the game's
 * settings. PatchEngine fetches a manifest and its RSA signature from the feed and checks both. It
 * compares each listed file with the disk by size and SHA-256, optionally trusting a cache of
 * earlier hashes, and passes mismatches to ReliableTransfer for download. Installation runs under
 * an exclusive lock file as a journaled transaction in .aurora/transaction, so Recover can restore
 * backups and the old version number after an interrupted run; Update calls Recover before each
 * run and on any install failure. GameSettings layers a binary file, a JSON display preference and
 * an INI file, clamping each value to a range, and saves to the INI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Aurora
{
    /// <summary>
    /// Each instance is bound to one root, one RSA public key in XML form and one feed URL;
    /// LastManifestDigest, HashedFiles and CachedFiles describe the most recent Update call.
    /// </summary>
    public sealed class PatchEngine
    {
        private readonly string root, key;
        private readonly Uri feed;
        private readonly Action<Progress> report;
        private readonly Action<Manifest, PatchFile[]> plan;
        public PatchEngine(string root, string publicKey, string feed, Action<Progress> progress, Action<Manifest, PatchFile[]> plan = null)
        {
            this.plan = plan;
            this.root = Path.GetFullPath(root); key = publicKey;
            this.feed = new Uri(feed.TrimEnd('/') + "/");
            report = progress;
            if (this.feed.Scheme != "http" && this.feed.Scheme != "https") throw new InvalidDataException("Unsupported patch URL");
        }
        public string LastManifestDigest { get; private set; }
        public int HashedFiles { get; private set; }
        public int CachedFiles { get; private set; }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of a file, 64 characters, the same form Validate
        /// requires for manifest hashes, so the two compare with plain string equality.
        /// </summary>
        public static string Hash(string file)
        {
            using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Maps a forward-slash manifest path to an absolute path under root, or throws
        /// InvalidDataException. With checkLinks set, root and every existing component between the
        /// target and root must not be reparse points; Validate passes false because it checks only
        /// syntax before touching the disk.
        /// </summary>
        public static string SafePath(string root, string relative, bool checkLinks = true)
        {
            if (checkLinks && Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Game directory is a link");
            // Rejects empty, over-long, backslash, drive-colon, leading-slash or trailing-slash
            // paths, and any segment that is empty, "." or "..", ends in a dot or space, or holds
            // an invalid file name character; e.g. "data//x" fails on its empty segment.
            if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith("/") || relative.EndsWith("/") ||
                relative.Split('/').Any(x => x == "." || x == ".." || x.Length == 0 || x.EndsWith(".") || x.EndsWith(" ") || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new InvalidDataException("Unsafe patch path");
            // Device names are matched on the text before the first dot of each segment, so
            // "con.txt" and "COM1.dat" are refused as well as "NUL".
            foreach (string part in relative.Split('/')) { var name = part.Split('.')[0].ToUpperInvariant(); if (name == "CON" || name == "NUL" || name == "AUX" || name == "PRN" || Regex.IsMatch(name, "^(COM|LPT)[0-9]$")) throw new InvalidDataException("Reserved patch path"); }
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The appended separator stops a sibling folder such as "C:\GameOld" from passing the
            // prefix test for root "C:\Game".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patch escaped game directory");
            // Walks from the target up through each parent until it leaves root, testing only
            // components that already exist.
            if (checkLinks) for (string cur = path; cur != null && cur.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase); cur = Path.GetDirectoryName(cur))
                    if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Patch path contains a link");
            return path;
        }
        /// <summary>
        /// Paths the manifest may never list, compared case-insensitively: local settings files,
        /// launcher files, the .aurora state folder and two content folders.
        /// </summary>
        private static bool Protected(string p){string n=p.ToLowerInvariant();return n=="auroraconnection.ini"||n=="g02_ginfo/001.bin"||n=="gamesettings.ini"||n=="gamesetting.ini"||n=="imgui.ini"||n=="option.ini"||n=="auroralauncher.exe"||n=="auroralauncher.json"||n.StartsWith(".aurora/")||n.StartsWith("g04_gscreenshot/")||n.StartsWith("g05_guildmark/");}
        /// <summary>
        /// Forwards progress to the optional callback; with none set it does nothing.
        /// </summary>
        private void Tell(string text, long done, long total, bool bytes = false) { if (report != null) report(new Progress { text = text, done = done, total = total, bytes = bytes }); }
        /// <summary>
        /// Downloads a whole feed file into memory, bounded by maximum bytes.
        /// </summary>
        private byte[] Fetch(string path, int maximum, CancellationToken token)
        {
            using (var body = new MemoryStream()) { Download(path, body, maximum, token, null); return body.ToArray(); }
        }
        private void Download(string path, Stream output, long maximum, CancellationToken token, Action<int> progress)
        {
            // Each retry is reported as "retry:metadata" with zero counts.
            ReliableTransfer.Download(feed, path, output, maximum, token, progress, delegate { Tell("retry:metadata", 0, 0); }, null);
        }
        /// <summary>
        /// Verifies the RSA SHA-256 signature over the raw bytes before parsing, so unsigned JSON
        /// is never deserialized. It then requires format 1, a positive version, the expected
        /// title, 1 to 100000 entries, an IPv4 login host and a port from 1024 to 65535.
        /// </summary>
        public static Manifest Validate(byte[] body, byte[] signature, string key, string root)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("ลายเซ็นแพตช์ไม่ถูกต้อง");
            }
            var m = Json.Read<Manifest>(Encoding.UTF8.GetString(body));
            IPAddress login;
            if (m.format != 1 || m.version < 1 || m.title != "AURORA" || m.files == null || m.files.Length == 0 || m.files.Length > 100000 || !IPAddress.TryParse(m.loginHost, out login) || login.AddressFamily != AddressFamily.InterNetwork || m.loginPort < 1024 || m.loginPort > 65535) throw new InvalidDataException("Invalid AURORA manifest");
            // Each entry needs a syntactically valid path that is unique case-insensitively
            // ("A.dat" and "a.dat" collide), is not protected, has a size from zero to a fixed
            // cap, and has a lowercase 64-hex hash.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in m.files)
            {
                SafePath(root, f.path, false);
                if (!seen.Add(f.path) || Protected(f.path) || f.size < 0 || f.size > 17179869184 || f.sha256 == null || !Regex.IsMatch(f.sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid patch entry");
            }
            // The game executable must be among the entries, found case-insensitively through the
            // set.
            if (!seen.Contains("TwelveSky2.exe")) throw new InvalidDataException("Game executable missing from manifest");
            return m;
        }
        /// <summary>
        /// Hex digest of the manifest bytes, in the same form as Hash.
        /// </summary>
        public static string Digest(byte[] body)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Full check: fetches and validates the complete manifest; smallProbe false marks a result
        /// that carries every entry.
        /// </summary>
        public VerifiedRelease ReadRemoteManifest(CancellationToken token)
        {
            byte[] body = Fetch("manifest.json", 24 * 1024 * 1024, token), sig = Fetch("manifest.sig", 2048, token);
            return new VerifiedRelease { manifest = Validate(body, sig, key, root), digest = Digest(body), smallProbe = false };
        }
        /// <summary>
        /// Cheaper check through a small signed notice holding only a version and the manifest's
        /// digest. A 404 or 405 on either fetch falls back to ReadRemoteManifest; any other web
        /// error propagates. The returned manifest carries only the version, which smallProbe true
        /// signals.
        /// </summary>
        public VerifiedRelease ReadRemoteRelease(CancellationToken token)
        {
            byte[] body, sig;
            try { body = Fetch("freshness.json", 4096, token); sig = Fetch("freshness.sig", 2048, token); }
            catch (WebException ex) { var response = ex.Response as HttpWebResponse; if (response == null || (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.MethodNotAllowed)) throw; response.Close(); return ReadRemoteManifest(token); }
            // Same signature check as Validate, applied to the notice bytes.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("ลายเซ็นแพตช์ไม่ถูกต้อง"); }
            var notice = Json.Read<ReleaseNotice>(Encoding.UTF8.GetString(body));
            if (notice == null || notice.format != 1 || notice.version < 1 || notice.manifestSha256 == null || !Regex.IsMatch(notice.manifestSha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid release notice");
            return new VerifiedRelease { manifest = new Manifest { version = notice.version }, digest = notice.manifestSha256, smallProbe = true };
        }
        /// <summary>
        /// Runs one complete update and returns the validated manifest: lock, recover, validate,
        /// refuse downgrades, find stale files, download, make sure no game from this root is
        /// running, install transactionally, then save manifest and cache. fullIntegrity true
        /// hashes every present file of the right size; false trusts matching cache entries.
        /// </summary>
        public Manifest Update(CancellationToken token, bool fullIntegrity = true)
        {
            Directory.CreateDirectory(root); string local = Path.Combine(root, ".aurora"); Directory.CreateDirectory(local);
            // FileShare.None makes a second Update on the same root fail with IOException while
            // this block holds the lock.
            using (new FileStream(Path.Combine(local, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // A transaction left by an interrupted run must be resolved before files are
                // compared, or its backups could be lost.
                Recover(root);
                Tell("กำลังอ่านรายการแพตช์", 0, 0);
                byte[] body = Fetch("manifest.json", 24 * 1024 * 1024, token), sig = Fetch("manifest.sig", 2048, token);
                Manifest m = Validate(body, sig, key, root);
                LastManifestDigest = Digest(body);
                // A missing or unparsable version file counts as 0, so any manifest passes the
                // downgrade check; an equal version is allowed and just re-verifies.
                string versionPath = Path.Combine(local, "version"); long installed = 0; if (File.Exists(versionPath)) long.TryParse(File.ReadAllText(versionPath), out installed);
                if (m.version < installed) throw new InvalidDataException("เซิร์ฟเวอร์ส่งแพตช์รุ่นเก่ากว่าที่ติดตั้ง");
                var needed = new List<PatchFile>(); int checkedCount = 0;
                string cachePath = Path.Combine(local, "file-cache.json");
                PatchCache oldCache = new PatchCache(), nextCache = new PatchCache();
                // A missing, unreadable or malformed cache leaves oldCache empty, so every file is
                // hashed.
                if (!fullIntegrity && File.Exists(cachePath)) try { PatchCache c = Json.Read<PatchCache>(File.ReadAllText(cachePath)); if (c != null && c.format == 1 && c.files != null) oldCache = c; } catch { }
                CachedFiles = HashedFiles = 0;
                Tell("ตรวจการอัปเดต 0 / "+m.files.Length, 0, m.files.Length);
                foreach (var f in m.files)
                {
                    token.ThrowIfCancellationRequested();
                    string path = SafePath(root, f.path); FileInfo info = new FileInfo(path); bool valid = false;
                    if (info.Exists && info.Length == f.size)
                    {
                        CachedFile old;
                        // A cache hit needs size, hash and last-write ticks all to match; a file
                        // touched since it was cached has new ticks and is rehashed.
                        if (!fullIntegrity && oldCache.files.TryGetValue(f.path, out old) && old != null && old.size == f.size && old.hash == f.sha256 && old.ticks==info.LastWriteTimeUtc.Ticks)
                        { valid = true; CachedFiles++; }
                        else
                        {
                            // Write time is taken before hashing and compared afterwards, so a
                            // file changed during the read counts as stale even if its hash
                            // matched.
                            long before = info.LastWriteTimeUtc.Ticks;
                            HashedFiles++; valid = Hash(path) == f.sha256;
                            info.Refresh();
                            valid = valid && info.Length == f.size && info.LastWriteTimeUtc.Ticks == before;
                        }
                    }
                    // Only files confirmed valid enter nextCache here; installed files are added
                    // after the commit, so files dropped from the manifest leave the cache.
                    if (!valid) needed.Add(f); else nextCache.files[f.path] = new CachedFile { size = info.Length, ticks = info.LastWriteTimeUtc.Ticks, hash = f.sha256 };
                    checkedCount++;
                    Tell((fullIntegrity ? "ตรวจสอบไฟล์ " : "ตรวจการอัปเดต ")+checkedCount+" / "+m.files.Length, checkedCount, m.files.Length);
                }
                // The plan callback sees the manifest and the stale list before any download
                // starts.
                if (plan != null) plan(m, needed.ToArray());
                long bytes = needed.Sum(f => f.size);
                string downloads = Path.Combine(local, "downloads"); Directory.CreateDirectory(downloads);
                // Hands the stale list to ReliableTransfer, with Tell for its progress.
                ReliableTransfer.DownloadAll(root, needed, token, feed, Tell);
                token.ThrowIfCancellationRequested();
                Tell("กำลังติดตั้งแพตช์", 0, needed.Count);
                // Opening each existing target with FileShare.None and closing it at once throws
                // IOException if another process holds it, before any file is changed.
                foreach (var f in needed) { string path = SafePath(root, f.path); if (File.Exists(path)) using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                // Checked only when something will change. A game process whose module path throws
                // InvalidOperationException is skipped; Win32Exception aborts because its location
                // is unknown; one running from root blocks the update.
                if (needed.Count > 0) foreach (var exe in Process.GetProcessesByName("TwelveSky2")) using (exe)
                        {
                            string image;
                            try { image = exe.MainModule.FileName; }
                            catch (InvalidOperationException) { continue; }
                            catch (Win32Exception) { throw new IOException("ตรวจตำแหน่งเกมที่เปิดอยู่ไม่สำเร็จ"); }
                            if (string.Equals(Path.GetDirectoryName(image).TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                                throw new IOException("กรุณาปิดเกมในโฟลเดอร์นี้ก่อนอัปเดต");
                        }
                // A transaction folder still present after Recover stops the update instead of
                // overwriting its journal.
                string tx = Path.Combine(local, "transaction"); if (Directory.Exists(tx)) throw new IOException("Pending patch recovery");
                Directory.CreateDirectory(tx);
                // The journal is written before any file is touched: each stale file gets its list
                // index as backup name and a flag for whether it existed, telling Recover to
                // restore or delete it.
                var journal = needed.Select((f, i) => new JournalEntry { path = f.path, backup = i.ToString(), existed = File.Exists(SafePath(root, f.path)) }).ToArray();
                File.WriteAllText(Path.Combine(tx, "journal.json"), Json.Write(journal));
                // An empty old-version file records that no version file existed.
                File.WriteAllText(Path.Combine(tx, "old-version"), File.Exists(versionPath) ? File.ReadAllText(versionPath) : "");
                try
                {
                    for (int i = 0; i < needed.Count; i++)
                    {
                        PatchFile f = needed[i]; string path = SafePath(root, f.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Copies the download, named by its hash, next to the target, then swaps
                        // it in; File.Replace moves the previous file into the transaction folder
                        // as backup, while new files are moved into place.
                        string staged = path + ".aurora-new"; File.Copy(Path.Combine(downloads, f.sha256), staged, true);
                        if (journal[i].existed) File.Replace(staged, path, Path.Combine(tx, journal[i].backup)); else File.Move(staged, path);
                        Tell("ติดตั้ง " + f.path, i + 1, needed.Count);
                    }
                    // The version is written before the committed marker; if the marker write
                    // fails, Recover rolls back files and version together.
                    WriteAtomic(versionPath, m.version.ToString());
                    // Once "committed" exists, Recover discards the folder instead of rolling
                    // back.
                    WriteAtomic(Path.Combine(tx, "committed"), "1");
                }
                catch { Recover(root); throw; }
                // Deleting the folder ends the transaction; the manifest and signature are saved
                // locally afterwards.
                Directory.Delete(tx, true);
                File.WriteAllBytes(Path.Combine(local, "manifest.json"), body); File.WriteAllBytes(Path.Combine(local, "manifest.sig"), sig);
                // Installed files get their fresh size and write time so the next quick check can
                // skip hashing them.
                foreach (var f in needed) { FileInfo info = new FileInfo(SafePath(root, f.path)); nextCache.files[f.path] = new CachedFile { size = info.Length, ticks = info.LastWriteTimeUtc.Ticks, hash = f.sha256 }; }
                // Cache write failures are ignored; the next run simply rehashes.
                try { WriteAtomic(cachePath, Json.Write(nextCache)); } catch(IOException) { } catch(UnauthorizedAccessException) { }
                Tell("พร้อมเล่น", bytes, bytes);
                return m;
            }
        }
        /// <summary>
        /// Writes path.new, then swaps it into place, so readers see the whole old or new text; a
        /// leftover .new is overwritten first.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            string next = path + ".new"; File.WriteAllText(next, text);
            if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
        }
        /// <summary>
        /// Resolves a transaction left in root. With no folder it returns; with a committed marker
        /// or no journal it only deletes the folder; otherwise it undoes the journal, restores the
        /// old version and deletes the folder.
        /// </summary>
        public static void Recover(string root)
        {
            string tx = Path.Combine(root, ".aurora", "transaction"), journalPath = Path.Combine(tx, "journal.json");
            if (!Directory.Exists(tx)) return;
            if (File.Exists(Path.Combine(tx, "committed"))) { Directory.Delete(tx, true); return; }
            if (!File.Exists(journalPath)) { Directory.Delete(tx, true); return; }
            var journal = Json.Read<JournalEntry[]>(File.ReadAllText(journalPath));
            // Entries are undone in reverse install order. Existing files get their backup put
            // back, new files are deleted, stray staged copies are removed; an existing file with
            // no backup is left alone because its swap had not happened.
            foreach (var e in journal.Reverse())
            {
                string path = SafePath(root, e.path), backup = Path.Combine(tx, e.backup);
                // Backup names must be digits, so Path.Combine keeps them inside the transaction
                // folder.
                if (!Regex.IsMatch(e.backup, "^[0-9]+$")) throw new InvalidDataException("Invalid rollback entry");
                if (e.existed && File.Exists(backup)) { if (File.Exists(path)) File.Replace(backup, path, null); else File.Move(backup, path); }
                else if (!e.existed && File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".aurora-new")) File.Delete(path + ".aurora-new");
            }
            string oldVersion = Path.Combine(tx, "old-version"), versionPath = Path.Combine(root, ".aurora", "version");
            // An empty recorded value means no version file existed, so the current one is
            // deleted.
            if (File.Exists(oldVersion)) { string value = File.ReadAllText(oldVersion); if (value.Length == 0) { if (File.Exists(versionPath)) File.Delete(versionPath); } else WriteAtomic(versionPath, value); }
            Directory.Delete(tx, true);
        }
        /// <summary>
        /// One journal record: manifest path, backup name inside the transaction folder, and
        /// whether the target existed before install.
        /// </summary>
        public sealed class JournalEntry { public string path, backup; public bool existed; }
    }

    /// <summary>
    /// Field values are the defaults used when no source supplies one.
    /// </summary>
    public sealed class GameSettings
    {
        public int resolution = 2, particle = 1, view = 2, shadow = 1, skill = 1, brightness = 2, ambient = 100, effects = 100, bgm = 1;
        public bool windowed = true;
        public string language = "TH";
        /// <summary>
        /// Windows INI reader; returns fallback when the key or file is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string path);
        [DllImport("kernel32", CharSet=CharSet.Unicode)] private static extern uint GetPrivateProfileString(string section,string key,string fallback,StringBuilder value,int size,string path);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WritePrivateProfileString(string section, string key, string value, string path);
        private static int Clamp(int v, int low, int high) { return Math.Max(low, Math.Min(high, v)); }
        /// <summary>
        /// Reads an integer key and clamps it; e.g. brightness 12 becomes 9 and a missing key
        /// yields the clamped fallback.
        /// </summary>
        private static int Read(string path, string section, string key, int fallback, int low, int high)
        {
            return Clamp((int)GetPrivateProfileInt(section, key, fallback, path), low, high);
        }
        /// <summary>
        /// Reads a string key from the per-language file under G01_GFONT/Locales, returning
        /// fallback when absent; at most 1023 characters fit.
        /// </summary>
        public static string LocaleOverride(string root,string language,string key,string fallback)
        {
            var path=Path.Combine(root,"G01_GFONT","Locales","settings."+language+".ini"); var value=new StringBuilder(1024);
            GetPrivateProfileString("settings",key,fallback,value,value.Capacity,path);return value.ToString();
        }
        /// <summary>
        /// Later sources override earlier ones: binary file, then display.json for resolution and
        /// windowed mode, then the INI. IOException from the binary read and any error from
        /// display.json are ignored.
        /// </summary>
        public static GameSettings Load(string root)
        {
            GameSettings s = new GameSettings();
            string bin = Path.Combine(root, "G02_GINFO", "001.BIN");
            try {
                // Values come from offsets 0, 4, 8, 20, 36, 40, 44 and 48, only when the file has
                // at least 124 bytes; they are unchecked here but clamped below as INI fallbacks.
                if (File.Exists(bin)) { byte[] b = File.ReadAllBytes(bin); if (b.Length >= 124) { s.particle = BitConverter.ToInt32(b, 0); s.view = BitConverter.ToInt32(b, 4); s.shadow = BitConverter.ToInt32(b, 8); s.skill = BitConverter.ToInt32(b, 20); s.brightness = BitConverter.ToInt32(b, 36); s.ambient = BitConverter.ToInt32(b, 40); s.effects = BitConverter.ToInt32(b, 44); s.bgm = BitConverter.ToInt32(b, 48); } }
            } catch (IOException) { }
            string pref = Path.Combine(root, ".aurora", "display.json");
            // Only an array of exactly two integers is used; a second value of 1 means windowed.
            try { if (File.Exists(pref)) { int[] v = Json.Read<int[]>(File.ReadAllText(pref)); if (v.Length == 2) { s.resolution = Clamp(v[0], 0, 4); s.windowed = v[1] == 1; } } } catch { }
            string ini = Path.Combine(root, "GameSettings.ini");
            s.resolution = Read(ini, "Display", "resolution", s.resolution, 0, 4);
            s.windowed = Read(ini, "Display", "windowed", s.windowed ? 1 : 0, 0, 1) == 1;
            // Language is upper-cased, and any value outside the four accepted codes becomes TH.
            var language=new StringBuilder(16);GetPrivateProfileString("UI","language","TH",language,16,ini);s.language=language.ToString().ToUpperInvariant();
            if(Array.IndexOf(new[]{"TH","EN","CN","VI"},s.language)<0)s.language="TH";
            s.particle = Read(ini, "Graphics", "particle", s.particle, 0, 1);
            s.view = Read(ini, "Graphics", "view", s.view, 1, 3);
            s.shadow = Read(ini, "Graphics", "shadow", s.shadow, 0, 1);
            s.skill = Read(ini, "Graphics", "skill", s.skill, 0, 1);
            s.brightness = Read(ini, "Graphics", "brightness", s.brightness, 1, 9);
            s.ambient = Read(ini, "Audio", "ambient", s.ambient, 0, 100);
            s.effects = Read(ini, "Audio", "effects", s.effects, 0, 100);
            s.bgm = Read(ini, "Audio", "bgm", s.bgm, 0, 1);
            return s;
        }
        /// <summary>
        /// Display labels indexed by resolution values 0 to 4.
        /// </summary>
        public static readonly string[] Resolutions = new string[] { "1024 × 768", "1280 × 720", "1400 × 840", "1600 × 900", "1920 × 1080" };
        /// <summary>
        /// Writes every field to GameSettings.ini, clamped to the ranges Load uses; language is
        /// written as is. The first key Windows refuses throws IOException, leaving keys before it
        /// written.
        /// </summary>
        public void Save(string root)
        {
            string ini = Path.Combine(root, "GameSettings.ini"); Directory.CreateDirectory(root);
            Action<string, string, string> put = delegate(string section, string key, string value)
            { if (!WritePrivateProfileString(section, key, value, ini)) throw new IOException("Cannot save game settings: " + section + "/" + key); };
            put("Display", "resolution", Clamp(resolution, 0, 4).ToString()); put("Display", "windowed", windowed ? "1" : "0");
            put("UI","language",language);
            put("Graphics", "particle", Clamp(particle,0,1).ToString()); put("Graphics", "view", Clamp(view,1,3).ToString());
            put("Graphics", "shadow", Clamp(shadow,0,1).ToString()); put("Graphics", "skill", Clamp(skill,0,1).ToString()); put("Graphics", "brightness", Clamp(brightness,1,9).ToString());
            put("Audio", "ambient", Clamp(ambient,0,100).ToString()); put("Audio", "effects", Clamp(effects,0,100).ToString()); put("Audio", "bgm", Clamp(bgm,0,1).ToString());
        }
    }
}
