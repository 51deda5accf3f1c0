using System.IO;
using System.Speech.Synthesis;
using EdgeTTS.DotNet;

namespace Atlas.VideoEditor;

/// <summary>
/// Suara Indonesia (Microsoft Neural, via Edge TTS). Butuh internet saat
/// membuat narasi.
/// Implementasi memakai paket NuGet <c>EdgeTTS.DotNet</c>.
/// </summary>
public sealed class EdgeTtsNarrator : INarrator
{
    public string Name => "Edge TTS (online)";

    // Daftar suara Indonesia Microsoft Neural yang dipakai.
    private static readonly string[] IndonesiaVoices =
        ["id-ID-GadisNeural", "id-ID-ArdiNeural"];

    public IReadOnlyList<string> Voices
    {
        get { try { return IndonesiaVoices; } catch { return Array.Empty<string>(); } }
    }

    private string? _voice;
    public void SelectVoice(string voiceName) => _voice = voiceName;

    public async Task<string?> SynthesizeAsync(string text, string outWav)
    {
        try
        {
            // Direktori output dibuat dulu sebelum menyimpan hasil.
            Directory.CreateDirectory(Path.GetDirectoryName(outWav)!);
            // Falls back to the first Indonesian voice when none was selected or the name is
            // empty.
            var voice = string.IsNullOrEmpty(_voice) ? IndonesiaVoices[0] : _voice;

            // Sintesis dulu ke file MP3 sementara, lalu konversi ke WAV PCM
            // 16-bit 44,1 kHz dengan ffmpeg. Kalau ffmpeg tidak ada, MP3
            // mentah dipindah saja ke path tujuan.
            var communicate = new Communicate(text, voice);
            // Example: "narasi-000.wav" gives "narasi-000.temp.mp3" in the same folder.
            var tempMp3 = Path.ChangeExtension(outWav, ".temp.mp3");
            await communicate.SaveAsync(tempMp3);
            if (!File.Exists(tempMp3)) return null;

            var ffmpeg = FfmpegUtil.Find();
            if (ffmpeg is not null)
            {
                var (code, _) = await FfmpegUtil.RunAsync(
                    ffmpeg, $"-y -i {FfmpegUtil.Q(tempMp3)} -acodec pcm_s16le -ar 44100 {FfmpegUtil.Q(outWav)}");
                File.Delete(tempMp3);
                return code == 0 && File.Exists(outWav) ? outWav : null;
            }
            // Without ffmpeg, MP3 data ends up under the .wav name. File.Move does not overwrite,
            // hence the delete first; File.Delete does not throw when the file is missing.
            File.Delete(outWav); File.Move(tempMp3, outWav);
            return File.Exists(outWav) ? outWav : null;
        }
        catch { return null; }
    }
}

public sealed class SystemSpeechNarrator : INarrator
{
    public string Name => "Windows TTS (offline)";

    // Semua suara yang terpasang di Windows.
    public IReadOnlyList<string> Voices
    {
        // Enumerates installed voices on every read, using a new synthesizer each time; any
        // failure gives an empty list.
        get
        {
            try
            {
                using var syn = new SpeechSynthesizer();
                var list = new List<string>();
                foreach (var inst in syn.GetInstalledVoices())
                    list.Add(inst.VoiceInfo.Name);
                return list;
            }
            catch { return Array.Empty<string>(); }
        }
    }

    private string? _voice;
    public void SelectVoice(string voiceName) => _voice = voiceName;

    // Speak() blocking langsung ke file WAV, lalu output dilepas lagi.
    public Task<string?> SynthesizeAsync(string text, string outWav)
    {
        // Speak blocks the calling thread until the file is written, and the returned task is
        // already completed.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outWav)!);
            using var syn = new SpeechSynthesizer();
            if (!string.IsNullOrEmpty(_voice))
            {
                // An unknown voice name leaves the synthesizer on the system default voice.
                try { syn.SelectVoice(_voice); } catch { /* fallback default */ }
            }
            syn.SetOutputToWaveFile(outWav);
            syn.Speak(text);
            // Releasing the output closes the WAV file before the File.Exists check and before
            // other processes read it.
            syn.SetOutputToNull();
            return Task.FromResult<string?>(File.Exists(outWav) ? outWav : null);
        }
        catch { return Task.FromResult<string?>(null); }
    }
}
