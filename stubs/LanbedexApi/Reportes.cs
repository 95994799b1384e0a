// Stand-in del servidor API de Lanbedex: el reporte del periodo en xlsx (ClosedXML) y pdf (PdfSharpCore).
// No es el servidor real.
using ClosedXML.Excel;
using Lanbedex.Contracts;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace LanbedexApi;

public static class Reportes
{
    private static readonly string[] Titulos = ["Código", "Sistema", "Tipo", "Asunto", "Descripción", "Comentario", "Horas", "Gestión", "Estado"];

    /// <summary>Los mismos textos que muestra el escritorio.</summary>
    public static string EstadoTexto(byte estado) => estado switch
    {
        Estados.Nuevo => "NUEVO", Estados.Atencion => "EN ATENCIÓN", Estados.Test => "TEST",
        Estados.RevisionUsuario => "REVISIÓN USUARIO", Estados.StandBy => "STAND BY",
        Estados.Cerrado => "CERRADO", _ => "?",
    };

    private static object[] Celdas(ReporteFilaCaso f) =>
        [f.Codigo, f.Sistema, f.Tipo, f.Asunto, f.Descripcion ?? "", f.Comentario ?? "", f.HorasAnalista, f.HorasGestion, f.Estado];

    public static byte[] Xlsx(List<ReporteFilaCaso> filas)
    {
        using var libro = new XLWorkbook();
        var hoja = libro.AddWorksheet("Reporte");
        for (var c = 0; c < Titulos.Length; c++) hoja.Cell(1, c + 1).Value = Titulos[c];
        for (var r = 0; r < filas.Count; r++)
        {
            var celdas = Celdas(filas[r]);
            for (var c = 0; c < celdas.Length; c++)
                hoja.Cell(r + 2, c + 1).Value = celdas[c] is decimal d ? d : celdas[c].ToString();
        }
        using var ms = new MemoryStream();
        libro.SaveAs(ms);
        return ms.ToArray();
    }

    public static byte[] Pdf(List<ReporteFilaCaso> filas)
    {
        using var doc = new PdfDocument();
        var fuente = new XFont("DejaVu Sans", 8);
        XGraphics? g = null;
        double y = 0;
        foreach (var linea in filas.Select(f => string.Join(" · ", Celdas(f))).Prepend(string.Join(" · ", Titulos)))
        {
            if (g is null || y > 800)
            {
                g?.Dispose();
                g = XGraphics.FromPdfPage(doc.AddPage());
                y = 40;
            }
            g.DrawString(linea, fuente, XBrushes.Black, new XPoint(30, y));
            y += 14;
        }
        g?.Dispose();
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }
}
