using System.Text.Json.Serialization;

namespace Lanbedex.Desktop.Services;

/// <summary>
/// Un mensaje de la bandeja tal como lo da Microsoft Graph, más el caso al que ya está vinculado.
/// </summary>
public sealed class MensajeBandeja
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    [JsonPropertyName("from")]
    public RemitenteGraph? From { get; set; }

    [JsonPropertyName("receivedDateTime")]
    public DateTimeOffset Recibido { get; set; }

    [JsonPropertyName("hasAttachments")]
    public bool HasAttachments { get; set; }

    public string? Remitente => From?.EmailAddress?.Name;
    public string? Direccion => From?.EmailAddress?.Address;
    public DateTime FechaLocal => Recibido.LocalDateTime;

    // Los pone CorreoViewModel al cruzar la bandeja con los vínculos del API.
    public int? CasoID { get; set; }
    public string? CasoCodigo { get; set; }
}

public sealed class RemitenteGraph
{
    [JsonPropertyName("emailAddress")]
    public DireccionGraph? EmailAddress { get; set; }
}

public sealed class DireccionGraph
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }
}

/// <summary>Un adjunto del mensaje; los incrustados en el cuerpo vienen con IsInline.</summary>
public sealed class AdjuntoCorreo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("isInline")]
    public bool IsInline { get; set; }
}
