/*
 * Plain data shapes for work logged against a case. ActividadFila is the full stored row: it adds
 * the analyst, the period's year and number, a weekend flag, the period the activity was moved
 * from, and meeting fields. RegistrarActividadRequest carries only what is sent to record a new
 * activity.
 */
namespace Lanbedex.Contracts;

public sealed class ActividadFila
{
    public int ActividadID { get; set; }
    public int CasoID { get; set; }
    public int SecUserID { get; set; }
    public string Analista { get; set; } = "";
    public int PeriodoID { get; set; }
    public int Anio { get; set; }
    public byte PeriodoNumero { get; set; }
    public DateTime Fecha { get; set; }
    public TimeSpan? HoraInicio { get; set; }
    public TimeSpan? HoraFin { get; set; }
    public decimal Horas { get; set; }
    public byte TipoActividad { get; set; }
    public string Descripcion { get; set; } = "";
    public bool FueraHorario { get; set; }
    public bool FinSemana { get; set; }
    public int? MovidoDePeriodoID { get; set; }
    public DateTime? MovidoAt { get; set; }
    public int? ReunionID { get; set; }
    public string? Participantes { get; set; }
    public string? Acuerdos { get; set; }
}


/// <summary>
/// Unlike ActividadFila, this has no SecUserID, Analista, FinSemana or move fields, and PeriodoID
/// is nullable here while the row's is not.
/// </summary>
public sealed class RegistrarActividadRequest
{
    public int CasoID { get; set; }
    public DateTime Fecha { get; set; }
    public TimeSpan? HoraInicio { get; set; }
    public TimeSpan? HoraFin { get; set; }
    public decimal Horas { get; set; }
    public byte TipoActividad { get; set; }
    public string Descripcion { get; set; } = "";
    public bool FueraHorario { get; set; }
    public int? PeriodoID { get; set; }
    public string? Participantes { get; set; }
    public string? Acuerdos { get; set; }
}
