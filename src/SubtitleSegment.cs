/*
 * Subtitle segment model with SRT time formatting and parsing, plus loading and saving of SRT
 * files and JSON project files. LoadSrt and LoadProject build SubtitleSegment lists, and SaveSrt
 * and SaveProject write them back. Both SRT directions go through Fmt and ParseTime.
 */
using System.Text;

namespace Atlas.VideoEditor;

/// <summary>Satu baris subtitle: waktu mulai, waktu selesai, dan teksnya.</summary>
public sealed class SubtitleSegment
{
    public double StartSec { get; set; }
    public double EndSec   { get; set; }
    public string Text     { get; set; } = "";

    // Format HH:MM:SS,mmm — dipakai oleh SRT.
    public static string Fmt(double sec)
    {
        // Negative seconds are clamped to 0. Hours come from TotalHours, so they can pass 24:
        // 3725.5 → "01:02:05,500".
        var ts = TimeSpan.FromSeconds(Math.Max(0, sec));
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00},{ts.Milliseconds:000}";
    }

    public static double ParseTime(string s)
    {
        // Accepts '.' or ',' before the milliseconds, so "00:01:02.500" and "00:01:02,500" both
        // parse.
        s = s.Trim().Replace('.', ',');
        var parts = s.Split(new[] { ':', ',' });
        // Anything with fewer than four fields gives 0. Non-numeric fields throw from int.Parse,
        // and callers such as ParseCell catch this.
        if (parts.Length < 4) return 0;
        int h = int.Parse(parts[0]), m = int.Parse(parts[1]);
        int se = int.Parse(parts[2]), ms = int.Parse(parts[3]);
        // The milliseconds field is a whole number, so "00:01:02,500" gives 60 + 2 + 0.5 = 62.5.
        return h * 3600 + m * 60 + se + ms / 1000.0;
    }
}

/// <summary>Membaca dan menulis file subtitle SRT serta file proyek JSON.</summary>
public static class SubtitleFile
{
    public static List<SubtitleSegment> LoadSrt(string path)
    {
        var list = new List<SubtitleSegment>();
        // CRLF is normalised to LF, and blocks are split on blank lines.
        var blocks = File.ReadAllText(path, Encoding.UTF8)
            .Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var b in blocks)
        {
            var lines = b.Split('\n');
            // The timing line is found by its arrow, not by position, so blocks without an index
            // line still load.
            int ti = Array.FindIndex(lines, l => l.Contains("-->"));
            if (ti < 0) continue;
            var t = lines[ti].Split(new[] { "-->" }, StringSplitOptions.None);
            list.Add(new SubtitleSegment
            {
                StartSec = SubtitleSegment.ParseTime(t[0]),
                EndSec   = SubtitleSegment.ParseTime(t[1]),
                Text     = string.Join("\n", lines.Skip(ti + 1)).Trim()
            });
        }
        // Returned sorted by start, whatever the order in the file.
        return list.OrderBy(s => s.StartSec).ToList();
    }

    public static void SaveSrt(string path, List<SubtitleSegment> segs)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            // Cues are numbered from 1 in list order, so callers keep the list sorted.
            sb.Append(i + 1).Append('\n');
            sb.Append(SubtitleSegment.Fmt(s.StartSec)).Append(" --> ")
              .Append(SubtitleSegment.Fmt(s.EndSec)).Append('\n');
            // The text is trimmed and followed by a line break and an empty line that ends the
            // cue.
            sb.AppendLine(s.Text.Trim()).Append('\n');
        }
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static void SaveProject(string path, string videoPath, List<SubtitleSegment> segs)
    {
        var proj = new
        {
            video = videoPath,
            segments = segs.Select(s => new { s.StartSec, s.EndSec, s.Text }).ToArray()
        };
        File.WriteAllText(path,
            System.Text.Json.JsonSerializer.Serialize(proj,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
    }

    public static (string video, List<SubtitleSegment> segments) LoadProject(string path)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        // A missing or null "video" gives an empty path, and OpenProject then skips loading a
        // video.
        string video = doc.RootElement.TryGetProperty("video", out var v) ? v.GetString() ?? "" : "";
        var list = new List<SubtitleSegment>();
        if (doc.RootElement.TryGetProperty("segments", out var segs))
        {
            foreach (var seg in segs.EnumerateArray())
                list.Add(new SubtitleSegment
                {
                    StartSec = seg.GetProperty("StartSec").GetDouble(),
                    EndSec   = seg.GetProperty("EndSec").GetDouble(),
                    Text     = seg.GetProperty("Text").GetString() ?? ""
                });
        }
        return (video, list);
    }
}
