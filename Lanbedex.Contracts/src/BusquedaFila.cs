namespace Lanbedex.Contracts;

/// <summary>
/// Lo mínimo para una fila de resultados: el caso, su cliente y su estado.
/// Sin descripción ni moviendo de periodos — para eso está el detalle.
/// </summary>
public sealed class BusquedaFila
{
    /// <summary>
    /// A slim search result; full details are loaded from the case itself.
    /// </summary>
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string Asunto { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Sistema { get; set; } = "";
    public byte Estado { get; set; }
    public DateTime FechaRecepcion { get; set; }
    public string? Asignado { get; set; }
    public decimal HorasAcumuladas { get; set; }
}
