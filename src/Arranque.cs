/*
 * AutoCAD calls Initialize when the assembly loads; it sets up the quick access button and repeats
 * that setup after every workspace switch.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;
using ACWindows = Autodesk.Windows;

namespace Resolutor;

// Punto de entrada: al cargarse, prepara la cinta.
public class Arranque : IExtensionApplication
{
    public void Initialize()
    {
        try
        {
            Cinta.Preparar();

            // Al cambiar de espacio de trabajo AutoCAD repinta su cinta;
            // se vuelve a preparar.
            Application.SystemVariableChanged += (s, e) =>
            {
                // The name comparison ignores case; the guard in Preparar keeps repeated switches
                // from stacking Idle handlers.
                if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                    Cinta.Preparar();
            };
        }
        catch { }
    }

    public void Terminate() { }
}
