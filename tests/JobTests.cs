/*
 * Runs each job of the program end to end through its own classes: SRT and project files are saved
 * and loaded back, speech is turned into subtitle segments, narration WAVs are built with each
 * narrator type, an MP4 is exported and probed with ffprobe, and the main form is driven through
 * its private members. Every test gets a fresh folder and its media from Media. ffmpeg is looked
 * up once for the whole class.
 */
using System.Reflection;
using Atlas.VideoEditor;
using Xunit;

namespace Atlas.VideoEditor.Tests;

/// <summary>Satu tes untuk tiap pekerjaan program, lewat kelas-kelas yang dipakai program.</summary>
public class JobTests
{
    /// <summary>
    /// Without an owner window, Find never opens a file dialog. It returns null when ffmpeg is not
    /// found.
    /// </summary>
    private static readonly string Ffmpeg = FfmpegUtil.Find()!;

    [Fact]
    public void SimpanLaluMuatSrtMengembalikanWaktuDanTeksUrut()
    {
        var path = Path.Combine(Media.NewDir(), "a.srt");
        // The segments are saved out of start order (5.25 before 1.5). The load is expected to
        // return them sorted by start, with the two-line text kept as one segment.
        SubtitleFile.SaveSrt(path, new List<SubtitleSegment>
        {
            new() { StartSec = 5.25, EndSec = 7, Text = "baris satu\nbaris dua" },
            new() { StartSec = 1.5, EndSec = 3.125, Text = "halo" },
        });
        var segs = SubtitleFile.LoadSrt(path);
        Assert.Equal(new[] { 1.5, 5.25 }, segs.Select(s => s.StartSec));
        // 3.125 s survives the round trip exactly because the SRT time keeps milliseconds.
        Assert.Equal(new[] { 3.125, 7.0 }, segs.Select(s => s.EndSec));
        Assert.Equal(new[] { "halo", "baris satu\nbaris dua" }, segs.Select(s => s.Text));
    }

    [Fact]
    public void SimpanLaluBukaProyekMengembalikanVideoDanSegmen()
    {
        var path = Path.Combine(Media.NewDir(), "p.ave.json");
        SubtitleFile.SaveProject(path, @"C:\video\rekam.mp4",
            new List<SubtitleSegment> { new() { StartSec = 0.5, EndSec = 2, Text = "ok" } });
        var (video, segs) = SubtitleFile.LoadProject(path);
        Assert.Equal(@"C:\video\rekam.mp4", video);
        var s = Assert.Single(segs);
        Assert.Equal((0.5, 2.0, "ok"), (s.StartSec, s.EndSec, s.Text));
    }

    [Fact]
    public async Task AutoSubtitleMemberiSegmenBerteksDiDalamVideo()
    {
        // The generated video is 5 seconds long and has an English speech track. The checks below
        // therefore bound every segment end at 5 s and require the segments to be ordered and not
        // overlapping.
        var video = Media.Video(Media.NewDir(), "hello world. this is a test of the speech system");
        // This relies on the whisper CLI being found and on at least one model being listed.
        var segs = await WhisperStt.FromVideoAsync(Ffmpeg, WhisperStt.FindCli()!,
            WhisperStt.FindModels()[0].Path, video, "en");
        Assert.NotEmpty(segs);
        Assert.All(segs, s => Assert.True(s.Text.Length > 0 && s.StartSec >= 0 && s.EndSec <= 5));
        for (int i = 0; i < segs.Count - 1; i++) Assert.True(segs[i].EndSec <= segs[i + 1].StartSec);
    }

    [Theory]
    [InlineData(typeof(SystemSpeechNarrator))]
    [InlineData(typeof(EdgeTtsNarrator))]
    public async Task GenerateNarasiMembuatSatuWavTiapSegmen(Type narratorType)
    {
        // Each narrator is built with its parameterless constructor. The two segments from
        // Media.Segments must give two WAV files that exist on disk.
        var narrator = (INarrator)Activator.CreateInstance(narratorType);
        var narr = await NarrationBuilder.BuildAsync(Media.Segments(), narrator, Media.NewDir());
        Assert.Equal(2, narr.Count);
        Assert.All(narr, n => Assert.True(File.Exists(n.wav)));
    }

