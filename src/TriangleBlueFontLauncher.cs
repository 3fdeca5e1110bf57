/*
 * Starts a game executable with a TrueType font registered for the session and a save-settings
 * file preset to that font. Main reads an optional ini beside the launcher into a LauncherConfig,
 * checks that the font and game files exist, and takes the family name from the font when none is
 * configured. It then copies save templates and writes the family name and scaled sizes into
 * save/system.dat. Next it adds the font through GDI, broadcasts a font change, writes the log,
 * runs the game and waits for it to exit, removing the font afterwards if it was added.
 */
using System;
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class TriangleBlueFontLauncher
{
    /// <summary>
    /// Holds settings with their defaults; LoadConfig overwrites only the fields whose keys it
    /// recognises.
    /// </summary>
    private sealed class LauncherConfig
    {
        public string GameExe = "sfa9_chs.exe";
        public string FontFile = "LGBaseFont.ttf";
        /// <summary>
        /// Empty means Main takes the name from the font file itself.
        /// </summary>
        public string FontFamily = "";
        public int FontSize = 64;
        /// <summary>
        /// Zero or less means PatchFontSizes derives the scale from FontSize.
        /// </summary>
        public double FontScale = 0.0;
        public int FontNameOffset = 44;
        public int FontNameBytes = 20;
        public string LogFile = "sfa9_chs_font.log";
    }

    private const uint WM_FONTCHANGE = 0x001D;
    private const uint HWND_BROADCAST = 0xFFFF;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int AddFontResource(string lpFileName);

    [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool RemoveFontResource(string lpFileName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    /// <summary>
    /// Returns the defaults when the ini is absent. Section headers are skipped, so keys from every
    /// section land in one config and a later duplicate overwrites an earlier one; keys match
    /// case-insensitively and unknown ones are ignored.
    /// </summary>
    private static LauncherConfig LoadConfig(string dir)
    {
        LauncherConfig cfg = new LauncherConfig();
        string iniPath = Path.Combine(dir, "sfa9_chs_font.ini");
        if (!File.Exists(iniPath))
            return cfg;

        string[] lines = File.ReadAllLines(iniPath, Encoding.UTF8);
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";") || trimmed.StartsWith("["))
                continue;
            // Only the first '=' splits the line, so a value may itself contain '='.
            int eq = trimmed.IndexOf('=');
            if (eq < 0)
                continue;
            string key = trimmed.Substring(0, eq).Trim().ToLowerInvariant();
            string value = trimmed.Substring(eq + 1).Trim().Trim('"');

            if (key == "gameexe") cfg.GameExe = value;
            else if (key == "fontfile") cfg.FontFile = value;
            else if (key == "fontfamily") cfg.FontFamily = value;
            else if (key == "fontsize")
            {
                int n;
                if (int.TryParse(value, out n)) cfg.FontSize = n;
            }
            else if (key == "fontscale")
            {
                double d;
                // The invariant culture reads a '.' decimal separator whatever the system locale.
                // Unparseable values keep the default.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) cfg.FontScale = d;
            }
            else if (key == "logfile") cfg.LogFile = value;
        }
        return cfg;
    }

    /// <summary>
    /// Rooted paths are used as given; relative ones are taken against the launcher's directory.
    /// </summary>
    private static string ResolvePath(string dir, string path)
    {
        if (Path.IsPathRooted(path))
            return path;
        return Path.Combine(dir, path);
    }

    /// <summary>
    /// Loads the font into a private collection without installing it and returns the first
    /// family's name, or an empty string when the collection yields no family.
    /// </summary>
    private static string GetFontFamilyName(string fontPath)
    {
        using (PrivateFontCollection pfc = new PrivateFontCollection())
        {
            pfc.AddFontFile(fontPath);
            if (pfc.Families.Length > 0)
                return pfc.Families[0].Name;
        }
        return "";
    }

    /// <summary>
    /// SMTO_ABORTIFHUNG keeps hung windows from stalling the launcher, and 1000 ms is the timeout.
    /// </summary>
    private static void BroadcastFontChange()
    {
        IntPtr result;
        SendMessageTimeout(new IntPtr(HWND_BROADCAST), WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 1000, out result);
    }

    /// <summary>
    /// Templates are copied only when the save file is missing, so existing saves are kept, but
    /// system.dat is re-patched on every run with the current settings.
    /// </summary>
    private static void EnsureSaveTemplate(string dir, LauncherConfig cfg, StringBuilder log)
    {
        string saveDir = Path.Combine(dir, "save");
        Directory.CreateDirectory(saveDir);

        CopyIfMissing(Path.Combine(dir, "system_font_template.dat"), Path.Combine(saveDir, "system.dat"));
        CopyIfMissing(Path.Combine(dir, "global_font_template.dat"), Path.Combine(saveDir, "global.dat"));
        CopyIfMissing(Path.Combine(dir, "readal_font_template.dat"), Path.Combine(saveDir, "readal.dat"));

        string systemPath = Path.Combine(saveDir, "system.dat");
        if (File.Exists(systemPath))
            PatchSystemFont(systemPath, cfg, log);
    }

    private static void CopyIfMissing(string src, string dst)
    {
        if (File.Exists(src) && !File.Exists(dst))
            File.Copy(src, dst);
    }

    /// <summary>
    /// Leaves the file untouched when it is too short to hold the name field.
    /// </summary>
    private static void PatchSystemFont(string path, LauncherConfig cfg, StringBuilder log)
    {
        byte[] buf = File.ReadAllBytes(path);
        if (buf.Length < cfg.FontNameOffset + cfg.FontNameBytes)
            return;

        // The name is encoded in code page 936 and cut to FontNameBytes - 1 bytes, so at least one
        // zero byte stays after the cleared field is filled. With the defaults, bytes 44 to 63 are
        // zeroed and at most 19 name bytes are written.
        byte[] nameBytes = Encoding.GetEncoding(936).GetBytes(cfg.FontFamily);
        if (nameBytes.Length >= cfg.FontNameBytes)
        {
            Array.Resize(ref nameBytes, cfg.FontNameBytes - 1);
        }
        Array.Clear(buf, cfg.FontNameOffset, cfg.FontNameBytes);
        Buffer.BlockCopy(nameBytes, 0, buf, cfg.FontNameOffset, nameBytes.Length);

        // Sizes are patched in the same buffer before the single write back to disk.
        int[] sizes = PatchFontSizes(buf, cfg);
        File.WriteAllBytes(path, buf);

        log.AppendLine("Patched system.dat: " + path);
        log.AppendLine("FontFamily=" + cfg.FontFamily);
        log.AppendLine("FontSize=" + cfg.FontSize);
        log.AppendLine("FontScale=" + cfg.FontScale);
        log.AppendLine("SystemDatSizes=" + string.Join(",", Array.ConvertAll(sizes, delegate(int x) { return x.ToString(); })));
    }

    /// <summary>
    /// An explicit FontScale wins; otherwise the scale is FontSize over the first base size, or 1.0
    /// when FontSize is not positive. With FontSize 64 and FontScale 0, the scale is 64/55, about
    /// 1.164, giving 64, 58, 58 and 51. An offset the buffer can't hold is skipped and its result
    /// entry stays 0.
    /// </summary>
    private static int[] PatchFontSizes(byte[] data, LauncherConfig cfg)
    {
        int[] offsets = new int[] { 0x14, 0x1C, 0x54, 0x64 };
        int[] baseSizes = new int[] { 55, 50, 50, 44 };
        int[] patched = new int[offsets.Length];
        double scale = cfg.FontScale > 0 ? cfg.FontScale : (cfg.FontSize > 0 ? ((double)cfg.FontSize / baseSizes[0]) : 1.0);

        for (int i = 0; i < offsets.Length; i++)
        {
            int offset = offsets[i];
            if (data.Length < offset + 4)
                continue;
            // The clamp keeps every written size at 1 or more.
            int value = Math.Max(1, (int)Math.Round(baseSizes[i] * scale));
            WriteInt32(data, offset, value);
            patched[i] = value;
        }
        return patched;
    }

    /// <summary>
    /// Returns 0 instead of throwing when fewer than four bytes remain at offset.
    /// </summary>
    private static int ReadInt32(byte[] data, int offset)
    {
        if (data.Length < offset + 4)
            return 0;
        return BitConverter.ToInt32(data, offset);
    }

    /// <summary>
    /// Bytes go in the machine's byte order as BitConverter produces them; callers must check
    /// bounds first.
    /// </summary>
    private static void WriteInt32(byte[] data, int offset, int value)
    {
        byte[] b = BitConverter.GetBytes(value);
        Buffer.BlockCopy(b, 0, data, offset, 4);
    }

    /// <summary>
    /// Returns 2 for a missing font file, 3 for a missing game, 4 when no family name is found, and
    /// otherwise the game's exit code.
    /// </summary>
    public static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        LauncherConfig cfg = LoadConfig(dir);
        StringBuilder log = new StringBuilder();
        log.AppendLine("TriangleBlueFontLauncher " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        string fontPath = ResolvePath(dir, cfg.FontFile);
        string gamePath = ResolvePath(dir, cfg.GameExe);
        string logPath = ResolvePath(dir, cfg.LogFile);

        if (!File.Exists(fontPath))
        {
            log.AppendLine("Missing font file: " + fontPath);
            WriteLog(logPath, log.ToString());
            return 2;
        }

        if (!File.Exists(gamePath))
        {
            log.AppendLine("Missing sfa9_chs.exe");
            WriteLog(logPath, log.ToString());
            return 3;
        }

        // A family named in the ini is used without checking it against the font file.
        if (string.IsNullOrEmpty(cfg.FontFamily))
            cfg.FontFamily = GetFontFamilyName(fontPath);

        if (string.IsNullOrEmpty(cfg.FontFamily))
        {
            log.AppendLine("Could not read font family name from: " + fontPath);
            WriteLog(logPath, log.ToString());
            return 4;
        }

        log.AppendLine("FontFile=" + fontPath);
        log.AppendLine("GameExe=" + gamePath);

        EnsureSaveTemplate(dir, cfg, log);

        // AddFontResource returns the number of fonts added, or 0 on failure; the launch goes
        // ahead either way, and this count decides the cleanup in the finally block.
        int loaded = AddFontResource(fontPath);
        log.AppendLine("AddFontResourceResult=" + loaded);
        BroadcastFontChange();
        Thread.Sleep(500);

        // The log is written before the game starts, so it records nothing about the game's run or
        // exit code.
        WriteLog(logPath, log.ToString());

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = gamePath;
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            // Each argument is quoted after doubling backslashes that precede a quote and escaping
            // that quote, and doubling trailing backslashes so they don't escape the closing
            // quote: a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\".
            if (args.Length > 0)
                psi.Arguments = "\"" + string.Join("\" \"", Array.ConvertAll(args, delegate(string a) { return Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1"); })) + "\"";

            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        finally
        {
            // Also runs when starting the game throws.
            if (loaded > 0)
            {
                RemoveFontResource(fontPath);
                BroadcastFontChange();
            }
        }
    }

    /// <summary>
    /// Write errors are swallowed so logging can't abort the launch or change the exit code.
    /// </summary>
    private static void WriteLog(string path, string content)
    {
        try
        {
            File.WriteAllText(path, content, Encoding.UTF8);
        }
        catch
        {
        }
    }
}
