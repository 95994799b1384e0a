/*
 * Catalog row shapes for clients and for the contacts, systems and contracts that point back to a
 * client through ClienteID, each carrying a byte Status.
 */
namespace Lanbedex.Contracts;

public sealed class ClienteFila
{
    public int ClienteID { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public byte Periodicidad { get; set; }
    public string? DominiosCorreo { get; set; }
    public string? CarpetaRaiz { get; set; }
    public string PlantillaCodigo { get; set; } = "";
    public byte Status { get; set; }
    /// <summary>
    /// This is nullable here, while ContratoFila.HorasAnuales is always present.
    /// </summary>
    public decimal? HorasAnuales { get; set; }
    public int CasosAbiertos { get; set; }
}

// ===================================
// CONTACTO
// ===================================
public sealed class ContactoFila
{
    public int ContactoID { get; set; }
    public int ClienteID { get; set; }
    public string? Correo { get; set; }
    public string NombreCompleto { get; set; } = "";
    public string? Cargo { get; set; }
    public byte RolContacto { get; set; }
    public byte Status { get; set; }

    /// <summary>
    /// Maps RolContacto to a label: 1 gives Solicitante and 2 gives Recibe reporte. Any other
    /// value, including 0, falls to Copia, so an unexpected code still shows a label and never
    /// throws.
    /// </summary>
    public string RolTexto => RolContacto switch
    {
        1 => "Solicitante",
        2 => "Recibe reporte",
        _ => "Copia",
    };
}

// ===================================
// SISTEMA
// ===================================
public sealed class SistemaFila
{
    public int SistemaID { get; set; }
    public int ClienteID { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? Color { get; set; }
    public byte Status { get; set; }
}

// ===================================
// CONTRATO
// ===================================
public sealed class ContratoFila
{
    public int ContratoID { get; set; }
    public int ClienteID { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public decimal HorasAnuales { get; set; }
    public decimal? TarifaHora { get; set; }
    public string? Referencia { get; set; }
    /// <summary>
    /// Status defaults to 1 here, while the other rows in this file start at 0 unless it is set.
    /// </summary>
    public byte Status { get; set; } = 1;
}
