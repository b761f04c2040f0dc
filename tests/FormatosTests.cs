/*
 * Checks that Formatos.LeerDocumento pulls text, and for Word also images, out of Office files
 * that each test builds on the fly as zip archives in the temp folder. The Word test writes a
 * document part and one PNG by hand, and the Zip helper builds the PowerPoint and Excel cases from
 * name and XML pairs.
 */
using System.Drawing;
using System.IO.Compression;
using Resolutor;

namespace Resolutor.Tests;

public class FormatosTests
{
    [Fact]
    public void UnDocxDaSuTextoYSuFigura()
    {
        var ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + "<w:p><w:r><w:t>Dibuja una pieza </w:t></w:r><w:r><w:t>en L.</w:t></w:r></w:p><w:p><w:r><w:t>Cota: 50</w:t></w:r></w:p></w:body></w:document>");
            using (var s = zip.CreateEntry("word/media/image1.png").Open())
            using (var bmp = new Bitmap(20, 10)) bmp.Save(s, System.Drawing.Imaging.ImageFormat.Png);
        }

        var (texto, figuras) = Formatos.LeerDocumento(ruta);

        // Runs inside one paragraph are joined with no separator, and paragraphs are joined with a
        // newline.
        Assert.Equal("Dibuja una pieza en L.\nCota: 50", texto);
        // Exactly one figure path must come back, and its width of 20 matches the 20 by 10 bitmap
        // written above.
        using var figura = Image.FromFile(Assert.Single(figuras));
        Assert.Equal(20, figura.Width);
    }

    [Fact]
    public void PowerPointVaPorDiapositivasEnSuOrdenYExcelPorFilasConCadaValorEnSuColumna()
    {
        var pptx = Zip(".pptx",
            ("ppt/slides/slide10.xml", "<p:sld xmlns:p=\"p\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:p><a:r><a:t>Décima</a:t></a:r></a:p></p:sld>"),
            ("ppt/slides/slide2.xml", "<p:sld xmlns:p=\"p\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:p><a:r><a:t>Segunda</a:t></a:r></a:p></p:sld>"));
        // slide10 is written before slide2, yet Segunda comes first, so order follows the number
        // in the part name and the labels count 1 and 2.
        Assert.Equal("Diapositiva 1:\nSegunda\n\nDiapositiva 2:\nDécima", Formatos.LeerDocumento(pptx).texto);

        const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        var xlsx = Zip(".xlsx",
            ("xl/sharedStrings.xml", $"<sst {ns}><si><t>Carga</t></si><si><r><t>Lon</t></r><r><t>gitud</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData><row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>"
                + "<row><c r=\"A2\"><v>12.5</v></c><c r=\"B2\" t=\"inlineStr\"><is><t>kN</t></is></c></row></sheetData></worksheet>"));
        // C1 after A1 leaves B1 empty, giving two tabs; shared string 1 joins its runs into
        // Longitud.
        Assert.Equal("Hoja 1:\nCarga\t\tLongitud\n12.5\tkN", Formatos.LeerDocumento(xlsx).texto);
    }

    static string Zip(string ext, params (string nombre, string xml)[] partes)
    {
        var ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
        // The archive is disposed when the method returns, so the caller receives a finished file.
        using var zip = ZipFile.Open(ruta, ZipArchiveMode.Create);
        foreach (var (nombre, xml) in partes)
            using (var w = new StreamWriter(zip.CreateEntry(nombre).Open())) w.Write(xml);
        return ruta;
    }
}
