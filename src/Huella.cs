/*
 * Fingerprint of this PC, sent as the x-huella header on every server call. It is a SHA-256 hash,
 * in lower-case hex, of the machine name, the user name and the user's domain, so it stays the
 * same on every call and every run for one user on one machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace Resolutor;

// Huella de este equipo y de este usuario: la misma siempre, sin guardar nada.
static class Huella
{
    public static readonly string Valor = Calcular();

    static string Calcular()
    {
        using var sha = SHA256.Create();
        var datos = Encoding.UTF8.GetBytes(string.Join("|", Environment.MachineName, Environment.UserName, Environment.UserDomainName));
        return string.Concat(sha.ComputeHash(datos).Select(b => b.ToString("x2")));
    }
}
