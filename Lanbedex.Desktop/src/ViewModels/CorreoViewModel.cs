using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;
using Lanbedex.Desktop.Views;

namespace Lanbedex.Desktop.ViewModels;

/// <summary>
/// La bandeja del buzón. Cinco momentos del correo en la vida de un caso: leer (o buscar en) la bandeja,
/// crear caso con lo precargado, vincular a un existente, marcar de seguimiento y abrir el caso que ya lo
/// tiene vinculado.
/// </summary>
public sealed partial class CorreoViewModel : ObservableObject
{
    private MainViewModel? _principal;
    private List<VinculoCorreoFila> _vinculos = [];

    [ObservableProperty] public partial ObservableCollection<MensajeBandeja> Mensajes { get; set; } = [];
    [ObservableProperty] public partial string? Cuenta { get; set; }
    [ObservableProperty] public partial bool Cargando { get; set; }
    [ObservableProperty] public partial string EstadoTexto { get; set; } = "Conéctate a tu buzón para ver la bandeja.";
    [ObservableProperty] public partial string TextoBusqueda { get; set; } = "";
    [ObservableProperty] public partial bool HayMasPaginas { get; set; }

    private string? _paginaSiguiente;

    // La misma dualidad de GraphService: Conectado es estado (propiedad), conectar es acción (comando).
    public bool Conectado => GraphService.Instancia.Conectado;

