/*
 * Builds test material when a test runs: a new temporary folder each call, a fixed two-segment
 * list, and a 5-second test-pattern MP4 made by ffmpeg. Speech for the video can be added with
 * espeak-ng. Video blocks on FfmpegUtil.RunAsync, so callers get a finished file.
 */
using System.Diagnostics;
using Atlas.VideoEditor;

namespace Atlas.VideoEditor.Tests;

/// <summary>Bahan uji dibuat saat tes: video ffmpeg (lavfi) dengan ucapan espeak-ng.</summary>
internal static class Media
{
    public static string NewDir()
    {
        // The GUID in "N" format gives each call its own folder. The folders are not deleted
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "ave-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A new list is returned on each call, so a test can change it freely.
    /// </summary>
    public static List<SubtitleSegment> Segments() => new()
    {
        new() { StartSec = 0.5, EndSec = 2, Text = "halo semua" },
        new() { StartSec = 2.5, EndSec = 4, Text = "sampai jumpa" },
    };

    /// <summary>Video 5 detik; dengan <paramref name="speech"/> diberi jalur audio ucapan bahasa Inggris.</summary>
    public static string Video(string dir, string? speech)
    {
        var mp4 = Path.Combine(dir, "video.mp4");
        var audio = "";
        if (speech != null)
        {
            var wav = Path.Combine(dir, "ucapan.wav");
            // The code waits for espeak-ng to exit so that the WAV exists before ffmpeg reads it.
            Process.Start("espeak-ng", $"-v en-us -w {FfmpegUtil.Q(wav)} \"{speech}\"")!.WaitForExit();
            // apad pads the speech with silence and -t 5 cuts the output to 5 s, so the audio
            // track is as long as the video.
            audio = $"-i {FfmpegUtil.Q(wav)} -af apad -c:a aac ";
        }
        var (code, log) = FfmpegUtil.RunAsync(FfmpegUtil.Find()!,
            $"-y -nostdin -f lavfi -i testsrc=size=320x240:rate=25:duration=5 {audio}-t 5 -c:v libx264 {FfmpegUtil.Q(mp4)}").Result;
        // A nonzero exit code throws, with the whole ffmpeg log as the message.
        if (code != 0) throw new InvalidOperationException(log);
        return mp4;
    }
}
