namespace Lanbedex.Contracts;

/// <summary>
/// Cómo va un analista en el rango que se está mirando: las horas que suma,
/// las que ya llevaban en lo que tiene abierto, y cuánto de eso quedó parado.
/// </summary>
public sealed class CargaEquipoFila
{
    public int SecUserID { get; set; }
    public string NombreCompleto { get; set; } = "";
    public byte Rol { get; set; }
    /// <summary>
    /// Counts only analyst hours inside the selected range; management hours are excluded.
    /// </summary>
    public decimal HorasRango { get; set; }   // de TI, no de gestión
    public int CasosAbiertos { get; set; }    // PENDIENTE + EN_PROCESO
    public int SinAvance { get; set; }        // casos quietos 7+ días
}

public sealed class HorasDiaFila
{
    /// <summary>
    /// One point per day for the workload chart.
    /// </summary>
    public DateTime Fecha { get; set; }
    public decimal Horas { get; set; }
}

/// <summary>
/// Los casos abiertos de un analista: lo que el gerente revisa cuando quiere
/// entender por qué alguien va corto.
/// </summary>
public sealed class CasoAnalistaFila
{
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string Asunto { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Sistema { get; set; } = "";
    public byte Estado { get; set; }
    public DateTime FechaRecepcion { get; set; }
    /// <summary>
    /// Null when the case never had activity.
    /// </summary>
    public DateTime? UltimaActividad { get; set; }
    public decimal HorasAcumuladas { get; set; }
}
