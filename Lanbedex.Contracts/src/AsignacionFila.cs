/*
 * Row pairing a user with a client and, when SistemaID is set, one of that client's systems.
 */
namespace Lanbedex.Contracts;

public sealed class AsignacionFila
{
    public int AsignacionID { get; set; }
    public int SecUserID { get; set; }
    public int ClienteID { get; set; }
    public string Cliente { get; set; } = "";
    public int? SistemaID { get; set; }
    public string? Sistema { get; set; }
}
