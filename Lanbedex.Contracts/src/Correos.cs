/*
 * Shapes for emails tied to cases. CorreoFila is a stored email with who created it and when.
 * RegistrarCorreoRequest is the input that records one, and VinculoCorreoFila links an email's ids
 * to a case code and its state.
 */
namespace Lanbedex.Contracts;

public sealed class CorreoFila
{
    public int CorreoID { get; set; }
    public int CasoID { get; set; }
    public string? MessageId { get; set; }
    public string? ConversationId { get; set; }
    public string? Asunto { get; set; }
    public string? Remitente { get; set; }
    public DateTime? FechaHora { get; set; }
    public byte Direccion { get; set; }
    public byte RolCorreo { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Only 1 and 3 have their own label; 2 and any other value show as SEGUIMIENTO, the same role
    /// the request defaults to.
    /// </summary>
    public string RolTexto => RolCorreo switch
    {
        1 => "SOLICITUD",
        3 => "CONFORMIDAD",
        _ => "SEGUIMIENTO",
    };
}

/// <summary>
/// Lo que manda el plugin OFFICE.
/// </summary>
public sealed class RegistrarCorreoRequest
{
    public string? MessageId { get; set; }
    public string? ConversationId { get; set; }
    public string? Asunto { get; set; }
    public string? Remitente { get; set; }
    public DateTime? FechaHora { get; set; }

    /// <summary>
    /// The body travels only in the request; CorreoFila has no field to return it.
    /// </summary>
    public string? Cuerpo { get; set; }
    public byte Direccion { get; set; } = 1;   // INBOUND
    public byte RolCorreo { get; set; } = 2;   // SEGUIMIENTO
}

public sealed class VinculoCorreoFila
{
    public int CorreoID { get; set; }
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string? MessageId { get; set; }
    public string? ConversationId { get; set; }
    public byte Estado { get; set; }
}
