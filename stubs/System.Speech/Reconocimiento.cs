// Stand-in for System.Speech.Recognition (Windows' speech recogniser, not available under Mono):
// only the members the project uses; Recognize() runs Debian's pocketsphinx_continuous (en-US model).
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace System.Speech.Recognition
{
    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo cultura) { Culture = cultura; }
        public CultureInfo Culture { get; }
    }

    public class Grammar { }

    public class DictationGrammar : Grammar
    {
        public DictationGrammar() { }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string texto) { Text = texto; }
        public string Text { get; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private string _wav;        // entrada pendiente; null cuando ya se ha consumido
        private bool _conEntrada;

        /// <summary>
        /// The parameterless constructor here always asks for en-US, whereas System.Speech's
        /// parameterless constructor uses the system's default recognizer.
        /// </summary>
        public SpeechRecognitionEngine() : this(CultureInfo.GetCultureInfo("en-US")) { }

        public SpeechRecognitionEngine(CultureInfo culture)
        {
            if (culture == null) throw new ArgumentNullException(nameof(culture));
            if (!InstalledRecognizers().Any(r => r.Culture.Name == culture.Name))
                throw new ArgumentException("No hay ningún reconocedor instalado para la cultura «" + culture.Name + "».", nameof(culture));
        }

        // Solo el modelo inglés de pocketsphinx.
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() =>
            new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(CultureInfo.GetCultureInfo("en-US")) });

        /// <summary>
        /// The grammar is ignored here, whereas System.Speech loads it and uses it to decide what
        /// can be recognized; this stub always does free dictation through pocketsphinx.
        /// </summary>
        public void LoadGrammar(Grammar grammar) { }

        public void SetInputToWaveFile(string path) { _wav = path; _conEntrada = true; }

        // WAV de 16 kHz, mono. Devuelve null si no se ha reconocido nada o la entrada ya se consumió.
        public RecognitionResult Recognize()
        {
            if (!_conEntrada) throw new InvalidOperationException("No hay entrada: llama antes a SetInputToWaveFile.");
            if (_wav == null) return null;
            var wav = _wav;
            _wav = null;
            var ps = new ProcessStartInfo("pocketsphinx_continuous", "-infile \"" + wav + "\" -logfn /dev/null")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            Process p;
            try { p = Process.Start(ps); }
            catch (Win32Exception) { throw new InvalidOperationException("No se encuentra pocketsphinx_continuous: instala los paquetes pocketsphinx y pocketsphinx-en-us."); }
            using (p)
            {
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                var salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                var texto = string.Join(" ", salida.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0));
                return texto.Length == 0 ? null : new RecognitionResult(texto);
            }
        }

        public void Dispose() { _wav = null; }
    }
}
