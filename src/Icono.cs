/*
 * Enumerates the icons panel buttons can show, and the attachment kinds.
 */
namespace Resolutor;

internal enum Icono
{
    /// <summary>
    /// Zero member, so default(Icono) is Ninguno.
    /// </summary>
    Ninguno,
    Mas,
    Micro,
    Stop,
    Enviar,
    Foto,
    Archivo,
    Audio,
    Cerrar,
    Ojo,
    OjoTachado,
    Ok,
    Nueva,
    Menu,
}

internal enum TipoAdjunto { Foto, Archivo, Audio }
