// Bagian dari PENGGANTI (stand-in) di stubs/: menjalankan program Debian (espeak-ng, ffprobe)
// yang mengerjakan tugas komponen asli. Lihat README.
using System.Diagnostics;

namespace Atlas.VideoEditor.Stubs;

internal static class StubProcess
{
    /// <summary>Jalankan program tanpa jendela, kirim <paramref name="input"/> ke stdin, kembalikan stdout.</summary>
    public static string Run(string exe, string args, string? input = null)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(input ?? "");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} gagal (kode {p.ExitCode}).");
        return output;
    }

    /// <summary>Argumen baris perintah dalam tanda kutip.</summary>
    public static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";
}
