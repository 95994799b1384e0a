namespace Lanbedex.Contracts;

/// <summary>
/// Una carga de horas de gestión tal como la ve el gerente.
/// </summary>
public sealed class HorasGestionFila
{
    /// <summary>
    /// Management hours are logged per case by a manager, apart from analyst activity.
    /// </summary>
    public int HorasGestionID { get; set; }
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public int SecUserID { get; set; }
    public string Gerente { get; set; } = "";
    public decimal Horas { get; set; }
    public string? Motivo { get; set; }
    public DateTime CreatedAt { get; set; }
}
