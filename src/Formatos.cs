/*
 * Sorts attached files by extension and reads the ones that are sent as text. Extensions are
 * expected lower-case with their dot. Text and code files are read whole. Word, PowerPoint and
 * Excel files (.docx, .pptx, .xlsx) are opened as the zip of XML parts they are, with no Office
 * installed: paragraphs, slides and rows become lines, and the raster pictures they carry are
 * extracted to a fresh temporary folder so they can be sent like photos.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Resolutor;

// Qué archivos se pueden mandar y cómo se leen.
static class Formatos
{
    static readonly string[] Imagenes = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif" };
    static readonly string[] Textos = { ".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".ini", ".log",
        ".py", ".cs", ".c", ".cpp", ".h", ".hpp", ".java", ".js", ".ts", ".html", ".htm", ".css", ".m", ".tex", ".vb", ".bas", ".lsp", ".scr", ".sql" };
    // Las figuras que System.Drawing sabe abrir (emf, wmf y svg se saltan).
    static readonly string[] Figuras = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };

    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static bool EsImagen(string ext) => Imagenes.Contains(ext);
    public static bool EsOffice(string ext) => ext is ".docx" or ".pptx" or ".xlsx";
    public static bool EsTexto(string ext) => Textos.Contains(ext);
    public static bool EsPlano(string ext) => ext is ".dwg" or ".dxf";

    public static string Consejo(string ext) => ext is ".doc" or ".xls" or ".ppt"
        ? "Es el formato antiguo de Office: ábrelo, guárdalo como " + ext + "x (Archivo > Guardar como) y vuelve a mandármelo."
        : "Mándamelo como foto, como PDF o como texto.";

    /// <summary>Texto del documento y rutas de las figuras que lleva, ya sacadas a una carpeta temporal.</summary>
    public static (string texto, List<string> figuras) LeerDocumento(string ruta)
    {
        var ext = Path.GetExtension(ruta).ToLowerInvariant();
        var figuras = new List<string>();
        if (!EsOffice(ext))
        {
            // Sin BOM se lee como UTF-8; si no lo era (un .txt antiguo de Windows), en Windows-1252 (la de Windows en español).
            var t = File.ReadAllText(ruta);
            return (t.Contains("\uFFFD") ? File.ReadAllText(ruta, Encoding.GetEncoding(1252)) : t, figuras);
        }

        using var zip = ZipFile.OpenRead(ruta);
        var raiz = ext switch { ".docx" => "word/", ".pptx" => "ppt/", _ => "xl/" };
        var texto = ext switch { ".docx" => LeerWord(zip), ".pptx" => LeerPowerPoint(zip), _ => LeerExcel(zip) };

        string? carpeta = null;
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith(raiz + "media/") && Figuras.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
        {
            carpeta ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolvaCAD", Guid.NewGuid().ToString("N"))).FullName;
            var destino = Path.Combine(carpeta, e.Name);
            e.ExtractToFile(destino);
            figuras.Add(destino);
        }
        return (texto, figuras);
    }

    static XDocument Parte(ZipArchive zip, string nombre)
    {
        using var s = zip.GetEntry(nombre)!.Open();
        return XDocument.Load(s);
    }

    // Las partes numeradas (slide1.xml, slide2.xml…, sheet1.xml…) en su orden.
    static IEnumerable<XDocument> Numeradas(ZipArchive zip, string prefijo) => zip.Entries
        .Select(e => (e, m: Regex.Match(e.FullName, "^" + prefijo + @"(\d+)\.xml$")))
        .Where(x => x.m.Success).OrderBy(x => int.Parse(x.m.Groups[1].Value))
        .Select(x => Parte(zip, x.e.FullName));

    // Cada párrafo una línea, con el texto de sus trozos (sin repetir el de los párrafos que lleve dentro).
    static IEnumerable<string> Parrafos(XContainer x, XNamespace ns) => x.Descendants(ns + "p")
        .Select(p => string.Concat(p.Descendants(ns + "t").Where(t => t.Ancestors(ns + "p").First() == p).Select(t => t.Value)));

    static string LeerWord(ZipArchive zip) => string.Join("\n", Parrafos(Parte(zip, "word/document.xml"), W));

    static string LeerPowerPoint(ZipArchive zip) => string.Join("\n\n", Numeradas(zip, "ppt/slides/slide")
        .Select((d, i) => "Diapositiva " + (i + 1) + ":\n" + string.Join("\n", Parrafos(d, A))));

    static string LeerExcel(ZipArchive zip)
    {
        var compartidos = zip.GetEntry("xl/sharedStrings.xml") is null ? new List<string>()
            : Parte(zip, "xl/sharedStrings.xml").Root!.Elements(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList();
        var sb = new StringBuilder();
        var hoja = 0;
        foreach (var d in Numeradas(zip, "xl/worksheets/sheet"))
        {
            sb.Append("Hoja ").Append(++hoja).Append(":\n");
            foreach (var fila in d.Descendants(S + "row"))
            {
                var linea = new StringBuilder();
                var col = 0;
                foreach (var c in fila.Elements(S + "c"))
                {
                    // Las celdas vacías que no vienen se rellenan con tabuladores, para que cada valor quede en su columna.
                    var r = (string?)c.Attribute("r");
                    var n = r is null ? col + 1 : r.TakeWhile(char.IsLetter).Aggregate(0, (a, l) => a * 26 + l - 'A' + 1);
                    var v = (string?)c.Attribute("t") switch
                    {
                        "s" => compartidos[int.Parse(c.Element(S + "v")!.Value)],
                        "inlineStr" => string.Concat(c.Descendants(S + "t").Select(t => t.Value)),
                        _ => c.Element(S + "v")?.Value ?? "",
                    };
                    linea.Append('\t', Math.Max(0, n - col - 1) + (col > 0 ? 1 : 0)).Append(v);
                    col = Math.Max(n, col + 1);
                }
                sb.Append(linea).Append('\n');
            }
            sb.Append('\n');
        }
        return sb.ToString().TrimEnd();
    }
}
