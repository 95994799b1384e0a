/*
 * Report row for one case, with Tipo and Estado already as text rather than byte codes, and
 * analyst and management hours kept separate.
 */
namespace Lanbedex.Contracts;

public sealed class ReporteFilaCaso
{
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string Sistema { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Asunto { get; set; } = "";
    public string? Descripcion { get; set; }
    public string? Comentario { get; set; }
    public decimal HorasAnalista { get; set; }
    public decimal HorasGestion { get; set; }
    public string Estado { get; set; } = "";
}