    /// <summary>
    /// The active visible window is preferred, with any visible window as fallback. When none is
    /// visible the owner is null and the window opens unowned.
    /// </summary>
    private static Window? VentanaActiva() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible) ??
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);

    public async Task CargarAsync(MainViewModel? principal)
    {
        _principal = principal;
        // When not connected, nothing is read and the connect prompt stays. Signing in is left to
        // the Actualizar command.
        if (Conectado) await ActualizarAsync(); // ya está conectado: leer
    }

    /// <summary>Primera página del buzón: se lee bajo demanda (al entrar a la vista o al pulsar Actualizar),
    /// nunca en segundo plano.</summary>
    [RelayCommand]
    private async Task ActualizarAsync()
    {
        Cargando = true;
        EstadoTexto = "Conectando con el buzón...";
        try
        {
            // Every refresh goes through ConectarAsync, which also returns the account name shown
            // as Cuenta.
            Cuenta = await GraphService.Instancia.ConectarAsync();
            // Conectado is computed from GraphService, so the view has to be told when it may have
            // changed.
            OnPropertyChanged(nameof(Conectado));
            // Links are reloaded before marking, so a message linked from another screen or a
            // moment ago shows its case.
            _vinculos = await App.Api.CorreosVinculadosAsync();
            var (pagina, siguiente) = await GraphService.Instancia.BandejaAsync(50);
            pagina.ForEach(MarcarVinculo);
            // The collection is replaced rather than cleared, so the list gets one change
            // notification instead of one per message.
            Mensajes = new ObservableCollection<MensajeBandeja>(pagina);
            _paginaSiguiente = siguiente;
            HayMasPaginas = siguiente != null;
            EstadoTexto = Mensajes.Count == 0 ? "La bandeja está vacía." : "";
        }
        catch (Exception ex) { EstadoTexto = "No se pudo leer el buzón: " + ex.Message; }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private async Task CargarMasAsync()
    {
        // No cursor means the last page was already shown or a search is on screen.
        if (_paginaSiguiente is null) return;
        Cargando = true;
        try
        {
            var (pagina, siguiente) = await GraphService.Instancia.PaginaAsync(_paginaSiguiente);
            // Each new message is marked against the links loaded at the last refresh or search.
            foreach (var m in pagina) { MarcarVinculo(m); Mensajes.Add(m); }
            _paginaSiguiente = siguiente;
            HayMasPaginas = siguiente != null;
        }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private async Task BuscarAsync()
    {
        // An empty or blank search text means going back to the inbox's first page instead of
        // searching.
        if (string.IsNullOrWhiteSpace(TextoBusqueda)) { await ActualizarAsync(); return; }
        Cargando = true;
        EstadoTexto = "Buscando en el buzón...";
        try
        {
            // A search can be run without refreshing first, so connection is established here if
            // it is missing.
            if (!Conectado) Cuenta = await GraphService.Instancia.ConectarAsync();
            OnPropertyChanged(nameof(Conectado));
            _vinculos = await App.Api.CorreosVinculadosAsync();
            var hallados = await GraphService.Instancia.BuscarAsync(TextoBusqueda, 50);
            hallados.ForEach(MarcarVinculo);
            Mensajes = new ObservableCollection<MensajeBandeja>(hallados);
            // Search results come as a single batch. Clearing the cursor keeps CargarMas from
            // appending inbox pages under the results.
            _paginaSiguiente = null;
            HayMasPaginas = false;
            EstadoTexto = Mensajes.Count == 0
                ? $"Nada en el buzón para \"{TextoBusqueda}\"."
                : $"{Mensajes.Count} resultados para \"{TextoBusqueda}\" — borra el texto y Buscar para volver a la bandeja.";
        }
        catch (Exception ex) { EstadoTexto = "No se pudo buscar: " + ex.Message; }
        finally { Cargando = false; }
    }

    /// <summary>Estado en la bandeja: por el correo mismo o, si no, por su conversación.</summary>
    private void MarcarVinculo(MensajeBandeja m)
    {
        // A match on the message's own id wins over a match by conversation. Links without a
        // ConversationId are skipped so that two messages lacking one are never tied to the same
        // case.
        var v = _vinculos.FirstOrDefault(x => x.MessageId == m.Id) ??
                _vinculos.FirstOrDefault(x => x.ConversationId != null && x.ConversationId == m.ConversationId);
        m.CasoID = v?.CasoID;
        m.CasoCodigo = v?.Codigo;
    }

    /// <summary>"Es un caso nuevo": el caso se precarga con el correo; una vez creado, el correo queda
    /// vinculado como original y su evidencia se guarda en la carpeta del caso.</summary>
    [RelayCommand]
    private async Task CrearCasoAsync(MensajeBandeja mensaje)
    {
        // Both the client and the period come from the Cases screen. Without a MainViewModel
        // neither is available and the user is asked to choose them.
        var cliente = _principal?.ClienteSeleccionado;
        var periodo = _principal?.PeriodoSeleccionado;
        if (cliente is null || periodo is null)
        {
            Dialogo.Informar("Elige primero el cliente y el periodo en la pantalla de Casos.", "Listo");
            return;
        }

        Cargando = true;
        string cuerpo;
        // Cargando is reset before the modal window opens, so the busy state does not stay on
        // while the user fills in the case.
        try { cuerpo = await GraphService.Instancia.CuerpoTextoAsync(mensaje.Id); }
        finally { Cargando = false; }

        var ventana = new NuevoCasoWindow(cliente, periodo) { Owner = VentanaActiva() };
        ventana.Precargar(mensaje.Subject ?? "(sin asunto)", cuerpo.Trim(), mensaje.FechaLocal.Date);
        // If the window is cancelled or no case id comes back, nothing is linked or saved.
        if (ventana.ShowDialog() != true || ventana.CasoCreadoID is not { } casoId) return;

        Cargando = true;
        EstadoTexto = "Guardando correo y adjuntos en la carpeta del caso...";
        try
        {
            await App.Api.VincularCorreoAsync(casoId, new RegistrarCorreoRequest
            {
                MessageId = mensaje.Id,
                ConversationId = mensaje.ConversationId,
                Asunto = mensaje.Subject,
                Remitente = mensaje.Remitente + " <" + mensaje.Direccion + ">",
                FechaHora = mensaje.FechaLocal,
                Direccion = 1,
                RolCorreo = 1, // RolCorreo.Original: este correo es el acuse del cliente, aquí nació el caso
                Cuerpo = cuerpo
            });
            // The case already exists at this point. A failure here or later only loses the link
            // or evidence, which is why the warning says the case was created.
            await GuardarEvidenciaAsync(casoId, mensaje, periodo.Numero);
            EstadoTexto = "";
            // Refreshing re-marks the inbox so this message now shows the new case code.
            await ActualizarAsync();
            new CasoWindow(casoId, false) { Owner = VentanaActiva() }.Show();
        }
        catch (Exception ex)
        {
            EstadoTexto = "";
            Dialogo.Advertir("El caso se creó, pero no se pudo guardar la evidencia del correo:\n" + ex.Message, "Un momento");
        }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private async Task VincularAExistenteAsync(MensajeBandeja mensaje)
    {
        var selector = new SelectorCasoWindow { Owner = VentanaActiva() };
        if (selector.ShowDialog() != true || selector.Elegido is not { } elegido) return;

        Cargando = true;
        EstadoTexto = "Vinculando con " + elegido.Codigo + "...";
        try
        {
            var cuerpo = await GraphService.Instancia.CuerpoTextoAsync(mensaje.Id);
            await App.Api.VincularCorreoAsync(elegido.CasoID, new RegistrarCorreoRequest
            {
                MessageId = mensaje.Id,
                ConversationId = mensaje.ConversationId,
                Asunto = mensaje.Subject,
                Remitente = mensaje.Remitente + " <" + mensaje.Direccion + ">",
                FechaHora = mensaje.FechaLocal,
                Direccion = 1,
                RolCorreo = 2, // RolCorreo.Seguimiento: se liga a un caso abierto, no es un caso nuevo
                Cuerpo = cuerpo
            });
            // The period can be null when no period is selected on the Cases screen. The folder is
            // then resolved with a null period.
            await GuardarEvidenciaAsync(elegido.CasoID, mensaje, _principal?.PeriodoSeleccionado?.Numero);
            EstadoTexto = "";
            await ActualizarAsync();
        }
        catch (Exception ex)
        {
            EstadoTexto = "";
            Dialogo.Advertir("No se pudo vincular: " + ex.Message, "Un momento");
        }
        finally { Cargando = false; }
    }

    /// <summary>"Es seguimiento de un caso vinculado": el mensaje ya está asociado a un caso; se liga como
    /// seguimiento y se guarda su evidencia.</summary>
    [RelayCommand]
    private async Task VincularSeguimientoAsync(MensajeBandeja mensaje)
    {
        // This only works on a message already marked with a case. Unmarked messages do nothing.
        if (mensaje.CasoID is not { } casoId) return;
        Cargando = true;
        try
        {
            var cuerpo = await GraphService.Instancia.CuerpoTextoAsync(mensaje.Id);
            await App.Api.VincularCorreoAsync(casoId, new RegistrarCorreoRequest
            {
                MessageId = mensaje.Id,
                ConversationId = mensaje.ConversationId,
                Asunto = mensaje.Subject,
                Remitente = mensaje.Remitente + " <" + mensaje.Direccion + ">",
                FechaHora = mensaje.FechaLocal,
                Direccion = 1,
                RolCorreo = 2, // RolCorreo.Seguimiento: ya está ligado a este caso
                Cuerpo = cuerpo
            });
            await GuardarEvidenciaAsync(casoId, mensaje, _principal?.PeriodoSeleccionado?.Numero);
            await ActualizarAsync();
        }
        finally { Cargando = false; }
    }

    [RelayCommand]
    private void AbrirCaso(MensajeBandeja mensaje)
    {
        if (mensaje.CasoID is { } casoId)
            new CasoWindow(casoId, false) { Owner = VentanaActiva() }.Show();
    }

    /// <summary>El .eml COMPLETO del mensaje va a la carpeta del caso junto con sus adjuntos.</summary>
    private static async Task GuardarEvidenciaAsync(int casoId, MensajeBandeja mensaje, byte? periodoNumero)
    {
        var caso = await App.Api.CasoAsync(casoId);
        var carpeta = await CarpetaCasos.AsegurarAsync(caso, periodoNumero);
        // Without a folder nothing is written to disk. The link registered before this call stays
        // in place.
        if (carpeta is null) return;

        // The name is the message's local date as yyyyMMdd, an underscore, the sanitized subject
        // (or "correo") and .eml. Messages from the same day with the same subject produce the
        // same name, so a later one gets a numbered name instead of overwriting the earlier.
        var nombreEml = CarpetaCasos.NombreLibre(carpeta, $"{mensaje.FechaLocal:yyyyMMdd}_{CarpetaCasos.Sanear(mensaje.Subject ?? "correo")}.eml");
        await GraphService.Instancia.GuardarEmlAsync(mensaje.Id, Path.Combine(carpeta, nombreEml));
        // The stored path is relative to the case's CarpetaRuta, not the absolute path the file
        // was written to.
        await RegistrarArchivoSiNuevoAsync(casoId, caso.CarpetaRuta, nombreEml);

        // Los adjuntos reales: los embebidos en el cuerpo no cuentan.
        if (mensaje.HasAttachments)
            foreach (var adjunto in await GraphService.Instancia.AdjuntosAsync(mensaje.Id))
            {
                // Inline attachments are part of the body and are already inside the .eml.
                if (adjunto.IsInline) continue;
                var nombre = CarpetaCasos.NombreLibre(carpeta, CarpetaCasos.Sanear(adjunto.Name));
                await GraphService.Instancia.DescargarAdjuntoAsync(mensaje.Id, adjunto.Id, Path.Combine(carpeta, nombre));
                await RegistrarArchivoSiNuevoAsync(casoId, caso.CarpetaRuta, nombre);
            }
    }

    private static async Task RegistrarArchivoSiNuevoAsync(int casoId, string carpetaRuta, string nombre)
    {
        // The case's file list is fetched once per file, so registering a message with many
        // attachments makes one list request for each.
        var relativa = Path.Combine(carpetaRuta, nombre);
        var ya = await App.Api.ArchivosAsync(casoId);
        // The check ignores case, so a name differing only in letter case is not registered twice.
        if (!ya.Any(a => string.Equals(a.RutaRelativa, relativa, StringComparison.OrdinalIgnoreCase)))
            await App.Api.AgregarArchivoAsync(casoId, relativa, 1, 2);
    }
}
