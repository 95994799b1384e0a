using Lanbedex.Contracts;

namespace Lanbedex.Desktop.Services;

/// <summary>
/// Builds and records each case's document folder beneath the configured root.
/// </summary>
public static class CarpetaCasos
{
    /// <summary>
    /// La carpeta del caso, creándola si no existe. La primera vez crea la subcarpeta mensual
    /// y guarda la ruta relativa en el caso.
    /// </summary>
    /// <remarks>
    /// <para>Devuelve <c>null</c> si no hay carpeta raíz configurada, para que la llamada nunca rompa:
    /// trabajar sin documentos sigue siendo posible.</para>
    /// <para>La subcarpeta mensual se nombra con <c>Ordinal()</c> (1ER…12VO), no con la fecha
    /// del período, que dependería de la configuración regional.</para>
    /// </remarks>
    public static async Task<string?> AsegurarAsync(CasoDetalle caso, byte? periodoNumero)
    {
        // No root configured means no folder and no server call.
        if (string.IsNullOrWhiteSpace(caso.CarpetaRaiz)) return null;

        // The folder name is built and saved only once; later calls reuse the stored relative
        // path.
        if (string.IsNullOrWhiteSpace(caso.CarpetaRuta))
        {
            // With no period number the case folder sits directly under the root.
            var mensual = periodoNumero is { } n ? Ordinal(n) : "";       // "12VO", "5TO", "4TO"…
            // Fecha de recepción (yyyyMMdd) + "_" + asunto saneado
            var codigo = $"{caso.FechaRecepcion:yyyyMMdd}_{Sanear(caso.Asunto)}";
            // For example period 5 and a case received on a given day become
            // "5TO/yyyyMMdd_Asunto".
            var relativa = string.IsNullOrEmpty(mensual) ? codigo : Path.Combine(mensual, codigo);
            Directory.CreateDirectory(Path.Combine(caso.CarpetaRaiz, relativa));

            // Saved on the server before updating the local object, so a failed save leaves
            // CarpetaRuta empty and the next call retries.
            await App.Api.FijarCarpetaCasoAsync(caso.CasoID, relativa);
            caso.CarpetaRuta = relativa;
        }

        var ruta = Path.Combine(caso.CarpetaRaiz, caso.CarpetaRuta);
        // Recreated every time so a folder deleted on disk comes back.
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    /// <summary>El mes del período siempre es texto fijo — jamás su fecha formateada.</summary>
    public static string Ordinal(byte n) => n switch
    {
        1 => "1ER", 2 => "2DO", 3 => "3ER", 4 => "4TO", 5 => "5TO", 6 => "6TO",
        7 => "7MO", 8 => "8VO", 9 => "9NO", 10 => "10MO", 11 => "11VO", 12 => "12VO",
        _ => n.ToString()
    };

    /// <summary>El nombre tal cual si no está en la carpeta; si ya está, "nombre (2).ext", "(3)"…
    /// para no pisar la evidencia que ya se guardó.</summary>
    public static string NombreLibre(string carpeta, string nombre)
    {
        var libre = nombre;
        for (var i = 2; File.Exists(Path.Combine(carpeta, libre)); i++)
            libre = $"{Path.GetFileNameWithoutExtension(nombre)} ({i}){Path.GetExtension(nombre)}";
        return libre;
    }

    /// <summary>Quita los caracteres no válidos en nombres de archivo, recorta los espacios
    /// de los extremos y limita el resultado a 120 caracteres.</summary>
    public static string Sanear(string texto)
    {
        // Invalid characters come from the local OS, so the same subject can yield different names
        // on different platforms.
        var invalidos = Path.GetInvalidFileNameChars();
        var limpio = new string(texto.Where(c => !invalidos.Contains(c)).ToArray()).Trim();
        // Cut after trimming, so a 120-character result may end in a space.
        return limpio.Length <= 120 ? limpio : limpio[..120];
    }
}
