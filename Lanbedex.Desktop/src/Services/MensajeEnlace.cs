/*
 * Holds the link read from the JSON property webLink.
 */
using System.Text.Json.Serialization;

namespace Lanbedex.Desktop.Services;

public sealed class MensajeEnlace
{
    [JsonPropertyName("webLink")]
    public string? WebLink { get; set; }
}
