/*
 * Checks how GameSettings saves and loads. Save writes its keys into GameSettings.ini while
 * keeping hand-written lines and sections. Load clamps values, normalises the language, and reads
 * 001.BIN and .aurora/display.json before the ini overrides them. LocaleOverride reads
 * per-language strings from G01_GFONT/Locales.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Aurora;
using Xunit;

public class SettingsTests {
    [Fact]
    public void SaveThenLoadGivesBackEveryValueAndKeepsTheRestOfTheFile() {
        string root = FeedTests.NewFolder(), ini = Path.Combine(root, "GameSettings.ini");
        // A comment, a lower-case section and an indented upper-case key with spaces around the
        // equals sign show that sections and keys match without case and with spaces trimmed.
        File.WriteAllText(ini, "; written by hand\r\n[display]\r\n RESOLUTION = 0\r\nmonitor=2\r\n[Other]\r\nkey=value\r\n");
        var saved = new GameSettings { resolution = 4, windowed = false, language = "VI", particle = 0, view = 3, shadow = 0, skill = 0, brightness = 7, ambient = 35, effects = 60, bgm = 0 };
        saved.Save(root);
        var loaded = GameSettings.Load(root);
        foreach (var field in typeof(GameSettings).GetFields().Where(f => !f.IsStatic)) Assert.Equal(field.GetValue(saved), field.GetValue(loaded));
        string[] lines = File.ReadAllLines(ini);
        // The resolution line is rewritten in place, windowed is added at the end of the same
        // section, other lines stay, and [UI] and [Graphics] are appended after.
        Assert.Equal(new[] { "; written by hand", "[display]", "resolution=4", "monitor=2", "windowed=0", "[Other]", "key=value", "[UI]", "language=VI" }, lines.Take(9));
        Assert.Single(lines, l => l.StartsWith("[Graphics]"));
    }

    [Fact]
    public void OutOfRangeValuesAreClampedAndUnknownLanguagesLoadAsThai() {
        string root = FeedTests.NewFolder();
        new GameSettings { resolution = 9, view = 0, brightness = 20, ambient = -5, effects = 300, particle = 4, language = "EN" }.Save(root);
        var s = GameSettings.Load(root);
        // Clamped on load: resolution 9 to 4, view 0 to 1, brightness 20 to 9, ambient -5 to 0,
        // effects 300 to 100, particle 4 to 1.
        Assert.Equal(new[] { 4, 1, 9, 0, 100, 1 }, new[] { s.resolution, s.view, s.brightness, s.ambient, s.effects, s.particle });
        Assert.Equal("EN", s.language);
        File.WriteAllText(Path.Combine(root, "GameSettings.ini"), "[Display]\nresolution=-3\n[Graphics]\nview=12\nbrightness=abc\n[UI]\nlanguage=jp\n");
        s = GameSettings.Load(root);
        // Hand-written values are clamped too: -3 becomes 0 and 12 becomes 3. A brightness that is
        // not a number loads as 1.
        Assert.Equal(new[] { 0, 3, 1 }, new[] { s.resolution, s.view, s.brightness });
        // jp is not a known code, so it loads as TH, while cn below loads as CN because codes
        // match without case.
        Assert.Equal("TH", s.language);
        File.WriteAllText(Path.Combine(root, "GameSettings.ini"), "[UI]\nlanguage=cn\n");
        Assert.Equal("CN", GameSettings.Load(root).language);
    }

    [Fact]
    public void SaveFailsWhenTheFileCannotBeWritten() {
        string root = FeedTests.NewFolder(); Directory.CreateDirectory(Path.Combine(root, "GameSettings.ini"));
        // A folder where the file should be makes Save fail with a message naming
        // Display/resolution.
        Assert.Equal("Cannot save game settings: Display/resolution", Assert.Throws<IOException>(() => new GameSettings().Save(root)).Message);
    }

    // 001.BIN (when at least 124 bytes), then .aurora/display.json, then GameSettings.ini overrides both.
    [Fact]
    public void LoadReadsTheBinaryThenDisplayJsonThenTheIni() {
        string root = FeedTests.NewFolder(); Directory.CreateDirectory(Path.Combine(root, "G02_GINFO")); Directory.CreateDirectory(Path.Combine(root, ".aurora"));
        var bin = new byte[124];
        // Puts 32-bit integers at fixed offsets of a 124-byte 001.BIN, the values the assertion
        // below reads back for every field except particle and resolution.
        foreach (var v in new[] { Tuple.Create(0, 0), Tuple.Create(4, 3), Tuple.Create(8, 0), Tuple.Create(20, 0), Tuple.Create(36, 8), Tuple.Create(40, 10), Tuple.Create(44, 20), Tuple.Create(48, 0) }) BitConverter.GetBytes(v.Item2).CopyTo(bin, v.Item1);
        File.WriteAllBytes(Path.Combine(root, "G02_GINFO", "001.BIN"), bin);
        // display.json supplies resolution 4, and the ini then overrides particle and windowed.
        File.WriteAllText(Path.Combine(root, ".aurora", "display.json"), "[4,0]");
        File.WriteAllText(Path.Combine(root, "GameSettings.ini"), "[Graphics]\r\nparticle=1\r\n[Display]\r\nwindowed=1\r\n");
        var s = GameSettings.Load(root);
        Assert.Equal(new[] { 1, 3, 0, 0, 8, 10, 20, 0, 4 }, new[] { s.particle, s.view, s.shadow, s.skill, s.brightness, s.ambient, s.effects, s.bgm, s.resolution });
        Assert.True(s.windowed);
        // At 123 bytes the binary is skipped, so view falls back to 2.
        File.WriteAllBytes(Path.Combine(root, "G02_GINFO", "001.BIN"), new byte[123]);
        Assert.Equal(2, GameSettings.Load(root).view);
    }

    [Fact]
    public void LocaleOverrideReadsThePerLanguageFile() {
        string root = FeedTests.NewFolder(), folder = Path.Combine(root, "G01_GFONT", "Locales"); Directory.CreateDirectory(folder);
        // Written with a UTF-8 byte order mark. title comes from this file, a key it lacks returns
        // the given default, and EN has no file so its default is kept.
        File.WriteAllText(Path.Combine(folder, "settings.CN.ini"), "[settings]\r\ntitle=游戏设置\r\n", new UTF8Encoding(true));
        Assert.Equal("游戏设置", GameSettings.LocaleOverride(root, "CN", "title", "设置"));
        Assert.Equal("保存", GameSettings.LocaleOverride(root, "CN", "save", "保存"));
        Assert.Equal("Settings", GameSettings.LocaleOverride(root, "EN", "title", "Settings"));
    }
}
