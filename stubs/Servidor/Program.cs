// Stand-in for the project's server (launcher): Servidor.exe [puerto] [carpetaCorreo] [--vida s] [--limite5h n] [--limite-semana n].
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Servidor
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int puerto = 54321, vida = 3600, limite5h = 20, limiteSemana = 100;
            var carpeta = Path.Combine(Path.GetTempPath(), "correo");
            var sueltos = new List<string>();
            for (var i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--vida": vida = int.Parse(args[++i]); break;
                    case "--limite5h": limite5h = int.Parse(args[++i]); break;
                    case "--limite-semana": limiteSemana = int.Parse(args[++i]); break;
                    default: sueltos.Add(args[i]); break;
                }
            if (sueltos.Count > 0) puerto = int.Parse(sueltos[0]);
            if (sueltos.Count > 1) carpeta = sueltos[1];

            var servidor = new ServidorCadsolve(puerto, carpeta, TimeSpan.FromSeconds(vida), limite5h, limiteSemana);
            servidor.Iniciar();
            Console.WriteLine("Servidor de pruebas escuchando en " + servidor.Direccion + " (correos en " + carpeta + ")");
            Thread.Sleep(Timeout.Infinite);     // hasta que lo maten
        }
    }
}
