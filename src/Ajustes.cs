/*
 * Keeps one setting, whether to skip the hide warning, in a JSON file under the user's roaming
 * application data folder. It is loaded once, on first use of the class; a missing, unreadable or
 * null file gives the default false.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Resolutor;

// La última decisión del usuario sobre el aviso al ocultar el panel.
//
// Se guarda en la carpeta de datos de aplicación del usuario.
static class Ajustes
{
    static readonly string Fichero = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SolvaCAD", "ajustes.json");

    static Datos _d = Cargar();

    public static bool NoAvisarAlOcultar
    {
        get => _d.noAvisarAlOcultar;
        // Every assignment rewrites the whole file; write errors are ignored, leaving the new
        // value in memory only.
        set { _d.noAvisarAlOcultar = value; Guardar(); }
    }

    static Datos Cargar()
    {
        try
        {
            if (File.Exists(Fichero))
                return JsonSerializer.Deserialize<Datos>(File.ReadAllText(Fichero)) ?? new Datos();
        }
        catch { }
        return new Datos();
    }

    static void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fichero));
            File.WriteAllText(Fichero, JsonSerializer.Serialize(_d));
        }
        catch { }
    }

    class Datos { public bool noAvisarAlOcultar { get; set; } }
}
