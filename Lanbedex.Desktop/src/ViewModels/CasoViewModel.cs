using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.ViewModels;

/// <summary>Detalle del caso: actividades, cronómetro, correos y adjuntos.</summary>
public sealed partial class CasoViewModel : ObservableObject
{
    private readonly int _casoId;

    public CasoViewModel(int casoId)
    {
        _casoId = casoId;
        // El cronómetro vive mientras viva la app, no la vista: si nos vamos a otra parte y
        // volvemos a este caso, el reloj sigue corriendo.
        Cronometro.PropertyChanged += Cronometro_Cambio;
    }

    private void Cronometro_Cambio(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Reloj" or "Corriendo")
        {
            OnPropertyChanged(nameof(Reloj));
            OnPropertyChanged(nameof(BotonCronometro));
        }
    }

    /// <summary>Al cerrar la ventana del caso se suelta el cronómetro, que vive más que ella.</summary>
    public void Soltar() => Cronometro.PropertyChanged -= Cronometro_Cambio;

    public TimerService Cronometro => TimerService.Instancia;

    /// <summary>True si la actividad capturada es una reunión: el diálogo de un párrafo se vuelve tres campos.</summary>
    public bool EsReunion => TipoActividad == 6;
    /// <summary>
    /// The timer holds one case at a time. If it is timing another case, this view shows zeros
    /// rather than that case's time.
    /// </summary>
    public string Reloj => Cronometro.CasoId == _casoId ? Cronometro.Reloj : "00:00:00";
    /// <summary>
    /// The button reads "Pausar" only when the timer is running for this case. A running timer on
    /// another case still shows "Iniciar" here.
    /// </summary>
    public string BotonCronometro => Cronometro.CasoId == _casoId && Cronometro.Corriendo
        ? "⏸  Pausar" : "▶  Iniciar";
    public string TituloFormulario => ActividadEnEdicion is null ? "Registrar actividad" : "Editar actividad";
    public string TituloVentana => TituloFormulario;
    public string TotalCaso => $"{Actividades.Sum(a => a.Horas):0.00} hrs registradas";
    public string PeriodoTexto
    {
        get
        {
            var p = PeriodosDelCliente.FirstOrDefault(x => x.PeriodoID == Caso?.PeriodoID);
            return p is null ? "—" : $"P{p.Numero} · {p.Anio}";
        }
    }

    public async Task CargarAsync()
    {
        Cargando = true;
        try
        {
            Caso = await App.Api.CasoAsync(_casoId);
            Comentario = Caso.Comentario;
            Actividades = new ObservableCollection<ActividadFila>(await App.Api.ActividadesAsync(_casoId));
            Archivos = new ObservableCollection<ArchivoFila>(await App.Api.ArchivosAsync(_casoId));
            PeriodosDelCliente = new ObservableCollection<PeriodoFila>(
                await App.Api.PeriodosAsync(Caso.ClienteID, DateTime.Now.Year));
            Correos = new ObservableCollection<CorreoFila>(await App.Api.CorreosDeCasoAsync(_casoId));
            // These computed properties read Caso and collections that were just replaced, so they
            // are raised once after everything has loaded.
            OnPropertyChanged(nameof(PeriodoTexto));
            OnPropertyChanged(nameof(TotalCaso));
        }
        finally { Cargando = false; }
    }

    [ObservableProperty] private CasoDetalle? caso;
    [ObservableProperty] private bool registrando;
    [ObservableProperty] private string? comentario;
    [ObservableProperty] private bool cargando;
    [ObservableProperty] private ObservableCollection<ActividadFila> actividades = [];
    [ObservableProperty] private ObservableCollection<ArchivoFila> archivos = [];
    [ObservableProperty] private ObservableCollection<PeriodoFila> periodosDelCliente = [];
    [ObservableProperty] private ObservableCollection<CorreoFila> correos = [];

