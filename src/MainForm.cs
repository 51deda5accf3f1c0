/*
 * Main editor window. A WebView2 player shows the video while a grid mirrors the in-memory segment
 * list, and the buttons drive loading, editing, transcription, narration and export. Player state
 * is read and changed by injecting short scripts that act on the page's first video element, and a
 * 300 ms timer refreshes the time label. Grid rows and _segs share indexes, so edits flow
 * grid→model through SyncGridToModel and model→grid through RefreshGrid, and saves and exports
 * sync first. Narration WAVs built by GenerateNarrationAsync are kept in _narr and used by the
 * narrated export, while transcription and export run whisper and ffmpeg through helper classes.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Atlas.VideoEditor;

/// <summary>
/// ATLAS VIDEO EDITOR — versi 1.2.1.0
/// - Putar/preview video (WebView2) untuk bikin segmen subtitle.
/// - Otomatis suara→teks (whisper.cpp lokal, gratis, tanpa cloud).
/// - Narasi otomatis (TTS offline Windows / Edge TTS online).
/// - Ekspor MP4: burn-in subtitle (ffmpeg) + narasi.
/// </summary>
public sealed class MainForm : Form
{
    // ---- kontrol ----
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _grid = new DataGridView();
    private readonly Label _lblTime = new(), _lblStatus = new();
    private readonly Button _btnOpen = new() { Text = "BUKA VIDEO", Width = 110 };
    private readonly Button _btnPlay = new() { Text = "PLAY", Width = 70, Enabled = false };
    private readonly Button _btnAddSeg = new() { Text = "+ SEGMEN @ POSISI", Width = 150, Enabled = false };
    /// <summary>
    /// Length in seconds given to a segment added at the play position, from 1 to 300.
    /// </summary>
    private readonly NumericUpDown _numDur = new() { Width = 55, Minimum = 1, Maximum = 300, Value = 3 };
    private readonly Button _btnSetStart = new() { Text = "SET MULAI", Width = 85, Enabled = false };
    private readonly Button _btnSetEnd = new() { Text = "SET AKHIR", Width = 85, Enabled = false };
    private readonly Button _btnSrt = new() { Text = "SIMPAN .SRT", Width = 110, Enabled = false };
    private readonly Button _btnLoadSrt = new() { Text = "MUAT .SRT", Width = 95 };
    private readonly Button _btnSaveProj = new() { Text = "SIMPAN PROYEK", Width = 120, Enabled = false };
    private readonly Button _btnOpenProj = new() { Text = "BUKA PROYEK", Width = 110 };
    private readonly Button _btnBurn = new() { Text = "EKSPOR MP4 + SUBTITLE", Width = 190, Enabled = false };
    private readonly Button _btnStt = new() { Text = "AUTO SUBTITLE (SUARA→TEKS)", Width = 210, Enabled = false };
    private readonly ComboBox _cmbModel = new() { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cmbLang = new() { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _lblSttHint = new() { AutoSize = true, Margin = new Padding(14, 9, 0, 0), ForeColor = Color.FromArgb(150, 170, 200) };
    private readonly Button _btnTts = new() { Text = "GENERATE NARASI (TTS)", Width = 180, Enabled = false };
    private readonly Button _btnBurnNarr = new() { Text = "EKSPOR MP4 + SUB + NARASI", Width = 200, Enabled = false };
    private readonly ComboBox _cmbNarrator = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cmbVoice = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cmbFont = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _numSize = new() { Width = 55, Minimum = 8, Maximum = 72, Value = 24 };
    private readonly Button _btnColor = new() { Text = "WARNA", Width = 70 };
    /// <summary>
    /// Subtitle fill colour. It is changed by the colour picker and turned into an ASS colour by
    /// BuildSubtitlesFilter at export.
    /// </summary>
    private Color _subColor = Color.White;
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 300 };
    /// <summary>
    /// The subtitle model. Row i of _grid always shows _segs[i], so every grid handler indexes this
    /// list by the row index.
    /// </summary>
    private readonly List<SubtitleSegment> _segs = new();
    /// <summary>
    /// Whisper models found on disk, in the same order as the _cmbModel items, so the combo index
    /// selects the path. When the list is empty, the combo holds only a placeholder item.
    /// </summary>
    private List<(string Display, string Path)> _models = new();
    /// <summary>
    /// Video length in seconds, read from the player in LoadVideo. It stays 0 if the player never
    /// reports one.
    /// </summary>
    private double _duration;
    /// <summary>
    /// _srtPath starts as the .srt beside the video and is moved by SaveSrt and LoadSrt. BurnAsync
    /// rewrites that file on every export.
    /// </summary>
    private string _videoPath = "", _srtPath = "";
    /// <summary>
    /// The current TTS engine. SwitchNarrator replaces it with a fresh instance, which drops any
    /// voice chosen for the old one.
    /// </summary>
    private INarrator _narrator = new SystemSpeechNarrator();
    /// <summary>
    /// One entry per segment from the last narration run. wav is null where synthesis failed, and
    /// RenderAsync skips those entries.
    /// </summary>
    private List<(SubtitleSegment seg, string? wav)> _narr = new();

    public MainForm()
    {
        Text = $"ATLAS VIDEO EDITOR {VersiApp()} — subtitle + narasi untuk REKAM VIDEO";
        Width = 1380; Height = 820; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 24, 38); ForeColor = Color.White;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0) };
        foreach (var b in new[] { _btnOpen, _btnOpenProj, _btnSaveProj, _btnLoadSrt, _btnSrt })
        { StyleBtn(b); top.Controls.Add(b); }
        top.Controls.Add(new Label { Text = "  |  ", AutoSize = true, Margin = new Padding(6, 8, 0, 0) });
        foreach (var b in new[] { _btnPlay, _btnAddSeg })
        { StyleBtn(b); top.Controls.Add(b); }
        top.Controls.Add(new Label { Text = "durasi(s):", AutoSize = true, Margin = new Padding(10, 8, 2, 0) });
        _numDur.Margin = new Padding(0, 4, 6, 0);
        top.Controls.Add(_numDur);
        foreach (var b in new[] { _btnSetStart, _btnSetEnd })
        { StyleBtn(b); top.Controls.Add(b); }
        _lblTime.AutoSize = true; _lblTime.Margin = new Padding(18, 8, 0, 0);
        _lblTime.Font = new Font("Consolas", 11f, FontStyle.Bold);
        _lblTime.ForeColor = Color.FromArgb(120, 220, 130);
        _lblTime.Text = "00:00.000 / 00:00.000";
        top.Controls.Add(_lblTime);
        Controls.Add(top);

        var bar2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 4, 8, 0) };
        foreach (var b in new[] { _btnBurn, _btnTts, _btnBurnNarr }) { StyleBtn(b); bar2.Controls.Add(b); }
        bar2.Controls.Add(new Label { Text = "Narator:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        _cmbNarrator.Items.Add("Windows TTS (offline)"); _cmbNarrator.Items.Add("Edge TTS (online)");
        _cmbNarrator.SelectedIndex = 0;
        // Index 0 maps to the offline Windows engine and every other index to Edge TTS; see
        // SwitchNarrator.
        _cmbNarrator.SelectedIndexChanged += (_, _) => SwitchNarrator();
        bar2.Controls.Add(_cmbNarrator);
        bar2.Controls.Add(new Label { Text = "Suara:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        bar2.Controls.Add(_cmbVoice);
        // The first voice list comes from the startup engine, the Windows one.
        foreach (var v in _narrator.Voices) _cmbVoice.Items.Add(v);
        if (_cmbVoice.Items.Count > 0) _cmbVoice.SelectedIndex = 0;
        // Each voice change goes to whichever narrator is current when the change happens.
        _cmbVoice.SelectedIndexChanged += (_, _) => _narrator.SelectVoice(_cmbVoice.Text);
        bar2.Controls.Add(new Label { Text = "Font:", AutoSize = true, Margin = new Padding(14, 8, 4, 0) });
        foreach (var f in FontFamily.Families) _cmbFont.Items.Add(f.Name);
        // Arial is preferred. If it is not installed the selection stays at -1, so the first
        // installed family is picked instead.
        _cmbFont.SelectedItem = "Arial"; if (_cmbFont.SelectedIndex < 0 && _cmbFont.Items.Count > 0) _cmbFont.SelectedIndex = 0;
        bar2.Controls.Add(_cmbFont);
        _numSize.Margin = new Padding(4, 4, 0, 0); bar2.Controls.Add(_numSize);
        StyleBtn(_btnColor); _btnColor.BackColor = _subColor; _btnColor.ForeColor = Color.Black;
        _btnColor.Click += (_, _) =>
        {
            using var d = new ColorDialog { Color = _subColor };
            if (d.ShowDialog(this) == DialogResult.OK) { _subColor = d.Color; _btnColor.BackColor = _subColor; }
        };
        bar2.Controls.Add(_btnColor);
        Controls.Add(bar2);

        var bar3 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8, 3, 8, 0) };
        StyleBtn(_btnStt); bar3.Controls.Add(_btnStt);
        bar3.Controls.Add(new Label { Text = "Model:", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
        _cmbModel.Margin = new Padding(0, 5, 0, 0);
        bar3.Controls.Add(_cmbModel);
        bar3.Controls.Add(new Label { Text = "Bahasa:", AutoSize = true, Margin = new Padding(10, 8, 4, 0) });
        // These codes go unchanged into whisper's -l argument; "auto" leaves the language
        // detection to whisper.
        _cmbLang.Items.AddRange(new object[] { "id", "en", "auto" }); _cmbLang.SelectedIndex = 0;
        _cmbLang.Margin = new Padding(0, 5, 0, 0);
        bar3.Controls.Add(_cmbLang);
        bar3.Controls.Add(_lblSttHint);
        Controls.Add(bar3);
        // Fills the model combo and the hint label before the form shows. The STT button stays
        // disabled until a video is opened.
        IsiModelWhisper();

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 430
        };
        split.Panel1.Controls.Add(_web);
        _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows = false;
        _grid.BackgroundColor = Color.FromArgb(24, 32, 50); _grid.ForeColor = Color.Black;
        _grid.Columns.Add("idx", "#"); _grid.Columns.Add("start", "MULAI"); _grid.Columns.Add("end", "AKHIR");
        _grid.Columns.Add("text", "TEKS SUBTITLE");
        _grid.Columns[0].Width = 40; _grid.Columns[1].Width = 110; _grid.Columns[2].Width = 110;
        _grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Committing any cell copies every grid row back into _segs, not only the edited one.
        _grid.CellEndEdit += (_, _) => SyncGridToModel();
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) DeleteSelected(); };
        var ctx = new ContextMenuStrip();
        // The menu and the Delete key both act on the grid's current row.
        ctx.Items.Add("Hapus segmen", null, (_, _) => DeleteSelected());
        ctx.Items.Add("Loncat ke mulai", null, (_, _) => SeekToSelected());
        _grid.ContextMenuStrip = ctx;
        split.Panel2.Controls.Add(_grid);
        Controls.Add(split);

        _lblStatus.Dock = DockStyle.Bottom; _lblStatus.Height = 26;
        _lblStatus.Padding = new Padding(10, 4, 0, 0);
        _lblStatus.Text = "Buka video REKAM VIDEO / mp4 lain untuk mulai.";
        Controls.Add(_lblStatus); _lblStatus.BringToFront();

        _btnOpen.Click += (_, _) => OpenVideo();
        _btnPlay.Click += (_, _) => TogglePlay();
        _btnAddSeg.Click += (_, _) => AddSegmentAt();
        _btnSetStart.Click += (_, _) => SetEdge(true);
        _btnSetEnd.Click += (_, _) => SetEdge(false);
        _btnSrt.Click += (_, _) => SaveSrt();
        _btnLoadSrt.Click += (_, _) => LoadSrt();
        _btnSaveProj.Click += (_, _) => SaveProject();
        _btnOpenProj.Click += (_, _) => OpenProject();
        _btnBurn.Click += async (_, _) => await BurnAsync(false);
        _btnBurnNarr.Click += async (_, _) => await BurnAsync(true);
        _btnStt.Click += async (_, _) => await AutoSubtitleAsync();
        _btnTts.Click += async (_, _) => await GenerateNarrationAsync();
        _poll.Tick += async (_, _) => await PollTimeAsync();
        // Runs asynchronously. The polling timer starts only once WebView2 is ready, so
        // PollTimeAsync never runs before the web view exists.
        InitWeb();
    }

    private void StyleBtn(Button b)
    {
        b.Height = 26; b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Color.FromArgb(45, 60, 90); b.ForeColor = Color.White;
        b.Margin = new Padding(4, 4, 0, 0);
    }

    /// <summary>Versi di judul diambil dari versi assembly.</summary>
    private static string VersiApp()
    {
        // If the attribute is missing the result is empty, and the title then shows no version. A
        // '+' at index 0 is not trimmed, because the check needs plus > 0.
        var v = typeof(MainForm).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        int plus = v.IndexOf('+');       // buang build-metadata (…+abc123) bila ada
        if (plus > 0) v = v[..plus];
        return v.Length > 0 ? "v" + v : "";
    }

    private void SwitchNarrator()
    {
        // Refilling the combo and setting index 0 fires its change handler, which passes the first
        // voice to the new narrator. _narr built by the old engine is left untouched.
        _narrator = _cmbNarrator.SelectedIndex == 0 ? new SystemSpeechNarrator() : new EdgeTtsNarrator();
        _cmbVoice.Items.Clear();
        foreach (var v in _narrator.Voices) _cmbVoice.Items.Add(v);
        if (_cmbVoice.Items.Count > 0) _cmbVoice.SelectedIndex = 0;
        _lblStatus.Text = "Narator diganti ke: " + _narrator.Name;
    }

    private async void InitWeb()
    {
        try
        {
            // WebView2 user data goes under LocalAppData\ATLAS\VideoEditor\wv2. Any failure here
            // only shows in the status label, and the player and timer stay inactive.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS", "VideoEditor", "wv2"),
                null);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Navigate("about:blank");
            _poll.Start();
        }
        catch (Exception e) { _lblStatus.Text = "WebView2 gagal: " + e.Message; }
    }

    private async Task<double> WebNumberAsync(string js)
    {
        // Returns 0 when there is no web view, no video element, or a result that does not parse
        // as an invariant-culture number. Callers cannot tell these cases apart from a real zero.
        if (_web.CoreWebView2 == null) return 0;
        var r = (await _web.CoreWebView2.ExecuteScriptAsync(
            "(function(){var v=document.querySelector('video');if(!v)return 0;return " + js + ";})()"))?.Trim('"');
        // The script result comes back JSON-encoded. A plain number such as 12.5 parses directly,
        // and quotes around a string result are trimmed first.
        return double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private async Task WebVoidAsync(string js)
    {
        // The script is wrapped so that it does nothing when the page has no video element.
        if (_web.CoreWebView2 == null) return;
        await _web.CoreWebView2.ExecuteScriptAsync(
            "(function(){var v=document.querySelector('video');if(!v)return;" + js + "})()");
    }

    private async Task PollTimeAsync()
    {
        // Runs on every 300 ms tick. Before any video loads, the label shows 00:00.000 for both
        // values.
        var cur = await WebNumberAsync("v.currentTime");
        _lblTime.Text = Fmt(cur) + " / " + Fmt(_duration);
    }

    private static string Fmt(double s)
    {
        // Negative input is clamped to 0. The result is mm:ss.mmm with no hours field, so 75.25
        // gives 01:15.250.
        var ts = TimeSpan.FromSeconds(Math.Max(0, s));
        return $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    // ---------------- buka & simpan ----------------

    private void OpenVideo()
    {
        using var dlg = new OpenFileDialog { Filter = "Video|*.mp4;*.mkv;*.avi;*.mov;*.webm|Semua|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        LoadVideo(dlg.FileName);
    }

    private async void LoadVideo(string path, bool muatSrt = true)
    {
        _videoPath = path;
        _web.CoreWebView2?.Navigate(new Uri(path).AbsoluteUri);
        _duration = 0;
        // Polls up to 30 times at 300 ms intervals, about 9 s in all, until the player reports a
        // positive duration. If none arrives, _duration stays 0.
        for (int i = 0; i < 30 && _duration <= 0; i++) { await Task.Delay(300); _duration = await WebNumberAsync("v.duration"); }
        // The default SRT location is the video path with .srt, e.g. clip.mp4 → clip.srt in the
        // same folder.
        _srtPath = Path.ChangeExtension(path, ".srt");
        // OpenProject passes false, because its segments already came from the project file and
        // must not be replaced by a sibling SRT.
        if (muatSrt && File.Exists(_srtPath)) { _segs.Clear(); _segs.AddRange(SubtitleFile.LoadSrt(_srtPath)); }
        RefreshGrid(); EnableEditing(true);
        _lblStatus.Text = $"Video: {Path.GetFileName(path)} — {_duration:0.0} detik. Klik + SEGMEN @ POSISI saat diputar.";
    }

    private void EnableEditing(bool on)
    {
        foreach (var b in new[] { _btnPlay, _btnAddSeg, _btnSetStart, _btnSetEnd, _btnSrt, _btnSaveProj, _btnBurn })
            b.Enabled = on;
        // Narration needs at least one segment. The narrated export also needs a WAV from a
        // previous narration run.
        _btnTts.Enabled = on && _segs.Count > 0;
        _btnBurnNarr.Enabled = on && _narr.Any(n => n.wav != null);
        // Transcription needs both a model and the whisper executable, and both are checked again
        // on each call.
        _btnStt.Enabled = on && _models.Count > 0 && WhisperStt.FindCli() != null;
    }

    private void IsiModelWhisper()
    {
        // Rescans the disk each time, so adding a model file and triggering this again updates the
        // list.
        _models = WhisperStt.FindModels();
        int prev = _cmbModel.SelectedIndex;
        var lastText = _cmbModel.SelectedItem as string;
        _cmbModel.Items.Clear();
        foreach (var m in _models) _cmbModel.Items.Add(m.Display);
        if (_models.Count == 0)
        {
            _cmbModel.Items.Add("(belum ada model)");
            _cmbModel.SelectedIndex = 0;
            // The hint points to the first model folder, the per-user one under LocalAppData.
            _lblSttHint.Text = "Model whisper belum dipasang — letakkan ggml-*.bin di " + WhisperStt.ModelDirs[0];
            return;
        }
        int sel = 0;
        // Restores the previous choice by display name. An unknown name, such as the placeholder,
        // makes FindIndex return -1, which clamps to the first model.
        if (lastText != null) sel = Math.Max(0, _models.FindIndex(m => m.Display == lastText));
        else if (prev > 0 && prev < _models.Count) sel = prev;
        _cmbModel.SelectedIndex = sel;
        _lblSttHint.Text = WhisperStt.FindCli() == null
            ? "whisper-cli.exe belum dipasang di " + WhisperStt.ExeDirs[0]
            : _models.Count + " model siap, transkrip 100% lokal";
    }

    private async Task AutoSubtitleAsync()
    {
        if (!File.Exists(_videoPath)) { _lblStatus.Text = "Buka video dulu."; return; }
        // With no models, this only rescans and returns, so models installed since the last scan
        // appear and the user clicks again.
        if (_models.Count == 0) { IsiModelWhisper(); return; }
        var cli = WhisperStt.FindCli();
        if (cli == null) { _lblStatus.Text = "whisper-cli.exe tidak ditemukan — pasang di folder tools\\whisper."; return; }
        // Math.Max keeps index -1 (nothing selected) on the first model.
        string model = _models[Math.Max(0, _cmbModel.SelectedIndex)].Path;
        // Asks before any existing segments are replaced. Declining returns before ffmpeg is
        // located and before the button is disabled.
        if (_segs.Count > 0 &&
            MessageBox.Show(this,
                $"Auto subtitle akan MENGGANTI {_segs.Count} segmen yang sudah ada.\n\nYA = lanjutkan (sebelumnya klik SIMPAN .SRT bila segmen lama masih perlu).\nTIDAK = batal.",
                "Ganti subtitle?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string? ffmpeg = FfmpegUtil.Find(this);
        if (ffmpeg == null) { _lblStatus.Text = "ffmpeg.exe tidak ditemukan — audio video tidak bisa diambil."; return; }
        _btnStt.Enabled = false;
        var t0 = DateTime.Now;
        // Progress<string> is created on the UI thread, so reports from the transcription task
        // update the label there.
        var log = new Progress<string>(s => _lblStatus.Text = s);
        try
        {
            var items = await WhisperStt.FromVideoAsync(ffmpeg, cli, model, _videoPath, _cmbLang.Text, log);
            var elapsed = (DateTime.Now - t0).TotalSeconds;
            // When the result is empty, the current segments are kept and only the status is
            // changed.
            if (items.Count == 0)
            {
                _lblStatus.Text = $"Tidak ada teks terdeteksi ({elapsed:0} detik) — pastikan video punya jalur audio; rekaman MIK SAJA kadang terlalu pelan.";
                return;
            }
            // The whole list is replaced, and the new segment texts are only in the model and the
            // grid until SIMPAN .SRT or an export writes them.
            _segs.Clear(); _segs.AddRange(items); RefreshGrid(); EnableEditing(true);
            _btnTts.Enabled = true;
            _lblStatus.Text = $"Auto subtitle: {items.Count} segmen dalam {elapsed:0} detik ({Path.GetFileName(model)}). Periksa teksnya di grid, lalu SIMPAN .SRT / EKSPOR.";
        }
        catch (Exception e) { _lblStatus.Text = "Auto subtitle gagal: " + e.Message; }
        finally { _btnStt.Enabled = _models.Count > 0 && WhisperStt.FindCli() != null; }
    }

    private async void TogglePlay() => await WebVoidAsync("if(v.paused)v.play();else v.pause();");

    private async void AddSegmentAt()
    {
        var pos = await WebNumberAsync("v.currentTime");
        // The new segment starts at the current play position and lasts _numDur seconds, e.g.
        // position 12.4 with duration 3 gives 12.4–15.4.
        _segs.Add(new SubtitleSegment { StartSec = pos, EndSec = pos + (double)_numDur.Value, Text = "" });
        // Sorting by start keeps the list in time order, which SRT numbering and the grid both
        // follow.
        _segs.Sort((a, b) => a.StartSec.CompareTo(b.StartSec));
        RefreshGrid();
        // Finds the new row by its exact start time so the text cell can open for typing. With
        // equal starts, the first match wins.
        int idx = _segs.FindIndex(s => s.StartSec == pos);
        if (idx >= 0)
        {
            _grid.CurrentCell = _grid.Rows[idx].Cells[3];
            _grid.BeginEdit(true);
        }
        EnableEditing(true);
    }

    private async void SetEdge(bool start)
    {
        var cur = await WebNumberAsync("v.currentTime");
        // The grid's current row index is used directly as the _segs index, which relies on
        // RefreshGrid having kept the two aligned.
        var row = _grid.CurrentRow;
        if (row == null) return;
        var i = row.Index;
        var s = _segs[i];
        if (start) s.StartSec = cur; else s.EndSec = cur;
        // Rebuilds the grid and puts the cursor back on the edited row.
        RefreshGrid(i);
    }

    private async void SeekToSelected()
    {
        var row = _grid.CurrentRow; if (row == null) return;
        // Invariant formatting keeps '.' as the decimal separator inside the injected JavaScript.
        await WebVoidAsync("v.currentTime=" + _segs[row.Index].StartSec.ToString("0.###", CultureInfo.InvariantCulture) + ";");
    }

    private void DeleteSelected()
    {
        var row = _grid.CurrentRow; if (row == null) return;
        _segs.RemoveAt(row.Index);
        RefreshGrid();
    }

    /// <summary>Sinkronkan grid (termasuk hasil edit sel) ke model — harus dipanggil sebelum semua operasi (simpan/ekspor).</summary>
    private void SyncGridToModel()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Rows beyond the end of _segs are ignored, so a grid that is briefly longer than the
            // model cannot throw.
            if (row.Index >= _segs.Count) break;
            _segs[row.Index].StartSec = ParseCell(row.Cells[1].Value);
            _segs[row.Index].EndSec = ParseCell(row.Cells[2].Value);
            _segs[row.Index].Text = row.Cells[3].Value?.ToString() ?? "";
        }
        // Narration is available as soon as any segment exists.
        _btnTts.Enabled = _segs.Count > 0;
    }

    private static double ParseCell(object? v)
    {
        // An empty or null cell becomes "0", so a cleared time reads as 0 seconds.
        var s = v?.ToString()?.Trim() ?? "0";
        // Plain seconds in invariant culture, such as "62.5", are taken first; this is the form
        // RefreshGrid writes.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        // Otherwise the text is read as an SRT time, and a bare value gets "0:0:" in front. For
        // example, "00:01:02,500" gives 62.5 and "5,200" becomes "0:0:5,200", which gives 5.2.
        // Unparseable text yields 0.
        try { return SubtitleSegment.ParseTime(s.Contains(":") ? s : "0:0:" + s); } catch { return 0; }
    }

    private void RefreshGrid(int keepRow = -1)
    {
        // The grid is rebuilt from scratch, so row numbers always follow the order of _segs.
        _grid.Rows.Clear();
        for (int i = 0; i < _segs.Count; i++)
            _grid.Rows.Add(i + 1,
                _segs[i].StartSec.ToString("0.###", CultureInfo.InvariantCulture),
                _segs[i].EndSec.ToString("0.###", CultureInfo.InvariantCulture),
                _segs[i].Text);
        // keepRow -1, the default, leaves the selection to the grid.
        if (keepRow >= 0 && keepRow < _grid.Rows.Count)
            _grid.CurrentCell = _grid.Rows[keepRow].Cells[1];
    }

    private void SaveSrt()
    {
        // Pending cell edits are copied into the model before writing.
        SyncGridToModel();
        using var dlg = new SaveFileDialog { Filter = "SubRip|*.srt", FileName = Path.GetFileName(_srtPath) };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SubtitleFile.SaveSrt(dlg.FileName, _segs);
        // Later exports rewrite this chosen path, because BurnAsync saves to _srtPath.
        _srtPath = dlg.FileName;
        _lblStatus.Text = "SRT tersimpan: " + _srtPath;
    }

    private void LoadSrt()
    {
        using var dlg = new OpenFileDialog { Filter = "SubRip|*.srt" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // LoadSrt returns the segments sorted by start time, which keeps the grid and the model in
        // order.
        _segs.Clear(); _segs.AddRange(SubtitleFile.LoadSrt(dlg.FileName));
        _srtPath = dlg.FileName;
        RefreshGrid();
        _btnTts.Enabled = _segs.Count > 0;
        _lblStatus.Text = $"SRT dimuat: {_segs.Count} segmen.";
    }

    private void SaveProject()
    {
        SyncGridToModel();
        using var dlg = new SaveFileDialog { Filter = "Proyek AVE|*.ave.json" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SubtitleFile.SaveProject(dlg.FileName, _videoPath, _segs);
        _lblStatus.Text = "Proyek tersimpan: " + dlg.FileName;
    }

    private void OpenProject()
    {
        using var dlg = new OpenFileDialog { Filter = "Proyek AVE|*.ave.json" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var (video, segs) = SubtitleFile.LoadProject(dlg.FileName);
        _segs.Clear(); _segs.AddRange(segs);
        RefreshGrid();
        // A project whose video is missing still loads its segments and enables editing, and
        // _videoPath keeps its previous value.
        if (!string.IsNullOrEmpty(video) && File.Exists(video)) LoadVideo(video, false);
        else EnableEditing(true);
        _btnTts.Enabled = _segs.Count > 0;
    }

    // ---------------- narasi ----------------

    private async Task GenerateNarrationAsync()
    {
        SyncGridToModel();
        if (_segs.Count == 0) return;
        _lblStatus.Text = "Generate narasi TTS…";
        _btnTts.Enabled = false;
        // Files go to "<video folder>/<video name>-ave/narasi-wav", the same -ave folder that
        // transcription uses. Without a video, the app directory and a folder named "-ave" are
        // used.
        _narr = await NarrationBuilder.BuildAsync(_segs, _narrator, Path.Combine(
            (_videoPath.Length > 0 ? Path.GetDirectoryName(_videoPath) : null) ?? AppContext.BaseDirectory,
            Path.GetFileNameWithoutExtension(_videoPath) + "-ave"));
        // Failed segments stay in the list with a null wav, so the count can be lower than the
        // total, e.g. 8/10.
        var okCount = _narr.Count(n => n.wav != null);
        _lblStatus.Text = $"Narasi: {okCount}/{_narr.Count} segmen berhasil.";
        _btnBurnNarr.Enabled = okCount > 0;
        _btnTts.Enabled = true;
    }

    private async Task BurnAsync(bool withNarration)
    {
        SyncGridToModel();
        var ff = FfmpegUtil.Find(this);
        if (ff == null) { _lblStatus.Text = "ffmpeg.exe tidak ditemukan — ekspor dibatalkan."; return; }
        if (!File.Exists(_videoPath)) { _lblStatus.Text = "Buka video dulu."; return; }
        // The burn filter reads a fixed temporary SRT, which is overwritten on each export.
        var srt = Path.Combine(Path.GetTempPath(), "ave-subtitle.srt");
        SubtitleFile.SaveSrt(srt, _segs);
        // The SRT at _srtPath is also refreshed, so the file on disk matches the exported
        // subtitles.
        SubtitleFile.SaveSrt(_srtPath, _segs);
        using var dlg = new SaveFileDialog
        {
            Filter = "MP4|*.mp4",
            FileName = Path.GetFileNameWithoutExtension(_videoPath)
                 + (withNarration ? "-subtitle-narasi.mp4" : "-subtitle.mp4")
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _lblStatus.Text = "Ekspor… (bisa lama untuk video besar)";
        string vfArg = BuildSubtitlesFilter(srt);
        // The ffmpeg run happens on a pool thread to keep the UI responsive. The dialog path and
        // _narr are read inside the task.
        var (code, err) = await Task.Run(async () =>
        {
            if (withNarration)
                return await NarrationBuilder.RenderAsync(ff, _videoPath, vfArg, _narr, dlg.FileName);
            return await FfmpegUtil.RunAsync(ff,
                $"-y -nostdin -i {FfmpegUtil.Q(_videoPath)} -vf \"{vfArg}\" " +
                $"-c:a copy {FfmpegUtil.Q(dlg.FileName)}");
        });
        // On failure, only the last 200 characters of the ffmpeg log are shown.
        _lblStatus.Text = code == 0 ? "Tersimpan: " + dlg.FileName
            : "Ekspor gagal: " + (err.Length > 200 ? err[^200..] : err);
    }

    private string BuildSubtitlesFilter(string srtPath)
    {
        // Single quotes are removed because the style value is wrapped in single quotes inside the
        // filter.
        string font = (_cmbFont.Text ?? "Arial").Replace("'", "");
        string size = ((int)_numSize.Value).ToString(CultureInfo.InvariantCulture);
        // ASS colours are &HAABBGGRR, with alpha 00 meaning opaque and the bytes in reverse order:
        // RGB(255,128,0) → &H000080FF.
        string primary = $"&H00{_subColor.B:X2}{_subColor.G:X2}{_subColor.R:X2}";
        string blackOutline = "&H00000000";
        // Fixed black outline 2 px wide with no shadow. Only the font, size and fill colour come
        // from the controls.
        string style = $"FontName={font},FontSize={size},PrimaryColour={primary}," +
                       $"OutlineColour={blackOutline},BorderStyle=1,Outline=2,Shadow=0";
        // Backslashes become slashes and colons are escaped for the filter syntax, e.g.
        // C:\Temp\a.srt → C\:/Temp/a.srt.
        return "subtitles=filename='" +
               srtPath.Replace("\\", "/").Replace(":", "\\:") +
               "':force_style='" + style + "'";
    }
}
