/*
 * Records the default microphone through winmm into a set of native buffers, then writes them out
 * as a 16 kHz mono 16-bit PCM WAV file in the temp folder. Empezar opens the device, queues the
 * buffers and starts a background thread. The thread repeatedly calls Recoger, which copies full
 * buffers into a memory stream, queues one level per buffer for the waveform, and hands the
 * buffers back to the device. Parar or Cancelar must be called to stop the device and release the
 * native memory. Parar collects the last partial buffer and writes the WAV header before returning
 * the file path.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace Resolutor;

/// <summary>
/// Graba audio del micrófono con la API de bajo nivel winmm: no necesita grabadores
/// externos y se puede parar al instante desde el hilo de la interfaz. Produce un wav
/// en carpeta temporal (16 kHz mono 16 bits, pensado para reconocedores de voz).
/// </summary>
internal class Grabadora
{
    /// <summary>
    /// Each buffer holds 640 bytes, which is 320 samples or 20 ms at 16 kHz. The 16 buffers
    /// together give the device about 320 ms of queued space.
    /// </summary>
    private const int Muestreo = 16000, Buffers = 16, TamBuffer = 640, WHDR_DONE = 0x00000001;

    /// <summary>
    /// Managed copy of the winmm format description, laid out sequentially so it can be passed by
    /// reference to waveInOpen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }

    /// <summary>
    /// Header for one buffer as winmm reads and updates it. Recoger reads dwFlags and
    /// dwBytesRecorded back from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public IntPtr lpData;
        public int dwBufferLength, dwBytesRecorded;
        public IntPtr dwUser;
        public int dwFlags, dwLoops;
        public IntPtr lpNext, reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, int dispositivo, ref WaveFormat f, IntPtr cb, IntPtr inst, int flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int tam);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int tam);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int tam);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);

    private readonly int _tamHdr = Marshal.SizeOf<WaveHdr>();
    private IntPtr _h = IntPtr.Zero;
    private IntPtr[]? _hdrs, _datos;
    private MemoryStream? _audio;
    private Thread? _hilo;
    /// <summary>
    /// Slot the device fills next. Buffers go back to the device in the order they are collected,
    /// so they fill in turn from here, wrapping round after the last slot.
    /// </summary>
    private int _siguiente;
    /// <summary>
    /// Volatile because the recording thread reads it in its loop while the UI thread clears it to
    /// stop.
    /// </summary>
    private volatile bool _activo;

    /// <summary>
    /// Filled by the recording thread and emptied through TomarNivel, so the UI reads levels
    /// without locking.
    /// </summary>
    private readonly ConcurrentQueue<float> _niveles = new();

    public bool Grabando => _activo;

    /// <summary>Lee el nivel actual (0 a 1) medido en los últimos milisegundos. Para pintar la onda.</summary>
    public bool TomarNivel(out float nivel) => _niveles.TryDequeue(out nivel);
    public DateTime Inicio { get; private set; }
    public string? UltimoError { get; private set; }

    /// <summary>Empieza a grabar. Devuelve false (y deja el motivo en UltimoError) si no se puede.</summary>
    public bool Empezar()
    {
        // Any earlier session is stopped and freed first, so calling Empezar twice never leaks a
        // device handle.
        Cancelar();
        UltimoError = null;

        if (waveInGetNumDevs() == 0)
        {
            UltimoError = "Windows no detecta ningún micrófono conectado.";
            return false;
        }

        // Format: PCM, 1 channel, 16000 samples per second, 2 bytes per sample, so 32000 bytes per
        // second.
        var formato = new WaveFormat
        {
            wFormatTag = 1, nChannels = 1, nSamplesPerSec = Muestreo,
            wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = 32000, cbSize = 0,
        };
        // Device -1 asks winmm to choose the default input. No callback is registered: completed
        // buffers are found by polling.
        int r = waveInOpen(out _h, -1, ref formato, IntPtr.Zero, IntPtr.Zero, 0);
        if (r != 0)
        {
            _h = IntPtr.Zero;
            // Error code 4 is reported as the microphone being in use by another program; every
            // other failure shows its code and points to the privacy settings.
            UltimoError = r == 4
                ? "Otra aplicación está usando el micrófono."
                : $"Windows no deja usar el micrófono (código {r}). Revisa Configuración → Privacidad → Micrófono.";
            return false;
        }

        _audio = new MemoryStream();
        _hdrs = new IntPtr[Buffers];
        _datos = new IntPtr[Buffers];
        _siguiente = 0;
        for (int i = 0; i < Buffers; i++)
        {
            _datos[i] = Marshal.AllocHGlobal(TamBuffer);
            _hdrs[i] = Marshal.AllocHGlobal(_tamHdr);
            // Each header points to its own unmanaged data block. The header itself also lives in
            // unmanaged memory, so the device can update it in place.
            Marshal.StructureToPtr(new WaveHdr { lpData = _datos[i], dwBufferLength = TamBuffer }, _hdrs[i], false);
            waveInPrepareHeader(_h, _hdrs[i], _tamHdr);
            waveInAddBuffer(_h, _hdrs[i], _tamHdr);
        }

        if (waveInStart(_h) != 0)
        {
            UltimoError = "No se ha podido empezar a grabar.";
            waveInReset(_h);   // devuelve los buffers encolados para poder soltarlos
            Liberar();
            return false;
        }

        // The flag is set before the thread starts, so Bucle's first check sees true.
        _activo = true;
        Inicio = DateTime.Now;
        _hilo = new Thread(Bucle) { IsBackground = true };
        _hilo.Start();
        return true;
    }

    /// <summary>
    /// Polls all buffers every 8 ms, which is well under the 20 ms a buffer takes to fill.
    /// </summary>
    private void Bucle()
    {
        while (_activo)
        {
            Recoger(reencolar: true);
            Thread.Sleep(8);
        }
    }

    /// <summary>Copia los buffers ya llenos al audio y, si sigue grabando, los vuelve a encolar.</summary>
    private void Recoger(bool reencolar)
    {
        if (_hdrs is null) return;
        // The lock is needed because Parar calls Recoger again from the UI thread after the
        // polling thread has been joined.
        lock (this)
        {
            // Slots are visited in fill order, from the one the device fills next, so the audio
            // keeps its order when several buffers complete across the wrap-around.
            for (int k = 0, desde = _siguiente; k < Buffers; k++)
            {
                int i = (desde + k) % Buffers;
                var hdr = Marshal.PtrToStructure<WaveHdr>(_hdrs[i]);
                // Skips buffers the device has not finished filling.
                if ((hdr.dwFlags & WHDR_DONE) == 0) continue;
                _siguiente = (i + 1) % Buffers;

                if (hdr.dwBytesRecorded > 0)
                {
                    var bytes = new byte[hdr.dwBytesRecorded];
                    Marshal.Copy(hdr.lpData, bytes, 0, bytes.Length);
                    _audio!.Write(bytes, 0, bytes.Length);

                    // Nivel medio del buffer, en decibelios y en 0..1, para la onda de las burbujas
                    if (reencolar)
                    {
                        const int frames = 1;
                        // Rounds the byte count down to an even number so that every Int16 read
                        // stays in range.
                        int tam = bytes.Length / 2 * 2;
                        for (int f = 0; f < frames && tam > 0; f++)
                        {
                            double suma = 0;
                            int muestras = 0;
                            for (int m = f * tam; m + 1 < (f + 1) * tam; m += 2)
                            {
                                short s = BitConverter.ToInt16(bytes, m);
                                suma += (double)s * s;
                                muestras++;
                            }
                            double rms = muestras > 0 ? Math.Sqrt(suma / muestras) / 32768.0 : 0;
                            double db = 20 * Math.Log10(Math.Max(rms, 0.00001));
                            // Maps -55 dB to 0 and -10 dB to 1, and clamps everything outside that
                            // range. For example, an RMS of 0.01 is -40 dB, giving (−40 + 55) / 45
                            // ≈ 0.33.
                            _niveles.Enqueue((float)Math.Max(0, Math.Min(1, (db + 55) / 45.0)));
                        }
                    }
                }

                // A buffer goes back to the device only while recording continues. The final pass
                // in Parar leaves buffers out so that they can be freed.
                if (reencolar)
                {
                    // Clears the done flag and the byte count, even when the buffer is not re-added,
                    // so neither the next poll nor the final pass copies the same data twice.
                    hdr.dwFlags &= ~WHDR_DONE;
                    hdr.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(hdr, _hdrs[i], false);
                    if (_activo) waveInAddBuffer(_h, _hdrs[i], _tamHdr);
                }
            }
        }
    }

    /// <summary>Para la grabación y devuelve la ruta del wav temporal (o null si no se ha grabado nada).</summary>
    public string? Parar()
    {
        // Returns null without touching UltimoError when no recording is active.
        if (!_activo) return null;
        _activo = false;
        // Waits at most 500 ms for the polling thread to finish its current pass before the device
        // is stopped.
        _hilo?.Join(500);

        waveInStop(_h);
        waveInReset(_h);   // fuerza la devolución del buffer parcial en curso
        Recoger(reencolar: false);

        // The audio is copied out of the stream before Liberar frees the native buffers.
        byte[] bytes = _audio!.ToArray();
        Liberar();

        if (bytes.Length == 0)
        {
            UltimoError = "La grabación ha salido vacía.";
            return null;
        }

        // Each note gets a timestamped name in a fixed subfolder of the temp directory. The folder
        // is created if it is missing.
        string dir = Path.Combine(Path.GetTempPath(), "SolvaCAD");
        Directory.CreateDirectory(dir);
        string ruta = Path.Combine(dir, $"nota_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
        using (var fs = File.Create(ruta))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 bytes of header that follow this field plus the data.
            // Together with the first 8 bytes, the header is 44 bytes.
            w.Write(36 + bytes.Length);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, 16000 Hz, then byte rate,
            // block align and bit depth. These match the format passed to waveInOpen.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Muestreo);
            w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        return ruta;
    }

    /// <summary>
    /// Stops and frees everything without collecting audio. It does nothing when no device is open.
    /// </summary>
    public void Cancelar()
    {
        if (_h == IntPtr.Zero) return;
        _activo = false;
        _hilo?.Join(500);
        waveInStop(_h);
        waveInReset(_h);
        Liberar();
    }

    /// <summary>
    /// Headers are unprepared before their memory is freed, and the device is closed after all of
    /// them. Fields are reset to zero or null so a second call does nothing.
    /// </summary>
    private void Liberar()
    {
        if (_h != IntPtr.Zero)
        {
            if (_hdrs is not null)
            {
                for (int i = 0; i < Buffers; i++)
                {
                    waveInUnprepareHeader(_h, _hdrs[i], _tamHdr);
                    Marshal.FreeHGlobal(_hdrs[i]);
                    Marshal.FreeHGlobal(_datos![i]);
                }
            }
            waveInClose(_h);
        }
        _h = IntPtr.Zero;
        _hdrs = _datos = null;
    }
}
