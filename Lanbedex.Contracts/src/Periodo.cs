namespace Lanbedex.Contracts;

/// <summary>
/// Una fila de la tabla de periodos (el grid de periodos).
/// Trae lo necesario para pintar fechas, estado y los numeros del periodo
/// (calculados desde los detalles).
/// </summary>
public sealed class PeriodoFila
{
    /// <summary>
    /// One billing period; the hour and case totals are derived from details and arrive already
    /// computed.
    /// </summary>
    public int PeriodoID { get; set; }
    public int Anio { get; set; }
    public byte Numero { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public byte Estado { get; set; }
    public DateTime? FechaEnvio { get; set; }
    public DateTime? FacturadoAt { get; set; }
    /// <summary>
    /// Null means the period has no hour target, which the dashboard treats as nothing to measure
    /// pace against.
    /// </summary>
    public decimal? MetaHoras { get; set; }
    public decimal HorasAnalista { get; set; }
    public decimal HorasGestion { get; set; }
    public int Casos { get; set; }
    public int CasosAbiertos { get; set; }
    /// <summary>
    /// Share of the period's calendar already elapsed, on a 0–100 scale.
    /// </summary>
    public decimal TranscurridoPct { get; set; }
}

/// <summary>
/// El mapa de cierre del periodo: todos los analistas del contrato (con 0 si
/// no registraron), su carga, y su estado de cierre. Sirve tanto para el aviso
/// de avance previo al cierre como para el detalle de un periodo ya cerrado.
/// </summary>
public sealed class CierreFila
{
    /// <summary>
    /// One analyst in the closing map; analysts with no logged work still appear with zero hours
    /// and cases.
    /// </summary>
    public int SecUserID { get; set; }
    public string NombreCompleto { get; set; } = "";
    public decimal HorasRegistradas { get; set; }
    public int Casos { get; set; }

    // Estado del cierre: null = este analista todavía no cierra.
    public int? CierrePeriodoID { get; set; }
    public DateTime? FechaCierre { get; set; }
    public int? CerradoPorID { get; set; }
    public string? CerradoPor { get; set; }
    // Cambios realizados después de cerrar (para el aviso en la vista histórica).
    public int CambiosPendientes { get; set; }

    /// <summary>
    /// True while this analyst has not closed, since any close sets CierrePeriodoID.
    /// </summary>
    public bool SinCerrar => CierrePeriodoID is null;
}

/// <summary>
/// Un cambio en la foto de un periodo ya cerrado: actividad que entra (ALTA) o
/// se quita (BAJA), o horas de un caso que ya estaba (HORAS).
/// </summary>
public sealed class CambioPostCierreFila
{
    /// <summary>
    /// HorasFoto is what the closing snapshot recorded and HorasActuales what the case has now;
    /// their gap is the change.
    /// </summary>
    public int CierreDetalleID { get; set; }
    public int CasoID { get; set; }
    public int SecUserID { get; set; }
    public string Codigo { get; set; } = "";
    public string Asunto { get; set; } = "";
    public string Analista { get; set; } = "";
    public decimal HorasFoto { get; set; }
    public decimal HorasActuales { get; set; }
}
