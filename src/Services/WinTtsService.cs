using System.Speech.Synthesis;

namespace HappyTyping.Services
{
    /// <summary>
    /// Reads text aloud with the Windows speech voices (System.Speech works on Windows only).
    /// </summary>
    public class WinTtsService
    {
        private readonly SpeechSynthesizer _synth = new SpeechSynthesizer();
        private readonly string _defaultVoice;

        public WinTtsService()
        {
            _synth.SetOutputToDefaultAudioDevice();
            _defaultVoice = _synth.Voice.Name;
        }

        public List<string> GetInstalledLocales()
        {
            return _synth.GetInstalledVoices()
                         .Where(v => v.Enabled)
                         .Select(v => v.VoiceInfo.Culture.Name)
                         .Distinct()
                         .ToList();
        }

        /// <summary>
        /// Speaks with the voice of the locale, or the default voice when none is installed. The
        /// task completes when the speech ends, is cancelled by Stop, and faults on a speech error.
        /// </summary>
        public Task SpeakAsync(string text, string locale)
        {
            var voice = _synth.GetInstalledVoices().FirstOrDefault(v =>
                v.Enabled && v.VoiceInfo.Culture.Name.Equals(locale, StringComparison.OrdinalIgnoreCase));
            _synth.SelectVoice(voice?.VoiceInfo.Name ?? _defaultVoice);

            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var prompt = new Prompt(text);

            void OnCompleted(object? sender, SpeakCompletedEventArgs e)
            {
                // A stopped earlier prompt may complete after this one started.
                if (e.Prompt != prompt) return;
                _synth.SpeakCompleted -= OnCompleted;

                if (e.Cancelled) done.TrySetCanceled();
                else if (e.Error != null) done.TrySetException(e.Error);
                else done.TrySetResult();
            }

            _synth.SpeakCompleted += OnCompleted;
            _synth.SpeakAsync(prompt);
            return done.Task;
        }

        public void Pause()
        {
            _synth.Pause();
        }

        public Task ResumeAsync()
        {
            _synth.Resume();
            return Task.CompletedTask;
        }

        public void Stop()
        {
            // A paused synthesizer is resumed first, so that the next read speaks again.
            if (_synth.State == SynthesizerState.Paused)
                _synth.Resume();

            _synth.SpeakAsyncCancelAll();
        }
    }
}
