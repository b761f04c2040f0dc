using System.Net;
using System.Net.Sockets;
using Anfitrion;
using Servidor;

namespace Resolutor.Tests;

// Las pruebas que pasan por AutoCAD comparten un anfitrión, un servidor sustituto y una carpeta de ajustes propia.
[CollectionDefinition("AutoCAD")]
public class ColeccionAutoCAD : ICollectionFixture<Entorno> { }

public class Entorno : IDisposable
{
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "resolutor-pruebas-" + Guid.NewGuid().ToString("N"));
    public readonly ServidorCadsolve Servidor;
    static int _cuentas;

    public Entorno()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "config"));
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        Servidor = new ServidorCadsolve(puerto, Path.Combine(Raiz, "correo"), TimeSpan.FromHours(1), 2, 100);
        Servidor.Iniciar();
        Environment.SetEnvironmentVariable("RESOLUTOR_SERVIDOR", Servidor.Direccion);
        Sesion.Arrancar(typeof(Comandos).Assembly.Location);
        Sesion.Enviar("SOLVACAD ");
        Esperar(() => Chat.Contains("escribe tu correo"));
    }

    public void Dispose() => Servidor.Dispose();

    internal static PanelResolutor PanelChat => Comandos.Panel!;

    public static string Chat => EnUI(() => Comandos.Panel?.Chat.Text ?? "");

    public static T EnUI<T>(Func<T> f)
    {
        T r = default!;
        Sesion.EnHiloUI(() => r = f());
        return r;
    }

    public static void Esperar(Func<bool> condicion, int ms = 30000)
    {
        var fin = DateTime.Now.AddMilliseconds(ms);
        while (!condicion())
        {
            if (DateTime.Now > fin) throw new TimeoutException("No ha pasado a tiempo. Chat:\n" + Chat + "\nHistorial:\n" + Sesion.Historial);
            Thread.Sleep(100);
        }
    }

    /// <summary>Escribe en la caja del panel y envía, como el alumno.</summary>
    public static void Decir(string texto) => Sesion.EnHiloUI(() => { PanelChat.Caja.Text = texto; PanelChat.Enviar(); });

    /// <summary>Cuenta que aún no ha pedido código (el servidor no deja pedir dos en un minuto).</summary>
    public static string CorreoNuevo() => $"alumno{Interlocked.Increment(ref _cuentas)}@escuela.es";

    /// <summary>El chat desde una marca (entera si se ha vaciado después).</summary>
    public static string Desde(int marca) { var t = Chat; return t.Length >= marca ? t.Substring(marca) : t; }

    /// <summary>Entra por código con un correo nuevo, cerrando antes la sesión que hubiera.</summary>
    public string Entrar(string? plan = null)
    {
        var correo = CorreoNuevo();
        Esperar(() => !Ocupado);
        Decir("cerrar sesión");
        var marca = Chat.Length;
        Decir(correo);
        Esperar(() => Desde(marca).Contains("Te he enviado un correo a " + correo) && !Ocupado);
        Servidor.PonerPlan(correo, plan);
        Decir(Servidor.UltimoCorreo.Codigo);
        Esperar(() => Desde(marca).Contains("¡Dentro!") && UsoVisible());
        return correo;
    }

    /// <summary>Si Conexion sigue con algo en segundo plano (y no atendería otro mensaje).</summary>
    public static bool Ocupado => (bool)typeof(Conexion).GetField("_ocupado", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Conexion.Instancia);

    public static bool UsoVisible() => EnUI(() => PanelChat.Controls.OfType<Label>().Any(l => l.Visible && l.Text.Contains("5 h:")));

    public static string Uso => EnUI(() => PanelChat.Controls.OfType<Label>().First(l => l.Text.Contains("5 h:")).Text);
}
