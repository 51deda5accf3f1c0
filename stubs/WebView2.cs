// PENGGANTI (stand-in) untuk Microsoft.Web.WebView2 di luar Windows: runtime browser WebView2
// tidak ada di sini. Halaman file video punya satu elemen video (durasi dibaca dengan ffprobe,
// waktu berjalan mengikuti jam saat diputar); skrip dijalankan oleh Jint. Kontrolnya hanya
// menggambar nama file dan waktu sekarang sebagai teks.
using System.Diagnostics;
using System.Globalization;
using Atlas.VideoEditor.Stubs;
using Jint;
using Jint.Native.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored and no runtime is looked up, whereas the real WebView2
        /// uses the given folders and options and fails when its runtime is not installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder, string? userDataFolder, object? options) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2
    {
        private readonly Control _view;

        internal CoreWebView2(Control view) => _view = view;

        /// <summary>Elemen video halaman; null untuk halaman tanpa video (mis. about:blank).</summary>
        internal VideoElement? Video { get; private set; }

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            Video = u.IsFile ? new VideoElement(u.LocalPath) : null;
            _view.Invalidate();
        }

        /// <summary>Hasil skrip dalam JSON, seperti WebView2 ("null" untuk undefined).</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var engine = new Engine();
            engine.SetValue("document", new Document(Video));
            var result = new JsonSerializer(engine).Serialize(engine.Evaluate(javaScript));
            _view.Invalidate();
            return Task.FromResult(result.IsUndefined() ? "null" : result.AsString());
        }
    }

    internal sealed class Document
    {
        private readonly VideoElement? _video;

        public Document(VideoElement? video) => _video = video;

        public VideoElement? QuerySelector(string selector) => selector == "video" ? _video : null;
    }

    /// <summary>Elemen video: jeda sampai Play, waktu dibatasi durasi.</summary>
    internal sealed class VideoElement
    {
        private readonly Stopwatch _clock = new();
        private double _from;

        public VideoElement(string file)
        {
            File = file;
            var probe = StubProcess.Run("ffprobe",
                "-v error -show_entries format=duration -of default=nw=1:nk=1 " + StubProcess.Q(file));
            Duration = double.TryParse(probe.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d : double.NaN;
        }

        public string File { get; }

        public double Duration { get; }

        public bool Paused => !_clock.IsRunning;

        public double CurrentTime
        {
            get => Math.Min(Duration, _from + _clock.Elapsed.TotalSeconds);
            set
            {
                _from = Math.Max(0, Math.Min(Duration, value));
                if (_clock.IsRunning) _clock.Restart(); else _clock.Reset();
            }
        }

        public void Play() => _clock.Start();

        public void Pause()
        {
            _from = CurrentTime;
            _clock.Reset();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored here, while the real control starts its browser with
        /// the environment it is given.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the file name and times are drawn as text, whereas the real control renders the
        /// page itself.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var v = CoreWebView2?.Video;
            if (v == null) return;
            TextRenderer.DrawText(e.Graphics,
                $"{Path.GetFileName(v.File)}  {v.CurrentTime:0.000} / {v.Duration:0.000} s",
                Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
