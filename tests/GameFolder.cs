using System.Diagnostics;

// Lays a game folder in a temp folder as stubs/play lays game/: the built launcher, the stand-in
// config, library and game, and LGBaseFont.ttf; then runs the launcher there under Mono.
internal sealed class GameFolder : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("launcher").FullName;
    public string Output = "";

    public GameFolder()
    {
        foreach (string name in new[] { "TriangleBlueFontLauncher.exe", "TriangleBlueFontLauncher.exe.config", "libwinapi.so", "sfa9_chs.exe" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Dir, name));
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(Dir, "LGBaseFont.ttf"));
    }

    public string this[string name] => Path.Combine(Dir, name);

    public byte[] SystemDat => File.ReadAllBytes(this["save/system.dat"]);

    // Runs the launcher with its stderr (the stand-in calls) and stdout (the game) in one stream, in order.
    public int Run(params string[] args)
    {
        var psi = new ProcessStartInfo("sh") { WorkingDirectory = Dir, RedirectStandardOutput = true };
        psi.Environment["LANG"] = "de_DE.UTF-8"; // a decimal-comma locale, which must not change how the ini reads
        foreach (string arg in new[] { "-c", "exec mono TriangleBlueFontLauncher.exe \"$@\" 2>&1", "sh" }.Concat(args))
            psi.ArgumentList.Add(arg);
        using Process p = Process.Start(psi)!;
        Output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