    // Formulario de actividad
    [ObservableProperty] private int? actividadEnEdicion;
    [ObservableProperty] private DateTime fechaActividad = DateTime.Today;
    [ObservableProperty] private decimal horasActividad;
    /// <summary>
    /// The default of 2 is "Desarrollo" in Tipos.
    /// </summary>
    [ObservableProperty] private byte tipoActividad = 2;
    [ObservableProperty] private string descripcionActividad = "";
    [ObservableProperty] private string participantes = "";
    [ObservableProperty] private string acuerdos = "";

    /// <summary>
    /// EsReunion is derived from TipoActividad, so it is raised on every type change to show or
    /// hide the meeting fields.
    /// </summary>
    partial void OnTipoActividadChanged(byte value) => OnPropertyChanged(nameof(EsReunion));

    [RelayCommand]
    private void IniciarPausar()
    {
        if (Caso is null) return;
        Cronometro.IniciarPausar(_casoId, Caso.Codigo, Caso.Asunto);
    }

    [RelayCommand]
    private void Detener()
    {
        // Stopping only takes time from the timer if it belongs to this case. Otherwise the form
        // opens with zero hours and the other case's session is untouched.
        var t = Cronometro.CasoId == _casoId ? Cronometro.Detener() : TimeSpan.Zero;
        ActividadEnEdicion = null;
        // Any session under one minute becomes 0 hours, and GuardarActividad rejects 0, so the
        // user must type the hours by hand. Longer sessions round to two decimals, e.g. 45 minutes
        // gives 0.75.
        HorasActividad = t.TotalMinutes < 1 ? 0 : Math.Round((decimal)t.TotalHours, 2);
        FechaActividad = DateTime.Today;
        Registrando = true;
        OnPropertyChanged(nameof(TituloFormulario));
    }

    /// <summary>
    /// Captura manual: lo mismo que el diálogo de Detener, pero sin haber corrido el cronómetro.
    /// </summary>
    [RelayCommand]
    private void ActividadManual()
    {
        ActividadEnEdicion = null;
        HorasActividad = 0;
        FechaActividad = DateTime.Today;
        DescripcionActividad = "";
        Registrando = true;
        OnPropertyChanged(nameof(TituloFormulario));
    }

    [RelayCommand]
    private void EditarActividad(ActividadFila fila)
    {
        ActividadEnEdicion = fila.ActividadID;
        FechaActividad = fila.Fecha;
        HorasActividad = fila.Horas;
        TipoActividad = fila.TipoActividad;
        DescripcionActividad = fila.Descripcion;
        // Participants and agreements may be null on the row; empty strings keep the text boxes
        // bound to non-null values.
        Participantes = fila.Participantes ?? "";
        Acuerdos = fila.Acuerdos ?? "";
        Registrando = true;
        OnPropertyChanged(nameof(TituloFormulario));
    }

    [RelayCommand]
    private async Task EliminarActividadAsync(ActividadFila fila)
    {
        if (!Dialogo.Confirmar(
                $"¿Eliminar la actividad del {fila.Fecha:dd/MM} ({fila.Horas:0.00} h)?\n\"{fila.Descripcion}\"",
                "Eliminar actividad")) return;
        await App.Api.EliminarActividadAsync(fila.ActividadID);
        // The collection is replaced, not updated, so TotalCaso has to be raised by hand; its Sum
        // would not notify on its own.
        Actividades = new ObservableCollection<ActividadFila>(await App.Api.ActividadesAsync(_casoId));
        OnPropertyChanged(nameof(TotalCaso));
    }

