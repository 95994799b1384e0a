// Stand-in del servidor API de Lanbedex: el reporte del periodo en xlsx (ClosedXML), pptx (Open XML SDK)
// y pdf (PdfSharpCore). No es el servidor real.
using System.Security;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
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

    /// <summary>Una fila (o los títulos) como una línea de texto, la misma en el pdf y en el pptx.</summary>
    private static string Linea(IEnumerable<object> celdas) => string.Join(" · ", celdas);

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
        foreach (var linea in filas.Select(f => Linea(Celdas(f))).Prepend(Linea(Titulos)))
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

    private const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
        "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    private const string Grupo = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
    private const int FilasPorDiapositiva = 15;

    /// <summary>
    /// La presentación más simple que abre PowerPoint: un patrón con un diseño y un tema, y
    /// diapositivas con los títulos y hasta <see cref="FilasPorDiapositiva"/> filas como texto.
    /// </summary>
    public static byte[] Pptx(List<ReporteFilaCaso> filas)
    {
        using var ms = new MemoryStream();
        using (var doc = PresentationDocument.Create(ms, PresentationDocumentType.Presentation))
        {
            var presentacion = doc.AddPresentationPart();
            var patron = presentacion.AddNewPart<SlideMasterPart>("rId1");
            var tema = presentacion.AddNewPart<ThemePart>("rId2");
            patron.AddPart(tema, "rId2");
            var diseno = patron.AddNewPart<SlideLayoutPart>("rId1");
            diseno.AddPart(patron, "rId1");

            // Cada lista de estilos del tema lleva tres entradas (sutil, moderada, intensa); aquí son iguales.
            string Tres(string nombre, string estilo) => $"<a:{nombre}>{string.Concat(Enumerable.Repeat(estilo, 3))}</a:{nombre}>";
            const string relleno = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            string[] colores = ["dk1:000000", "lt1:FFFFFF", "dk2:1F2937", "lt2:F3F4F6", "accent1:2563EB", "accent2:16A34A",
                "accent3:D97706", "accent4:DC2626", "accent5:7C3AED", "accent6:0891B2", "hlink:2563EB", "folHlink:7C3AED"];
            const string fuente = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            Escribir(tema, $"<a:theme {Ns} name=\"Lanbedex\"><a:themeElements><a:clrScheme name=\"Lanbedex\">" +
                string.Concat(colores.Select(c => c.Split(':')).Select(c => $"<a:{c[0]}><a:srgbClr val=\"{c[1]}\"/></a:{c[0]}>")) +
                $"</a:clrScheme><a:fontScheme name=\"Lanbedex\"><a:majorFont>{fuente}</a:majorFont><a:minorFont>{fuente}</a:minorFont></a:fontScheme>" +
                "<a:fmtScheme name=\"Lanbedex\">" + Tres("fillStyleLst", relleno) + Tres("lnStyleLst", $"<a:ln w=\"9525\">{relleno}</a:ln>") +
                Tres("effectStyleLst", "<a:effectStyle><a:effectLst/></a:effectStyle>") + Tres("bgFillStyleLst", relleno) +
                "</a:fmtScheme></a:themeElements></a:theme>");
            Escribir(patron, $"<p:sldMaster {Ns}><p:cSld><p:spTree>{Grupo}</p:spTree></p:cSld>" +
                "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
                "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
                "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst>" +
                "<p:txStyles><p:titleStyle/><p:bodyStyle/><p:otherStyle/></p:txStyles></p:sldMaster>");
            Escribir(diseno, $"<p:sldLayout {Ns}><p:cSld><p:spTree>{Grupo}</p:spTree></p:cSld>" +
                "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");

            string Parrafo(string texto, bool negrita = false) =>
                $"<a:p><a:r><a:rPr lang=\"es-ES\" sz=\"1000\" b=\"{(negrita ? 1 : 0)}\"/><a:t>{SecurityElement.Escape(texto)}</a:t></a:r></a:p>";
            var ids = new List<string>();
            var grupos = filas.Select(f => Linea(Celdas(f))).Chunk(FilasPorDiapositiva).DefaultIfEmpty([]);
            foreach (var grupo in grupos)
            {
                var id = $"rId{ids.Count + 10}";
                var diapositiva = presentacion.AddNewPart<SlidePart>(id);
                diapositiva.AddPart(diseno, "rId1");
                Escribir(diapositiva, $"<p:sld {Ns}><p:cSld><p:spTree>{Grupo}<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Reporte\"/>" +
                    "<p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"457200\" y=\"457200\"/>" +
                    "<a:ext cx=\"11277600\" cy=\"5943600\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
                    "<p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/>" + Parrafo(Linea(Titulos), true) +
                    string.Concat(grupo.Select(l => Parrafo(l))) + "</p:txBody></p:sp></p:spTree></p:cSld>" +
                    "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                ids.Add(id);
            }
            Escribir(presentacion, $"<p:presentation {Ns}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>" +
                "<p:sldIdLst>" + string.Concat(ids.Select((r, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"{r}\"/>")) + "</p:sldIdLst>" +
                "<p:sldSz cx=\"12192000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
        }
        return ms.ToArray();
    }

    private static void Escribir(OpenXmlPart parte, string xml)
    {
        using var flujo = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
        parte.FeedData(flujo);
    }
}
