// Stand-in for System.Speech.Synthesis (Windows SAPI), which Mono does not have. Only the members
// the launcher calls. Each spoken text is written to stdout as "say: <text>" and, when Debian's
// espeak-ng is installed, spoken with it; the installed voices are espeak-ng's.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private const string Engine = "espeak-ng";
        private readonly object _lock = new object();
        private readonly List<Process> _speaking = new List<Process>();
        private VoiceInfo? _voice;
        private bool _toDevice;

        /// <summary>
        /// Sound goes to a device only after this call, unlike System.Speech, whose synthesizer
        /// speaks to the default audio device from the start; before it, SpeakAsync here only
        /// prints.
        /// </summary>
        public void SetOutputToDefaultAudioDevice() => _toDevice = true;

        // espeak-ng --voices prints "Pty Language Age/Gender VoiceName File Other" per voice.
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var voices = new List<InstalledVoice>();
            string list = Run("--voices");
            foreach (var line in list.Split('\n'))
            {
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4 || f[0] == "Pty") continue;
                try { voices.Add(new InstalledVoice(new VoiceInfo(f[3], new CultureInfo(f[1])))); }
                catch (ArgumentException) { }
            }
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            foreach (var v in GetInstalledVoices())
                if (v.VoiceInfo.Name == name) { _voice = v.VoiceInfo; return; }
            throw new ArgumentException("Voice not installed: " + name, nameof(name));
        }

        /// <summary>
        /// Returns nothing here, where System.Speech returns a Prompt.
        /// </summary>
        public void SpeakAsync(string textToSpeak)
        {
            Console.WriteLine("say: " + textToSpeak);
            if (!_toDevice) return;
            // The selected voice reaches espeak-ng only as its culture name, not as the voice name
            // SelectVoice matched.
            var args = (_voice != null ? "-v " + _voice.Culture.Name + " " : "") + "\"" + textToSpeak.Replace("\"", "\\\"") + "\"";
            var p = Start(args, false);
            if (p == null) return;
            lock (_lock) _speaking.Add(p);
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => { lock (_lock) _speaking.Remove(p); };
        }

        public void SpeakAsyncCancelAll()
        {
            lock (_lock)
            {
                foreach (var p in _speaking) { try { p.Kill(); } catch (Exception) { } }
                _speaking.Clear();
            }
        }

        public void Dispose() => SpeakAsyncCancelAll();

        private static string Run(string args)
        {
            using var p = Start(args, true);
            if (p == null) return "";
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // Without espeak-ng there is no voice and nothing is heard; stdout still gets the text.
        private static Process? Start(string args, bool readOutput)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(Engine, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = readOutput,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                });
            }
            catch (Exception) { return null; }
        }
    }
}