    [RelayCommand]
    private async Task GuardarActividadAsync()
    {
        if (string.IsNullOrWhiteSpace(DescripcionActividad))
            throw new ReglaDeNegocioException("Escribe qué hiciste: esa línea es la materia prima del reporte.");
        if (HorasActividad <= 0)
            throw new ReglaDeNegocioException("Las horas deben ser mayores a cero.");

        // La sesión del cronómetro solo vale si es de este caso. Al editar, la actividad conserva
        // sus horas de inicio y fin y su bandera.
        var sesion = Cronometro.CasoId == _casoId ? Cronometro.HoraInicioSesion : null;
        var editada = Actividades.FirstOrDefault(a => a.ActividadID == ActividadEnEdicion);
        var body = new RegistrarActividadRequest
        {
            CasoID = _casoId,
            Fecha = FechaActividad,
            // Vienen del cronómetro si hubo sesión. La hora se redondea al minuto: la precisión
            // de segundos no aporta nada a un reporte.
            HoraInicio = editada is not null ? editada.HoraInicio
                : sesion?.TimeOfDay is { } inicio ? new TimeSpan(inicio.Hours, inicio.Minutes, 0) : null,
            HoraFin = editada is not null ? editada.HoraFin : new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0),
            Horas = HorasActividad,
            TipoActividad = TipoActividad,
            Descripcion = DescripcionActividad.Trim(),
            // La bandera se calcula donde el reloj está a la mano; el reporte solo la lee.
            FueraHorario = editada?.FueraHorario ?? (sesion?.Hour is { } hora && (hora < 7 || hora >= 20)),
            Participantes = EsReunion ? Participantes : null,
            Acuerdos = EsReunion ? Acuerdos : null
        };

        // Edits go straight to the API and never touch the timer. Only new entries go through the
        // offline queue.
        if (ActividadEnEdicion is { } id)
            await App.Api.ActualizarActividadAsync(id, body);
        else
        {
            // Offline-first de verdad: no hay que esperar a que el usuario note que se cayó el servidor.
            // Si no hay red, la actividad queda en la cola y se sincroniza sola en cuanto vuelva.
            var sincronizado = await ColaOffline.Instancia.RegistrarAsync(body);
            // The timer is reset even when the entry was only queued, because the time is already
            // captured in the queued entry. It is reset only if it was timing this case.
            if (Cronometro.CasoId == _casoId) Cronometro.Reiniciar();
            if (!sincronizado)
                Dialogo.Informar("No hay conexión con el servidor: la actividad quedó en la cola local y se enviará sola cuando vuelva la red. No se pierde nada.",
                    "Sin conexión");
        }