    [Fact]
    public async Task EksporDenganNarasiMenulisMp4BergambarDanBersuara()
    {
        var dir = Media.NewDir();
        var segs = Media.Segments();
        var narr = await NarrationBuilder.BuildAsync(segs, new SystemSpeechNarrator(), dir);
        var srt = Path.Combine(dir, "a.srt");
        SubtitleFile.SaveSrt(srt, segs);
        var mp4 = Path.Combine(dir, "hasil.mp4");
        // The video filter is ffmpeg's subtitles filter, with the SRT path in single quotes. The
        // ffmpeg log becomes the assertion message when the exit code is not 0.
        var (code, log) = await NarrationBuilder.RenderAsync(Ffmpeg, Media.Video(dir, "one two three"),
            $"subtitles=filename='{srt}'", narr, mp4);
        Assert.True(code == 0, log);
        // ffprobe prints one codec_type per stream. Sorting the non-empty lines checks for exactly
        // one audio stream and one video stream, in any order.
        var (_, streams) = await FfmpegUtil.RunAsync("ffprobe",
            $"-v error -show_entries stream=codec_type -of csv=p=0 {FfmpegUtil.Q(mp4)}");
        Assert.Equal(new[] { "audio", "video" }, streams.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).OrderBy(l => l));
    }

    [Fact]
    public void LayarEditTambahSetAkhirHapusSegmenDanBukaProyek()
    {
        var dir = Media.NewDir();
        var video = Media.Video(dir, "one");
        // The form is shown so its controls are live. Its private fields and LoadVideo are reached
        // by name through reflection, so renaming them breaks this test.
        using var form = new MainForm();
        form.Show();
        T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        var grid = Field<DataGridView>("_grid");
        // Polls up to 200 times, 50 ms apart (about 10 s), pumping the message loop each time,
        // then asserts that the condition holds.
        void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(done());
        }

        // An enabled add-segment button is taken as the sign that LoadVideo has finished.
        typeof(MainForm).GetMethod("LoadVideo", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { video, true });
        Until(() => Field<Button>("_btnAddSeg").Enabled);

        Field<Button>("_btnAddSeg").PerformClick();
        Until(() => grid.Rows.Count == 1);
        // A new segment is expected to span 0 to 3 seconds, shown as strings in cells 1 and 2.
        Assert.Equal(("0", "3"), (grid.Rows[0].Cells[1].Value, grid.Rows[0].Cells[2].Value));

        grid.EndEdit();
        Field<Button>("_btnPlay").PerformClick();
        // About 500 ms of playback before Set End should move the end to somewhere between 0.4 and
        // 3 seconds. The value is parsed with the invariant culture.
        Thread.Sleep(500);
        Field<Button>("_btnSetEnd").PerformClick();
        Until(() => (string)grid.Rows[0].Cells[2].Value != "3");
        Assert.InRange(double.Parse((string)grid.Rows[0].Cells[2].Value, System.Globalization.CultureInfo.InvariantCulture), 0.4, 3);

        // The first context-menu item is expected to delete the selected row.
        grid.ContextMenuStrip.Items[0].PerformClick();
        Until(() => grid.Rows.Count == 0);

        // Segmen proyek tetap dipakai walau ada .srt lama di samping videonya.
        File.WriteAllText(Path.ChangeExtension(video, ".srt"), "1\n00:00:00,000 --> 00:00:01,000\nlama\n");
        var proj = Path.Combine(dir, "p.ave.json");
        SubtitleFile.SaveProject(proj, video, Media.Segments());
        // Every 300 ms, the timer looks for an open form other than the main one, which is the
        // file dialog. It types the project path into that form's focused control, presses its
        // accept button and stops. It must be started before the click because the modal dialog
        // blocks PerformClick.
        var dialog = new System.Windows.Forms.Timer { Interval = 300 };
        dialog.Tick += (_, _) =>
        {
            var open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            if (open == null) return;
            dialog.Stop();
            open.ActiveControl.Text = proj;
            open.AcceptButton.PerformClick();
        };
        dialog.Start();
        // The status is cleared so that the wait below only sees the text written by this open.
        Field<Label>("_lblStatus").Text = "";
        Field<Button>("_btnOpenProj").PerformClick();
        Until(() => Field<Label>("_lblStatus").Text.StartsWith("Video: "));
        // Column 3 must hold the project's texts, not "lama" from the old .srt file.
        Assert.Equal(new[] { "halo semua", "sampai jumpa" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[3].Value));
    }
}
