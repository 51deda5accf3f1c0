// PENGGANTI (stand-in) untuk paket EdgeTTS.DotNet: layanan suara Edge online dan paketnya tidak
// tersedia di sini. Teks diucapkan oleh espeak-ng (Debian) dalam bahasa suara yang dipilih
// (id-ID-GadisNeural → id) ke file tujuan, dalam format WAV.
using Atlas.VideoEditor.Stubs;

namespace EdgeTTS.DotNet;

public sealed class Communicate
{
    private readonly string _text, _voice;

    public Communicate(string text, string voice)
    {
        _text = text;
        _voice = voice;
    }

    public Task SaveAsync(string path) => Task.Run(() =>
        StubProcess.Run("espeak-ng", $"-v {_voice.Split('-')[0]} -w {StubProcess.Q(path)}", _text));
}
