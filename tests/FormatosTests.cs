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

        Assert.Equal("Dibuja una pieza en L.\nCota: 50", texto);
        using var figura = Image.FromFile(Assert.Single(figuras));
        Assert.Equal(20, figura.Width);
    }
}
