namespace Lanbedex.Desktop.Services;

using Velopack;
using Velopack.Sources;

/// <summary>
/// Auto-actualización de escritorio con Velopack.
/// </summary>
public static class Actualizador
{
    /// <summary>
    /// Shows only major.minor.build; falls back to "dev" when the assembly carries no version.
    /// </summary>
    public static string VersionActual =>
        typeof(Actualizador).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>Aviso automático: detecta, descarga y pregunta; con Cancelar se
    /// aplica en el próximo arranque.</summary>
    public static async Task RevisarAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(url));
            // Outside a Velopack install there is nothing to update, so it stops before any
            // network check.
            if (!mgr.IsInstalled) return;                 // consola/desarrollo: nada
            var novedad = await mgr.CheckForUpdatesAsync();
            if (novedad is null) return;
            // Downloads before asking, so choosing Cancel still leaves the package ready for the
            // next start.
            await mgr.DownloadUpdatesAsync(novedad);
            if (Dialogo.Confirmar(
                    $"Hay una versión nueva de Lanbedex ({novedad.TargetFullRelease.Version}) ya descargada.\n\n" +
                    "¿Reiniciar ahora para aplicarla? (Si estás a media actividad, elige Cancelar " +
                    "y se aplicará en el próximo arranque.)", "Actualización lista"))
                mgr.ApplyUpdatesAndRestart(novedad);
        }
        catch { /* sin red/repo aún */ }
    }
}
