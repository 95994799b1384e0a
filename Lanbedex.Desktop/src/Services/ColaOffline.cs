/*
 * Sends activity records to the API and, when the call fails with an HTTP error or a cancellation,
 * keeps them in a JSON file so that VaciarAsync can resend them later. A single shared instance
 * loads the queue when it is constructed. Encolar and Quitar change the list under the lock and
 * rewrite the file. Records refused by a business rule are appended to a separate log.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanbedex.Contracts;

namespace Lanbedex.Desktop.Services;

public sealed partial class ColaOffline : ObservableObject
{
    private static readonly string Carpeta = App.CarpetaDatos;
    private static readonly string RutaPendientes = Path.Combine(Carpeta, "cola-pendientes.json");
    private static readonly string RutaRechazados = Path.Combine(Carpeta, "cola-rechazados.json");

    public static ColaOffline Instancia { get; } = new();

    [ObservableProperty]
    private int cantidadPendientes;

    private readonly Lock _candado = new();
    private List<RegistrarActividadRequest> _pendientes = [];

    private ColaOffline()
    {
        Directory.CreateDirectory(Carpeta);
        if (File.Exists(RutaPendientes))
        {
            try
            {
                // A null result becomes an empty list, and a corrupt file is ignored, so the queue
                // starts empty.
                _pendientes = JsonSerializer.Deserialize<List<RegistrarActividadRequest>>(File.ReadAllText(RutaPendientes)) ?? [];
            }
            catch (JsonException)
            {
                _pendientes = [];
            }
        }
        CantidadPendientes = _pendientes.Count;
    }

    public async Task<bool> RegistrarAsync(RegistrarActividadRequest req)
    {
        try
        {
            // Only network failures are queued, and then the method returns false; any other
            // exception reaches the caller.
            await App.Api.RegistrarActividadAsync(req);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Encolar(req);
            return false;
        }
    }

    public async Task VaciarAsync()
    {
        List<RegistrarActividadRequest> lote;
        using (_candado.EnterScope())
        {
            if (_pendientes.Count == 0)
            {
                return;
            }
            // The snapshot lets the sends run outside the lock; records queued meanwhile wait for
            // the next flush.
            lote = [.. _pendientes];
        }
        if (!await App.Api.HayServidorAsync())
        {
            return;
        }

        foreach (var req in lote)
        {
            try
            {
                await App.Api.RegistrarActividadAsync(req);
                Quitar(req);
            }
            catch (ReglaDeNegocioException ex)
            {
                // The rejection is logged and the record dropped, so it is never retried.
                Rechazar(req, ex.Message);
                Quitar(req);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // The first network failure stops the flush, and the unsent records stay queued in
                // their order.
                break;
            }
        }
    }

    private void Encolar(RegistrarActividadRequest req)
    {
        using (_candado.EnterScope())
        {
            _pendientes.Add(req);
            Guardar();
        }
    }

    private void Quitar(RegistrarActividadRequest req)
    {
        using (_candado.EnterScope())
        {
            _pendientes.Remove(req);
            Guardar();
        }
    }

    private void Guardar()
    {
        File.WriteAllText(RutaPendientes, JsonSerializer.Serialize(_pendientes));
        CantidadPendientes = _pendientes.Count;
    }

    private static void Rechazar(RegistrarActividadRequest req, string motivo)
    {
        // Each rejection becomes one JSON line holding the request, the reason and the local time.
        var linea = JsonSerializer.Serialize(new { req, motivo, cuando = DateTime.Now });
        File.AppendAllText(RutaRechazados, linea + Environment.NewLine);
    }
}
