/*
 * Runs the built launcher in a throwaway game folder and checks its results. It checks the exit
 * code and how the font calls are ordered around the game. It checks the save files laid from
 * templates, the name and sizes patched into system.dat, and the log. It also checks how the ini
 * is read and the refusal codes.
 */
using System.Text;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Byte offsets in system.dat of the four font sizes that the launcher patches.
    /// </summary>
    private static readonly int[] SizeOffsets = { 0x14, 0x1C, 0x54, 0x64 };

    private static int[] Sizes(byte[] data) => SizeOffsets.Select(o => BitConverter.ToInt32(data, o)).ToArray();

    /// <summary>
    /// The family name field is 20 bytes at offset 44; trailing NUL padding is trimmed before
    /// comparing.
    /// </summary>
    private static string Name(byte[] data) => Encoding.ASCII.GetString(data, 44, 20).TrimEnd('\0');

    [Fact]
    public void LaunchPassesArgumentsAndExitCodeWithTheFontRegisteredAround()
    {
        using var game = new GameFolder();
        // The stub game prints its working folder and each argument in brackets, then exits 7, so
        // argument passing, working folder and exit code can all be checked.
        File.WriteAllText(game["sfa9_chs.exe"], "#!/bin/sh\nprintf 'game in %s:' \"$PWD\"; for a; do printf ' [%s]' \"$a\"; done; echo; exit 7\n");

        Assert.Equal(7, game.Run("-x", "a b"));

        // This must be above zero and not just found, because the launcher must print something
        // before the game starts.
        int started = game.Output.IndexOf($"game in {game.Dir}: [-x] [a b]\n");
        Assert.True(started > 0, game.Output);
        // The font must be added before the game's line and removed after it.
        Assert.InRange(game.Output.IndexOf("AddFontResource(" + game["LGBaseFont.ttf"] + ") = 1"), 0, started);
        Assert.True(game.Output.IndexOf("RemoveFontResource(" + game["LGBaseFont.ttf"] + ")") > started, game.Output);
    }

    [Fact]
    public void SavesAreLaidFromTemplatesAndSystemDatIsPatched()
    {
        using var game = new GameFolder();
        File.WriteAllBytes(game["system_font_template.dat"], new byte[128]);
        File.WriteAllText(game["global_font_template.dat"], "global template");
        File.WriteAllText(game["readal_font_template.dat"], "readal template");
        Directory.CreateDirectory(game["save"]);
        // An existing global.dat must survive, while the missing readal.dat is copied from its
        // template.
        File.WriteAllText(game["save/global.dat"], "player's global");

        Assert.Equal(0, game.Run());

        Assert.Equal("readal template", File.ReadAllText(game["save/readal.dat"]));
        Assert.Equal("player's global", File.ReadAllText(game["save/global.dat"]));
        Assert.Equal("DejaVu Sans", Name(game.SystemDat));
        // These are the sizes expected with no ini, that is, with the default settings.
        Assert.Equal(new[] { 64, 58, 58, 51 }, Sizes(game.SystemDat));
        string log = File.ReadAllText(game["sfa9_chs_font.log"]);
        Assert.Contains("FontFamily=DejaVu Sans", log);
        Assert.Contains("SystemDatSizes=64,58,58,51", log);
        Assert.Contains("AddFontResourceResult=1", log);
    }

    [Fact]
    public void SettingsAreReadFromTheIni()
    {
        using var game = new GameFolder();
        File.WriteAllBytes(game["system_font_template.dat"], new byte[128]);
        // Lines starting with # or ; are ignored. Spaces around the key are trimmed and quotes are
        // stripped. An '=' inside the value is kept.
        File.WriteAllText(game["sfa9_chs_font.ini"], "[Font]\n# FontScale=2\n; LogFile=comment.log\n  FontFamily = \"Test=Font\"\nFontScale=0.5\nLogFile=other.log\n");

        Assert.Equal(0, game.Run());

        Assert.Equal("Test=Font", Name(game.SystemDat));
        // FontScale=0.5 is expected to give these sizes. LogFile must redirect the log so the
        // default log file is never written.
        Assert.Equal(new[] { 28, 25, 25, 22 }, Sizes(game.SystemDat));
        Assert.Contains("SystemDatSizes=28,25,25,22", File.ReadAllText(game["other.log"]));
        Assert.False(File.Exists(game["sfa9_chs_font.log"]) || File.Exists(game["comment.log"]));
    }

    [Theory]
    [InlineData("FontFile=none.ttf", 2, "Missing font file")]
    [InlineData("GameExe=none.exe", 3, "Missing sfa9_chs.exe")]
    [InlineData("FontFile=sfa9_chs_font.ini", 4, "Could not read font family name")]
    public void RefusalsExitWithTheirCodeAndLogWithoutStartingTheGame(string setting, int code, string logLine)
    {
        using var game = new GameFolder();
        File.WriteAllText(game["sfa9_chs_font.ini"], setting + "\n");

        Assert.Equal(code, game.Run());

        Assert.Contains(logLine, File.ReadAllText(game["sfa9_chs_font.log"]));
        Assert.DoesNotContain("sfa9_chs.exe in", game.Output);
    }

    [Fact]
    public void ChineseFamilyIsWrittenInCodePage936AndCutToNineteenBytes()
    {
        using var game = new GameFolder();
        // The template is filled with 0xFF, so the final zero shows the launcher writes the
        // terminator itself.
        File.WriteAllBytes(game["system_font_template.dat"], Enumerable.Repeat((byte)0xFF, 128).ToArray());
        File.WriteAllText(game["sfa9_chs_font.ini"], "FontFamily=微软雅黑微软雅黑微软雅黑\n");

        Assert.Equal(0, game.Run());

        byte[] yahei = { 0xCE, 0xA2, 0xC8, 0xED, 0xD1, 0xC5, 0xBA, 0xDA };
        // Each four-character run is 8 bytes in code page 936. 8 + 8 + 3 = 19 bytes, which cuts
        // inside a character, and then one NUL fills the 20th byte.
        byte[] expected = yahei.Concat(yahei).Concat(yahei.Take(3)).Append((byte)0).ToArray();
        Assert.Equal(expected, game.SystemDat.Skip(44).Take(20));
    }

    [Fact]
    public void SystemDatTooShortForTheNameIsLeftAsItWas()
    {
        using var game = new GameFolder();
        // With 63 bytes, the 44 + 20 = 64 bytes the name needs are not there. Nonzero bytes make
        // any write show up.
        byte[] template = Enumerable.Range(0, 63).Select(i => (byte)(i + 1)).ToArray();
        File.WriteAllBytes(game["system_font_template.dat"], template);

        Assert.Equal(0, game.Run());

        Assert.Equal(template, game.SystemDat);
        Assert.DoesNotContain("Patched system.dat", File.ReadAllText(game["sfa9_chs_font.log"]));
    }

    [Fact]
    public void FontSizeThatDoesNotParseKeepsTheDefault()
    {
        using var game = new GameFolder();
        File.WriteAllBytes(game["system_font_template.dat"], new byte[128]);
        File.WriteAllText(game["sfa9_chs_font.ini"], "FontSize=large\n");

        Assert.Equal(0, game.Run());

        Assert.Equal(new[] { 64, 58, 58, 51 }, Sizes(game.SystemDat));
    }
}
