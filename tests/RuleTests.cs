/*
 * Checks the rules and failure paths that the jobs rely on. The whisper JSON must be ordered,
 * clipped and filtered. SRT times must be parsed and formatted. Auto subtitles must fail on a
 * video without audio, and RunAsync must report a failed program instead of throwing.
 */
using Atlas.VideoEditor;
using Xunit;

namespace Atlas.VideoEditor.Tests;

/// <summary>Aturan dan jalur gagal yang menjadi dasar pekerjaan program.</summary>
public class RuleTests
{
    [Fact]
    public void ParseJsonMengurutkanMemotongTumpangTindihDanMelewatiTeksKosong()
    {
        var path = Path.Combine(Media.NewDir(), "stt.json");
        // Offsets are in milliseconds. Sorted by start, "awal" (0–2500) is cut to 2.0 s where
        // "tengah" starts, and the blank entry is dropped. "tengah" stays at 2.0–3.5. " akhir " is
        // trimmed and its end, which lies before its start, becomes 4.0 + 1.5 = 5.5.
        File.WriteAllText(path, """
            {"transcription":[
              {"offsets":{"from":4000,"to":3000},"text":" akhir "},
              {"offsets":{"from":0,"to":2500},"text":"awal"},
              {"offsets":{"from":1000,"to":1500},"text":"  "},
              {"offsets":{"from":2000,"to":3500},"text":"tengah"}]}
            """);
        var segs = WhisperStt.ParseJson(path);
        Assert.Equal(new[] { "awal", "tengah", "akhir" }, segs.Select(s => s.Text));
        Assert.Equal(new[] { (0.0, 2.0), (2.0, 3.5), (4.0, 5.5) }, segs.Select(s => (s.StartSec, s.EndSec)));

        // JSON with no transcription array gives an empty list, not an exception.
        File.WriteAllText(path, """{"result":{"language":"id"}}""");
        Assert.Empty(WhisperStt.ParseJson(path));
    }

    [Fact]
    public void ParseTimeDanFmtFormatSrt()
    {
        // 1·3600 + 2·60 + 3 + 0.450 = 3723.45. Comma or dot are both accepted and spaces are
        // trimmed. A two-part time gives 0, and negative seconds are formatted as zero.
        Assert.Equal(3723.45, SubtitleSegment.ParseTime(" 01:02:03,450 "), 6);
        Assert.Equal(3723.45, SubtitleSegment.ParseTime("01:02:03.450"), 6);
        Assert.Equal(0, SubtitleSegment.ParseTime("02:03"));
        Assert.Equal("01:02:03,450", SubtitleSegment.Fmt(3723.45));
        Assert.Equal("00:00:00,000", SubtitleSegment.Fmt(-2));
    }

    [Fact]
    public async Task AutoSubtitleTanpaJalurAudioGagalDenganPesanFfmpeg()
    {
        // A video built with no speech has no audio stream. ffmpeg's own message must appear after
        // the error prefix.
        var video = Media.Video(Media.NewDir(), null);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => WhisperStt.FromVideoAsync(
            FfmpegUtil.Find()!, WhisperStt.FindCli()!, WhisperStt.FindModels()[0].Path, video, "en"));
        Assert.StartsWith("ffmpeg gagal mengambil audio: ", e.Message);
        Assert.Contains("does not contain any stream", e.Message);
    }

    [Fact]
    public async Task RunAsyncMengembalikanKodeDanKeluaranProgramGagal()
    {
        // The missing input makes ffmpeg exit with a nonzero code, and its stderr, which names the
        // path, appears in the log.
        var (code, log) = await FfmpegUtil.RunAsync(FfmpegUtil.Find()!, "-nostdin -i /tidak/ada.mp4");
        Assert.NotEqual(0, code);
        Assert.Contains("/tidak/ada.mp4", log);
    }
}
