/*
 * Turns subtitle segments into narration: BuildAsync synthesises each segment's text into its own
 * numbered WAV, and RenderAsync passes those files to one ffmpeg run. That run delays each clip to
 * its segment start, mixes it with the video's own audio and burns in subtitles. Entries whose
 * synthesis failed are carried as null and left out of the mix.
 */
using System.Text;

namespace Atlas.VideoEditor;

/// <summary>
/// Membuat narasi suara dari subtitle. Tiap baris subtitle disintesis satu
/// per satu, lalu ditempel ke waktunya masing-masing dan dicampur dengan
/// audio video asli.
/// </summary>
public static class NarrationBuilder
{
    public static async Task<List<(SubtitleSegment seg, string? wav)>> BuildAsync(
        List<SubtitleSegment> segs, INarrator narrator, string workDir)
    {
        var outDir = Path.Combine(workDir, "narasi-wav");
        Directory.CreateDirectory(outDir);
        var result = new List<(SubtitleSegment, string?)>();
        for (int i = 0; i < segs.Count; i++)
        {
            // Files are numbered by segment index, narasi-000.wav, narasi-001.wav and so on, and
            // each run overwrites them.
            var wav = Path.Combine(outDir, $"narasi-{i:000}.wav");
            var p = await narrator.SynthesizeAsync(segs[i].Text, wav);
            // A null result is kept in the list, so the entries stay one-to-one with the segments.
            result.Add((segs[i], p));
        }
        return result;
    }

    /// <summary>Gabungkan narasi ke video + subtitle sekaligus.</summary>
    public static async Task<(int code, string log)> RenderAsync(
        string ffmpeg, string videoIn, string? subtitlesFilter,
        List<(SubtitleSegment seg, string? wav)> narr, string outMp4)
    {
        var b = new StringBuilder();
        b.Append("-y -nostdin -i ").Append(FfmpegUtil.Q(videoIn));

        int i = 0;
        var fc = new StringBuilder();
        // Input 0 is the video. Each successful WAV becomes input 1, 2 and so on, in order.
        var aInputs = new List<string> { "0:a" };
        foreach (var (seg, wav) in narr)
        {
            if (wav is null) continue;
            b.Append(" -i ").Append(FfmpegUtil.Q(wav));
            i++;
            // The delay is the segment start in whole milliseconds: a start of 12.345 s gives
            // 12345.
            long ms = (long)(seg.StartSec * 1000);
            // adelay dinyatakan dalam ms per saluran.
            fc.Append($"[{i}:a]adelay={ms}|adelay={ms}[n{i}];");
            aInputs.Add($"[n{i}]");
        }

        var vf = string.IsNullOrEmpty(subtitlesFilter) ? "" : $"-vf \"{subtitlesFilter}\"";
        if (aInputs.Count > 1)
        {
            // Labels are normalised to brackets, so two clips give
            // "[0:a][n1][n2]amix=inputs=3:duration=first[aout]". duration=first keeps the mix as
            // long as the video's own audio.
            fc.Append(string.Join("", aInputs.ConvertAll(m => "[" + m.Trim('[', ']') + "]"))).Append($"amix=inputs={aInputs.Count}:duration=first[aout]");
            b.Append(" -filter_complex ").Append('"').Append(fc.ToString()).Append('"');
            b.Append(" -map 0:v -map \"[aout]\" ");
        }
        else
        {
            // Without narration, the video's audio is mapped if present; the trailing '?' keeps a
            // silent video from failing.
            b.Append(" -map 0:v -map 0:a? ");
        }
        b.Append(' ').Append(vf)
         .Append(" -c:v libx264 -preset veryfast -crf 23 -c:a aac")
         .Append(" -shortest ").Append(FfmpegUtil.Q(outMp4));
        return await FfmpegUtil.RunAsync(ffmpeg, b.ToString());
    }
}
