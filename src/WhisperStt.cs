/*
 * Produces subtitle segments from a video's speech with local tools. Models and the whisper
 * executable are found by scanning fixed folders in order. FromVideoAsync extracts mono 16 kHz
 * audio with ffmpeg, runs whisper with JSON output into the video's "-ave" folder and parses that
 * JSON. Failures in either tool are raised as InvalidOperationException with the end of the tool's
 * log.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Atlas.VideoEditor;

/// <summary>
/// Subtitle otomatis sungguhan: jalur audio diambil dengan FFmpeg, lalu
/// ditranskripsi oleh whisper.cpp secara offline.
///
/// Kedua komponen dicari antara lain di bawah:
///   tools/whisper/whisper-cli.exe
///   tools/models/ggml-*.bin        (mis. ggml-base.bin, ggml-tiny.bin)
/// </summary>
public static class WhisperStt
{
    /// <summary>
    /// Per-user data folder under LocalAppData, also used for the WebView2 profile.
    /// </summary>
    public static string UserDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ATLAS", "VideoEditor");

    /// <summary>
    /// Search order for models. The per-user folder comes first, so its files take precedence over
    /// same-named ones in the app folders.
    /// </summary>
    public static string[] ModelDirs =>
    [
        Path.Combine(UserDataRoot, "models"),
        Path.Combine(AppContext.BaseDirectory, "tools", "models"),
        Path.Combine(AppContext.BaseDirectory, "models"),
    ];

    /// <summary>
    /// Search order for the executable; here the app's tools\whisper folder comes first.
    /// </summary>
    public static string[] ExeDirs =>
    [
        Path.Combine(AppContext.BaseDirectory, "tools", "whisper"),
        Path.Combine(UserDataRoot, "whisper"),
        Path.Combine(AppContext.BaseDirectory, "whisper"),
    ];

    public static string? FindCli()
    {
        foreach (var d in ExeDirs)
        {
            // In each folder whisper-cli.exe is preferred over main.exe, and the first folder
            // holding either one wins.
            var c = Path.Combine(d, "whisper-cli.exe");
            if (File.Exists(c)) return c;
            var legacy = Path.Combine(d, "main.exe");
            if (File.Exists(legacy)) return legacy;
        }
        return null;
    }

    /// <summary>
    /// Daftar model ggml-*.bin di semua folder kandidat (tanpa duplikasi nama file).
    /// Display = nama tanpa awalan ggml- dan akhiran .bin, Path = path absolut ke berkas.
    /// </summary>
    public static List<(string Display, string Path)> FindModels()
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in ModelDirs)
        {
            if (!Directory.Exists(d)) continue;
            // Files are sorted by path within each folder.
            foreach (var f in Directory.GetFiles(d, "ggml-*.bin").OrderBy(x => x))
            {
                var key = Path.GetFileName(f);
                // Names are compared case-insensitively, so a ggml-base.bin found earlier hides
                // later copies of it.
                if (!seen.Add(key)) continue;
                // The display name drops the prefix and the extension, e.g. ggml-base.bin →
                // "base".
                list.Add((key.Replace("ggml-", "").Replace(".bin", ""), f));
            }
        }
        return list;
    }

    /// <summary>
    /// Transkripsikan audio video ke subtitle. Bisa lama untuk file panjang.
    /// </summary>
    public static async Task<List<SubtitleSegment>> FromVideoAsync(
        string ffmpeg, string cli, string model, string video, string lang,
        IProgress<string>? progress = null)
    {
        // Working folder "<video folder>/<video name>-ave", shared with the narration WAVs.
        var dir = Path.Combine(Path.GetDirectoryName(video)
            ?? AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(video) + "-ave");
        Directory.CreateDirectory(dir);
        var wav = Path.Combine(dir, "stt-16k.wav");

        progress?.Report("Mengambil jalur audio dari video…");
        var (ffCode, ffLog) = await FfmpegUtil.RunAsync(ffmpeg,
            $"-y -nostdin -i {FfmpegUtil.Q(video)} -vn -ac 1 -ar 16000 -c:a pcm_s16le {FfmpegUtil.Q(wav)}");
        if (ffCode != 0 || !File.Exists(wav))
            throw new InvalidOperationException("ffmpeg gagal mengambil audio: " + Tail(ffLog));

        var outBase = Path.Combine(dir, "stt");
        var json = outBase + ".json";
        // A JSON file left by an earlier run is removed first, so the existence check after
        // whisper cannot pick up an old result.
        try { if (File.Exists(json)) File.Delete(json); } catch { }

        progress?.Report("Mentranskrip (offline, bisa beberapa menit)…");
        var args = $"-m {FfmpegUtil.Q(model)} -l {lang} -f {FfmpegUtil.Q(wav)} " +
                   $"-of {FfmpegUtil.Q(outBase)} -oj -np";
        var (code, log) = await RunCliAsync(cli, args);
        if (code != 0) throw new InvalidOperationException($"whisper gagal (kode {code}): {Tail(log)}");
        if (!File.Exists(json))
            throw new InvalidOperationException("whisper tidak menghasilkan file JSON: " + Tail(log));

        var segs = ParseJson(json);
        // The JSON is deleted after parsing; the extracted WAV is kept in the folder.
        try { File.Delete(json); } catch { }
        return segs;
    }

    private static async Task<(int code, string log)> RunCliAsync(string cli, string args)
    {
        var psi = new ProcessStartInfo(cli, args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(cli) ?? AppContext.BaseDirectory
        };
        using var p = Process.Start(psi)!;
        var sb = new StringBuilder();
        // Both streams are read asynchronously into one log so the child never stalls on a full
        // pipe; the two handlers can interleave lines.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        // The blocking wait runs on a pool thread so the caller is not blocked while it waits.
        await Task.Run(p.WaitForExit);
        return (p.ExitCode, sb.ToString());
    }

    /// <summary>
    /// Mengenali format keluaran JSON whisper-cli: "transcription" berisi daftar
    /// potongan, tiap potongan punya "text" dan "offsets" dalam milidetik.
    /// </summary>
    public static List<SubtitleSegment> ParseJson(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var list = new List<SubtitleSegment>();
        if (!doc.RootElement.TryGetProperty("transcription", out var items)) return list;

        foreach (var item in items.EnumerateArray())
        {
            // Pieces with empty or missing text are skipped.
            string text = item.TryGetProperty("text", out var tx) ? tx.GetString()?.Trim() ?? "" : "";
            if (text.Length == 0) continue;

            double fromMs = 0, toMs = 0;
            if (item.TryGetProperty("offsets", out var off))
            {
                fromMs = GetMs(off, "from");
                toMs = GetMs(off, "to");
            }
            // Offsets are in milliseconds: from 1200 to 3400 gives 1.2–3.4 s.
            double start = fromMs / 1000.0, end = toMs / 1000.0;
            // A zero or reversed span gets a fixed 1.5 s length, e.g. 4.0–4.0 becomes 4.0–5.5.
            if (end <= start) end = start + 1.5;
            list.Add(new SubtitleSegment { StartSec = start, EndSec = end, Text = text });
        }

        list = list.OrderBy(s => s.StartSec).ToList();
        // Pastikan potongan tidak saling tumpang tindih.
        for (int i = 0; i < list.Count - 1; i++)
            if (list[i].EndSec > list[i + 1].StartSec) list[i].EndSec = list[i + 1].StartSec;
        return list;
    }

    private static double GetMs(JsonElement off, string name)
    {
        // A missing property or non-numeric raw text gives 0 ms.
        if (!off.TryGetProperty(name, out var v) ||
            !double.TryParse(v.GetRawText(), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double d))
            return 0;
        return d;
    }

    private static string Tail(string s)
    {
        s = (s ?? "").Trim();
        // Keeps only the last 220 characters, where the tool's final error lines usually are.
        return s.Length <= 220 ? s : s[^220..];
    }
}