        // The form is cleared only after a successful save or queueing. If the request throws, the
        // typed data stays in place.
        Registrando = false;
        ActividadEnEdicion = null;
        DescripcionActividad = "";
        Participantes = "";
        Acuerdos = "";
        OnPropertyChanged(nameof(Reloj));
        // The list reload can fail while offline, right after queueing. In that case the grid
        // keeps its old rows and TotalCaso stays unchanged.
        try
        {
            Actividades = new ObservableCollection<ActividadFila>(await App.Api.ActividadesAsync(_casoId));
            OnPropertyChanged(nameof(TotalCaso));
        }
        catch (Exception)
        {
            // La actividad ya se guardó: un fallo al recargar la lista no debe presentarse como error.
        }
    }

    [RelayCommand]
    private void CancelarActividad()
    {
        // OJO: NO se reinicia el cronómetro. Cancelar el formulario no descarta la sesión.
        Registrando = false;
        ActividadEnEdicion = null;
    }

    // -------------------------------------------------------------- Correos
    //
    // Si hay copia .eml local se abre esa; si no, se pide al buzón el enlace de Outlook al mensaje.

    [RelayCommand]
    private async Task AbrirCorreoAsync(CorreoFila correo)
    {
        var eml = BuscarEmlLocal(correo);
        if (eml is not null)
        {
            Process.Start(new ProcessStartInfo(eml) { UseShellExecute = true });
            return;
        }
        // Without a MessageId there is nothing to look up in the mailbox, so the lookup stops
        // here.
        if (correo.MessageId is not { } messageId)
        {
            Dialogo.Informar("Este correo no tiene copia local ni referencia al buzón.", "Listo");
            return;
        }
        // The first lookup may need to connect, which can prompt the user to sign in.
        if (!GraphService.Instancia.Conectado)
            await GraphService.Instancia.ConectarAsync();

        var (url, estado) = await GraphService.Instancia.EnlaceOutlookAsync(messageId, correo.ConversationId);
        if (string.IsNullOrEmpty(url))
        {
            Dialogo.Advertir(
                "No hay copia .eml en la carpeta del caso y el correo tampoco se encontró en el buzón " +
                $"(quizá se movió o se borró).\n\nDetalle técnico: Outlook respondió {estado}.",
                "Un momento");
            return;
        }
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task DesvincularCorreoAsync(CorreoFila correo)
    {
        if (!Dialogo.Confirmar(
                "¿Quitar el vínculo con este correo (" + correo.RolTexto.ToLower() + ")?\n\nEl correo sigue en el buzón y el .eml guardado (si existe) sigue en ARCHIVOS.",
                "Desvincular correo")) return;
        await App.Api.DesvincularCorreoAsync(correo.CorreoID);
        Correos = new ObservableCollection<CorreoFila>(await App.Api.CorreosDeCasoAsync(_casoId));
    }

    /// <summary>
    /// El .eml también se registra como adjunto, así que se busca entre los .eml del caso
    /// el primero cuyo nombre arranca con la fecha del correo. Si no hay y el correo es el
    /// detectado (rol 1), se toma el más antiguo.
    /// </summary>
    private string? BuscarEmlLocal(CorreoFila correo)
    {
        if (Caso?.CarpetaRaiz is not { } raiz) return null;
        var emlsDelCaso = Archivos
            .Where(a => a.RutaRelativa.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.CreatedAt).ToList();
        if (emlsDelCaso.Count == 0) return null;

        // The prefix has the form yyyyMMdd, matching the date at the start of saved .eml names. A
        // mail with no date skips straight to the rol 1 fallback.
        var prefijo = correo.FechaHora?.ToString("yyyyMMdd");
        ArchivoFila? eml = prefijo is null
            ? null
            : emlsDelCaso.FirstOrDefault(a => a.NombreArchivo.StartsWith(prefijo, StringComparison.Ordinal));
        // The list is ordered by CreatedAt, so index 0 is the oldest .eml of the case.
        if (eml is null && correo.RolCorreo == 1) eml = emlsDelCaso[0];
        if (eml is null) return null;
        var full = Path.Combine(raiz, eml.RutaRelativa);
        // A registered .eml that is no longer on disk counts as absent, and the mailbox path is
        // tried instead.
        return File.Exists(full) ? full : null;
    }

    // -------------------------------------------------------------- Comentario
    [RelayCommand]
    private async Task GuardarCasoAsync()
    {
        if (Caso is null) return;
        await App.Api.ActualizarCasoAsync(Caso);
    }

    [RelayCommand]
    private async Task RearmarComentarioAsync()
    {
        Comentario = await App.Api.ComentarioConcatenadoAsync(_casoId);
    }

    [RelayCommand]
    private async Task GuardarComentarioAsync() => await App.Api.GuardarComentarioAsync(_casoId, Comentario);

    /// <summary>Tipos de actividad del original.</summary>
    public static IReadOnlyList<KeyValuePair<byte, string>> Tipos { get; } =
        [
            new(1, "Análisis"), new(2, "Desarrollo"), new(3, "Pruebas"),
            new(4, "Pase"), new(5, "Coordinación"), new(6, "Reunión")
        ];

    // -------------------------------------------------------------- Adjuntos
    //
    // El cliente copia el archivo a la carpeta del caso con su propio acceso y registra la
    // ruta relativa a la carpeta raíz del cliente.

    [RelayCommand]
    private async Task AgregarArchivoAsync()
    {
        if (Caso is null) return;
        if (string.IsNullOrWhiteSpace(Caso.CarpetaRaiz))
            throw new ReglaDeNegocioException(
                "El cliente no tiene carpeta raíz configurada (Cliente.CarpetaRaiz). Configúrala en Administración para poder adjuntar archivos.");

        var dlg = new OpenFileDialog { Title = "Adjuntar archivos al caso", Multiselect = true };
        if (dlg.ShowDialog() is not true) return;
        var periodo = PeriodosDelCliente.FirstOrDefault(p => p.PeriodoID == Caso.PeriodoID);
        var carpetaCaso = await CarpetaCasos.AsegurarAsync(Caso, periodo?.Numero);
        // A null result means the folder could not be ensured; the user was already told, so the
        // files are left uncopied.
        if (carpetaCaso is null) return; // No había carpeta y no se pudo crear: ya se avisó.

        foreach (var origen in dlg.FileNames)
        {
            var destino = Path.Combine(carpetaCaso, Path.GetFileName(origen));
            // When the chosen file already sits at its destination, the copy is skipped but the
            // file is still registered.
            if (!string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                // Declining the overwrite skips both the copy and the registration for that file
                // only; the rest of the selection continues.
                if (File.Exists(destino)
                    && !Dialogo.Confirmar($"Ya existe \"{Path.GetFileName(destino)}\" en la carpeta del caso. ¿Reemplazarlo?",
                        "¿Continuar?"))
                    continue;
                File.Copy(origen, destino, overwrite: true);
            }

            // The stored path is built from CarpetaRuta relative to the client root, not from the
            // absolute carpetaCaso. Comparing against the current list case-insensitively avoids
            // registering the same file twice.
            var rutaRelativa = Path.Combine(Caso!.CarpetaRuta, Path.GetFileName(origen));
            if (Archivos.Any(a => string.Equals(a.RutaRelativa, rutaRelativa, StringComparison.OrdinalIgnoreCase)))
                continue;
            await App.Api.AgregarArchivoAsync(_casoId, rutaRelativa, 1, 1);
        }
        // The list is reloaded once after the loop, so files registered in this batch don't count
        // in the duplicate check against Archivos.
        Archivos = new ObservableCollection<ArchivoFila>(await App.Api.ArchivosAsync(_casoId));
    }

    [RelayCommand]
    private void AbrirArchivo(ArchivoFila fila)
    {
        if (Caso?.CarpetaRaiz is null) return;
        var full = Path.Combine(Caso.CarpetaRaiz, fila.RutaRelativa);
        if (!File.Exists(full))
        {
            Dialogo.Advertir("El archivo no está en la carpeta:\n" + full, "Un momento");
            return;
        }
        Process.Start(new ProcessStartInfo(full) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task QuitarArchivoAsync(ArchivoFila fila)
    {
        if (!Dialogo.Confirmar("¿Quitar \"" + fila.NombreArchivo + "\" del caso?\n\nSolo se quita de la lista: el archivo sigue en la carpeta compartida.",
                "Quitar adjunto")) return;
        await App.Api.QuitarArchivoAsync(fila.ArchivoID);
        Archivos = new ObservableCollection<ArchivoFila>(await App.Api.ArchivosAsync(_casoId));
    }

    [RelayCommand]
    private async Task GuardarCarpetaAsync()
    {
        if (Caso is null) return;
        // A null folder is saved as an empty string, and the trimmed value is written back so the
        // screen matches what the server holds.
        var ruta = Caso.CarpetaRuta?.Trim() ?? "";
        await App.Api.FijarCarpetaCasoAsync(_casoId, ruta);
        Caso.CarpetaRuta = ruta;
        Dialogo.Informar("Carpeta del caso actualizada. Los adjuntos NUEVOS irán ahí; los ya registrados conservan su ruta anterior (muévelos a mano si corresponde).",
            "Carpeta guardada");
    }
}
