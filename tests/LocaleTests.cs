/*
 * Checks the embedded locale tables and LauncherLocale together. Every table must cover the same
 * keys in all four languages. Progress and error texts from a real PatchEngine run must map to
 * English lines. The launcher's tables are read from the bootstrap assembly, which the installer
 * embeds and this test loads from bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Aurora;
using Xunit;

public class LocaleTests {
    /// <summary>
    /// Reads one embedded table in the shape LauncherLocale uses: language, then key, then text.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Table(Assembly assembly, string name) {
        using (var reader = new StreamReader(assembly.GetManifestResourceStream(name))) return Json.Read<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
    }
    /// <summary>
    /// Copies the embedded launcher assembly out whole so that Assembly.Load can take its bytes.
    /// </summary>
    static byte[] Bootstrap() {
        using (var s = typeof(InstallerEngine).Assembly.GetManifestResourceStream("Aurora.Bootstrap")) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    // T throws on a missing key, so every table must hold the same keys for TH, EN, CN and VI.
    [Fact]
    public void EveryLocaleTableHasTheSameKeysInAllFourLanguages() {
        var installer = typeof(InstallerEngine).Assembly; var launcher = Assembly.Load(Bootstrap());
        foreach (var table in new[] { Table(installer, "Aurora.InstallerLocales"), Table(installer, "Aurora.LauncherLocales"), Table(launcher, "Aurora.SettingsLocales"), Table(launcher, "Aurora.LauncherLocales") }) {
            // Keys are compared sorted, so their order in the JSON does not matter.
            Assert.Equal(new[] { "CN", "EN", "TH", "VI" }, table.Keys.OrderBy(k => k));
            foreach (var code in table.Keys) {
                // TH is the reference key set that every language must match.
                Assert.Equal(table["TH"].Keys.OrderBy(k => k), table[code].Keys.OrderBy(k => k));
                Assert.All(table[code].Values, text => Assert.False(string.IsNullOrWhiteSpace(text)));
            }
        }
    }

    [Fact]
    public void ProgressAndErrorsFromARealEngineRunAreLocalized() {
        var texts = new List<string>(); string root = FeedTests.NewFolder();
        // An empty RSA key and a port with no listener: the first metadata read fails, the engine
        // reports the patch-list step and three retries, then throws the WebException.
        var engine = new PatchEngine(root, "<RSAKeyValue/>", "http://127.0.0.1:" + FeedTests.FreePort() + "/", p => texts.Add(p.text));
        var failure = Assert.Throws<WebException>(() => engine.Update(CancellationToken.None, false));
        Assert.Equal(new[] { "กำลังอ่านรายการแพตช์", "retry:metadata", "retry:metadata", "retry:metadata" }, texts);
        var en = LauncherLocale.Load(root, "EN");
        Assert.Equal("Reading the patch list", en.Progress(texts[0]));
        Assert.Equal(en.T("retry_metadata"), en.Progress(texts[1]));
        // A known prefix plus a space keeps the rest, here 3 / 10, as the {0} of the localized
        // line.
        Assert.Equal("Checking for updates 3 / 10", en.Progress("ตรวจการอัปเดต 3 / 10"));
        Assert.Equal("Verifying files 3 / 10", en.Progress("ตรวจสอบไฟล์ 3 / 10"));
        // Everything after the prefix's space is kept, spaces included.
        Assert.Equal("Using downloaded file Data/a b.bin", en.Progress("ใช้ไฟล์ที่ดาวน์โหลดแล้ว Data/a b.bin"));
        Assert.Equal("Installing the patch", en.Progress("กำลังติดตั้งแพตช์"));
        Assert.Equal("Installing Data/a.bin", en.Progress("ติดตั้ง Data/a.bin"));
        // Text matching no engine entry is returned unchanged.
        Assert.Equal("something new", en.Progress("something new"));
        Assert.Equal(en.T("error_network"), en.Error(failure, "update"));
        Assert.Equal(en.T("error_data"), en.Error(new InvalidDataException("ลายเซ็นแพตช์ไม่ถูกต้อง"), "update"));
        Assert.Equal(en.T("error_update"), en.Error(new IOException("Pending patch recovery"), "update"));
        Assert.Equal(en.T("error_settings"), en.Error(new IOException("Cannot save game settings: UI/language"), "settings"));
        // JP is not one of the four codes, so Load gives TH.
        Assert.Equal("TH", LauncherLocale.Load(root, "JP").Code);
        Assert.Equal(texts[0], LauncherLocale.Load(root, "TH").Progress(texts[0]));
    }
}
