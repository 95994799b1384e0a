namespace Lanbedex.Contracts;

/// <summary>
/// Un caso tal como lo muestra la lista: con lo mínimo para que el analista
/// lo identifique sin abrirlo. Todas las horas las calcula el servidor.
/// </summary>
public sealed class CasoFila
{
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string Asunto { get; set; } = "";
    public byte Tipo { get; set; }
    public byte Estado { get; set; }
    public DateTime FechaRecepcion { get; set; }
    public DateTime? FechaCierre { get; set; }
    public DateTime? Registrado { get; set; }

    public int SistemaID { get; set; }
    public string Sistema { get; set; } = "";
    public string? Color { get; set; }

    public int? AsignadoID { get; set; }
    public string? Asignado { get; set; }
    public int? ContactoID { get; set; }
    public string? Solicitante { get; set; }

    /// <summary>
    /// Arrastrado is only shown as delivered; its meaning is not fixed by these rows.
    /// </summary>
    public int Arrastrado { get; set; }
    public bool DesdeCorreo { get; set; }

    /// <summary>
    /// HorasPeriodo counts only the current period, HorasAcumuladas the whole life of the case.
    /// </summary>
    public decimal HorasPeriodo { get; set; }
    public decimal HorasAcumuladas { get; set; }
    public decimal HorasGestion { get; set; }
    public DateTime? UltimaActividad { get; set; }
}

/// <summary>
/// El caso completo: lo que va en el encabezado del detalle.
/// </summary>
public sealed class CasoDetalle
{
    public int CasoID { get; set; }
    public int ClienteID { get; set; }
    public string Cliente { get; set; } = "";
    public int SistemaID { get; set; }
    public string Sistema { get; set; } = "";
    public int PeriodoID { get; set; }
    /// <summary>
    /// PeriodoOrigenID can differ from PeriodoID when a case moves into a later period.
    /// </summary>
    public int PeriodoOrigenID { get; set; }
    /// <summary>
    /// Correlativo is a per-scope sequence number, kept apart from the display Codigo.
    /// </summary>
    public int Correlativo { get; set; }
    public string Codigo { get; set; } = "";
    public byte Tipo { get; set; }
    public string Asunto { get; set; } = "";
    public string? Descripcion { get; set; }
    public string? Comentario { get; set; }
    public byte Estado { get; set; }
    public DateTime FechaRecepcion { get; set; }
    public DateTime? FechaCierre { get; set; }
    public DateTime? Registrado { get; set; }

    public int? ContactoID { get; set; }
    public string? Solicitante { get; set; }
    public int? AsignadoID { get; set; }
    public string? Asignado { get; set; }
    public string? CarpetaRuta { get; set; }
    public string? CarpetaRaiz { get; set; }

    public decimal HorasAcumuladas { get; set; }
}

/// <summary>
/// Lo que se manda al crear un caso: lo que toca a mano del seguimiento de
/// solicitudes. El usuario no se manda: sale de la sesión.
/// </summary>
public sealed class CrearCasoRequest
{
    /// <summary>
    /// The creating user is taken from the session, so no user field exists here.
    /// </summary>
    public int ClienteID { get; set; }
    public int SistemaID { get; set; }
    public int PeriodoID { get; set; }
    public byte Tipo { get; set; }
    public string Asunto { get; set; } = "";
    public string? Descripcion { get; set; }
    public DateTime FechaRecepcion { get; set; }
    /// <summary>
    /// Both optional: a case may be created with no requester contact or assignee.
    /// </summary>
    public int? ContactoID { get; set; }
    public int? AsignadoID { get; set; }

    // La ruta del árbol de carpetas (1.2.1/1.2.1.001/...).
    public string? CarpetaRuta { get; set; }
}
