namespace Lanbedex.Contracts;

public sealed class ArchivoFila
{
    public int ArchivoID { get; set; }
    public int CasoID { get; set; }
    public string RutaRelativa { get; set; } = "";
    public byte TipoArchivo { get; set; }
    public byte Origen { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";

    /// <summary>Solo el nombre del archivo, para mostrarlo sin la ruta.</summary>
    public string NombreArchivo => Path.GetFileName(RutaRelativa);
}

/// <summary>
/// Lo que se manda al registrar un archivo del caso: la ruta que escribió el
/// analista y qué es. El usuario sale de la sesión.
/// </summary>
public sealed class RegistrarArchivoRequest
{
    public string RutaRelativa { get; set; } = "";
    /// <summary>
    /// Defaults to 1 for both type and origin when the request leaves them out.
    /// </summary>
    public byte TipoArchivo { get; set; } = 1;
    public byte Origen { get; set; } = 1;
}
