// PENGGANTI (stand-in) untuk System.Speech di luar Windows: Mono tidak punya System.Speech dan
// tidak ada mesin suara Windows. Diteruskan ke espeak-ng (Debian): suara terpasang adalah suara
// espeak-ng, Speak menulis ucapan teks ke file WAV yang dipasang.
using System.Collections.ObjectModel;
using Atlas.VideoEditor.Stubs;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    private string? _voice, _wav;

    /// <summary>Suara dari <c>espeak-ng --voices</c>: kolom ke-4 (VoiceName) tiap baris.</summary>
    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() =>
        StubProcess.Run("espeak-ng", "--voices").Split('\n').Skip(1)
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 4)
            .Select(c => new InstalledVoice(new VoiceInfo(c[3])))
            .ToList().AsReadOnly();

    public void SelectVoice(string name)
    {
        if (!GetInstalledVoices().Any(v => v.VoiceInfo.Name == name))
            throw new ArgumentException("Suara tidak terpasang: " + name);
        _voice = name;
    }

    public void SetOutputToWaveFile(string path) => _wav = path;

    public void SetOutputToNull() => _wav = null;

    /// <summary>Tanpa file WAV tidak ada perangkat suara untuk diucapkan.</summary>
    public void Speak(string text)
    {
        if (_wav == null) return;
        var voice = _voice == null ? "" : "-v " + StubProcess.Q(_voice) + " ";
        StubProcess.Run("espeak-ng", voice + "-w " + StubProcess.Q(_wav), text);
    }

    public void Dispose() { }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo info) => VoiceInfo = info;

    public VoiceInfo VoiceInfo { get; }
}

public sealed class VoiceInfo
{
    internal VoiceInfo(string name) => Name = name;

    public string Name { get; }
}
