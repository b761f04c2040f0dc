/*
 * Windows speech recognition for voice notes. Transcribir runs a recorded WAV through System.Speech
 * with free dictation, preferring a Spanish recogniser and falling back to the first installed
 * one, and joins every phrase it recognises. DictadoActivado and ActivarDictado read and set the
 * Windows online speech privacy option in the current user's registry.
 */
using System.Speech.Recognition;
using Microsoft.Win32;

namespace Resolutor;

// El reconocimiento de voz de Windows: pasa una nota de voz a texto.
static class Voz
{
    const string ClavePrivacidad = @"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy";

    /// <summary>Texto de la nota de voz, o null: con el motivo en fallo si lo hay; sin motivo si no se ha entendido nada.</summary>
    public static string? Transcribir(string ruta, out string? fallo)
    {
        fallo = null;
        try
        {
            var instalados = SpeechRecognitionEngine.InstalledRecognizers();
            var info = instalados.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "es") ?? instalados.FirstOrDefault();
            if (info is null)
            {
                fallo = "Windows no tiene instalado el reconocimiento de voz. Añádelo en Configuración > Hora e idioma > Voz, o escríbemelo.";
                return null;
            }
            using var motor = new SpeechRecognitionEngine(info.Culture);
            motor.LoadGrammar(new DictationGrammar());
            motor.SetInputToWaveFile(ruta);
            var partes = new List<string>();
            for (var r = motor.Recognize(); r is not null; r = motor.Recognize())
                if (!string.IsNullOrWhiteSpace(r.Text)) partes.Add(r.Text.Trim());
            return partes.Count > 0 ? string.Join(" ", partes) : null;
        }
        catch (Exception ex)
        {
            fallo = "No he podido pasar la nota de voz a texto (" + ex.Message + ").";
            return null;
        }
    }

    /// <summary>¿Está activada la opción de voz en línea de Windows?</summary>
    public static bool DictadoActivado
    {
        get
        {
            try
            {
                using var clave = Registry.CurrentUser.OpenSubKey(ClavePrivacidad);
                return clave?.GetValue("HasAccepted") is int v && v == 1;
            }
            catch { return false; }
        }
    }

    public static void ActivarDictado()
    {
        using var clave = Registry.CurrentUser.CreateSubKey(ClavePrivacidad);
        clave.SetValue("HasAccepted", 1, RegistryValueKind.DWord);
    }
}
