using System.Diagnostics;

namespace Atlas.VideoEditor;

/// <summary>Mencari dan menjalankan ffmpeg (atau program baris perintah lain).</summary>
public static class FfmpegUtil
{
    /// <summary>Path dalam tanda kutip untuk baris perintah ffmpeg.</summary>
    public static string Q(string path) => "\"" + path + "\"";

    /// <summary>
    /// Path ffmpeg: tools/ffmpeg, folder aplikasi, lalu PATH. Bila tidak ketemu dan ada
    /// <paramref name="owner"/>, pengguna memilih file-nya sendiri (batal = null).
    /// </summary>
    public static string? Find(IWin32Window? owner = null)
    {
        var names = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new[] { "ffmpeg.exe" } : new[] { "ffmpeg.exe", "ffmpeg" };
        var dirs = new[] { Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg"), AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var d in dirs.Where(d => d.Length > 0))
            foreach (var n in names)
            {
                var c = Path.Combine(d, n);
                if (File.Exists(c)) return c;
            }
        if (owner == null) return null;
        using var dlg = new OpenFileDialog { Title = "Cari ffmpeg", Filter = "ffmpeg|ffmpeg.exe;ffmpeg|Semua|*.*" };
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>Jalankan program tanpa jendela; hasilnya kode keluar dan isi stdout + stderr.</summary>
    public static async Task<(int code, string log)> RunAsync(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = await p.StandardOutput.ReadToEndAsync();
        var log = output + await err;
        await Task.Run(p.WaitForExit);
        return (p.ExitCode, log);
    }
}
