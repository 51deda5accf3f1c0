/*
 * Speech engine contract: list and pick voices, then render text into a WAV file, returning its
 * path or null.
 */
namespace Atlas.VideoEditor {
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface INarrator
    {
        string Name { get; }
        Task<string?> SynthesizeAsync(string text, string outWav);
        IReadOnlyList<string> Voices { get; }
        void SelectVoice(string voiceName);
    }
}
