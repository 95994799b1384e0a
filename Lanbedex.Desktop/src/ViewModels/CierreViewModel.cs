using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.ViewModels;

/// <summary>Cierre del periodo, por cliente: estado del periodo, partes de cada persona
/// (yo puedo cerrar la mía; el gerente también las de otros), cambios
/// posteriores al cierre por aceptar, reparto de horas de gestión, consolidar (el
/// gerente) y, ya congelado, marcar facturado (el gerente). Cerrar MI parte no puede
/// deshacerse: solo el gerente reabre.</summary>
public sealed partial class CierreViewModel(ClienteFila cliente, PeriodoFila periodoInicial) : ObservableObject
{
    [ObservableProperty]
    public partial PeriodoFila Periodo { get; set; } = periodoInicial;

    [ObservableProperty]
    public partial ObservableCollection<CierreFila> Cierres { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<CambioPostCierreFila> Cambios { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<HorasGestionFila> HorasGestion { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<CasoFila> CasosDelPeriodo { get; set; } = [];

    [ObservableProperty]
    public partial bool Cargando { get; set; }

    // Agregar horas de gestión: choco/numerito del analista dentro de un paquete (§2.7).
    [ObservableProperty]
    public partial CasoFila? CasoParaGestion { get; set; }

    [ObservableProperty]
    public partial decimal HorasParaGestion { get; set; }

    [ObservableProperty]
    public partial string? MotivoGestion { get; set; }

    public ClienteFila Cliente { get; } = cliente;

    /// <summary>
    /// With no logged-in user this is false, so both manager actions stay disabled.
    /// </summary>
    public bool EsGerente => App.Api.Usuario?.Rol == (byte)RolUsuario.Gerente;
    /// <summary>
    /// With no logged-in user this is 0, so any row with a real SecUserID is treated as someone
    /// else's.
    /// </summary>
    public int YoId => App.Api.Usuario?.SecUserID ?? 0;

    public string TituloPeriodo => $"Periodo {Periodo.Numero} · {Periodo.Anio}  ({Periodo.FechaInicio:dd/MM} – {Periodo.FechaFin:dd/MM/yyyy})";

    public string EstadoTexto => Periodo.Estado switch
    {
        (byte)EstadoPeriodo.Consolidado => "CONSOLIDADO",
        (byte)EstadoPeriodo.Facturado => "FACTURADO — CONGELADO",
        _ => "ABIERTO"
    };

    /// <summary>
    /// For example, 10.50 analyst hours plus 2.25 management hours shows 12.75 hrs to invoice.
    /// </summary>
    public string Totales => $"{Periodo.HorasAnalista:0.00} del analista  +  {Periodo.HorasGestion:0.00} de gestión  =  {Periodo.HorasAnalista + Periodo.HorasGestion:0.00} hrs a facturar";

    /// <summary>Consolidar requiere gerente y periodo aún abierto.</summary>
    public bool PuedeConsolidar => EsGerente && Periodo.Estado == (byte)EstadoPeriodo.Abierto;

    /// <summary>Marcar facturado: gerente y periodo ya consolidado.</summary>
    public bool PuedeFacturar => EsGerente && Periodo.Estado == (byte)EstadoPeriodo.Consolidado;

    /// <summary>Hay cambios posteriores al cierre pendientes de aceptar.</summary>
    public bool HayCambiosPendientes => Cambios.Count > 0;

    public async Task CargarAsync()
    {
        Cargando = true;
        try
        {
            // Each collection is replaced, not mutated, so the generated setter notifies the
            // bindings of the new instance.
            Cierres = new ObservableCollection<CierreFila>(await App.Api.CierresAsync(Periodo.PeriodoID));
            Cambios = new ObservableCollection<CambioPostCierreFila>(await App.Api.CambiosAsync(Periodo.PeriodoID));
            HorasGestion = new ObservableCollection<HorasGestionFila>(await App.Api.HorasGestionAsync(Periodo.PeriodoID));
            CasosDelPeriodo = new ObservableCollection<CasoFila>(await App.Api.CasosAsync(Periodo.PeriodoID));
            // El periodo puede haber cambiado de estado al cerrar o al consolidar:
            // se vuelve a leer para que los botones y el banner reflejen la realidad.
            var p = (await App.Api.PeriodosAsync(Cliente.ClienteID, Periodo.Anio)).FirstOrDefault(p => p.PeriodoID == Periodo.PeriodoID);
            // If the period is no longer listed for that client and year, the previous Periodo is
            // kept rather than cleared.
            if (p is not null)
                Periodo = p;
            // The state, totals and permission properties are computed from Periodo and Cambios,
            // so the generated setters do not notify them. They are raised by hand after every
            // reload so the banner, the buttons and the pending flag refresh.
            OnPropertyChanged(nameof(EstadoTexto));
            OnPropertyChanged(nameof(Totales));
            OnPropertyChanged(nameof(PuedeConsolidar));
            OnPropertyChanged(nameof(PuedeFacturar));
            OnPropertyChanged(nameof(HayCambiosPendientes));
        }
        finally
        {
            // Runs even when an API call throws, so the screen never stays stuck in the loading
            // state.
            Cargando = false;
        }
    }

    /// <summary>Cerrar la parte de una persona: la propia o, si es ajena, queda
    /// registrado quién la cerró. El cierre queda fijado.</summary>
    [RelayCommand]
    private async Task CerrarParteAsync(CierreFila fila)
    {
        // This only chooses the wording of the confirmation. The same server call closes the part
        // whether it is mine or someone else's.
        bool esMia = fila.SecUserID == YoId;
        var pregunta = esMia
            ? $"Vas a cerrar TU parte del periodo con {fila.HorasRegistradas:0.00} hrs en {fila.Casos} casos.\n" +
              $"Se toma la foto de tus horas: cualquier cambio posterior quedará marcado para revisión."
            : $"Vas a cerrar la parte de {fila.NombreCompleto} ({fila.HorasRegistradas:0.00} hrs). " +
              $"Quedará registrado que lo cerraste tú.";
        if (!Dialogo.Confirmar(pregunta, "Cerrar parte del periodo"))
            return;

        await App.Api.CerrarParteAsync(Periodo.PeriodoID, fila.SecUserID);
        // A reload follows every change so the close state, the snapshot and the period state come
        // from the server.
        await CargarAsync();
    }

    /// <summary>Reabrir el cierre de una persona (libera el candado): solo el gerente.</summary>
    [RelayCommand]
    private async Task ReabrirCierreAsync(CierreFila fila)
    {
        if (!Dialogo.Confirmar(
                $"¿Reabrir el cierre de {fila.NombreCompleto}? La foto se descarta; al volver a cerrar se toma una nueva.",
                "Reabrir cierre"))
            return;

        await App.Api.ReabrirCierreAsync(Periodo.PeriodoID, fila.SecUserID);
        await CargarAsync();
    }

    /// <summary>Aceptar un cambio posterior al cierre: la foto se actualiza para
    /// que deje de marcarse como pendiente.</summary>
    [RelayCommand]
    private async Task AceptarCambioAsync(CambioPostCierreFila fila)
    {
        // A CierreDetalleID of zero has no snapshot row to update, so it goes to the call that
        // takes the period and the whole row. Any other value updates that detail by its id.
        if (fila.CierreDetalleID == 0)
            await App.Api.AceptarCambioNuevoAsync(Periodo.PeriodoID, fila);
        else
            await App.Api.AceptarCambioAsync(fila.CierreDetalleID);
        await CargarAsync();
    }

    /// <summary>Añadir horas de gestión a un caso del periodo: las horas del analista
    /// se quedan con su caso; estas suben el total que se factura (§2.7).</summary>
    [RelayCommand]
    private async Task AgregarGestionAsync()
    {
        // This throws instead of returning silently, so the user sees the rule. Zero and negative
        // hours are both rejected.
        if (CasoParaGestion is null || HorasParaGestion <= 0)
            throw new ReglaDeNegocioException("Elige el caso y pon horas mayores a cero.");

        await App.Api.AgregarHorasGestionAsync(Periodo.PeriodoID, CasoParaGestion.CasoID, HorasParaGestion, MotivoGestion);
        // The inputs are cleared only after the server accepts the hours, so a failed call keeps
        // them for a retry. The selected case is kept.
        HorasParaGestion = 0;
        MotivoGestion = null;
        await CargarAsync();
    }

    /// <summary>
    /// This removes the hours without asking for confirmation and then reloads the totals.
    /// </summary>
    [RelayCommand]
    private async Task QuitarGestionAsync(HorasGestionFila fila)
    {
        await App.Api.QuitarHorasGestionAsync(fila.HorasGestionID);
        await CargarAsync();
    }

    /// <summary>Consolidar: los casos no cerrados pasan el corte al periodo siguiente.</summary>
    [RelayCommand]
    private async Task ConsolidarAsync()
    {
        // The count comes from the last loaded list, so it can lag behind the server if someone
        // else changed cases since the last reload.
        var siguen = CasosDelPeriodo.Count(c => c.Estado != Estados.Cerrado);
        var pregunta =
            $"Consolidar el periodo:\n\n" +
            $"· {siguen} casos NO cerrados pasarán automáticamente al periodo siguiente\n" +
            $"  (conservan su código; sus horas de este periodo se quedan aquí).\n" +
            $"· Después de consolidar podrás repartir gestión y generar el reporte final.\n\n¿Continuar?";
        if (!Dialogo.Confirmar(pregunta, "Consolidar periodo"))
            return;

        await App.Api.ConsolidarAsync(Periodo.PeriodoID);
        await CargarAsync();
    }

    /// <summary>Marcar facturado: congela el periodo para siempre (gerente).</summary>
    [RelayCommand]
    private async Task FacturarAsync()
    {
        var pregunta =
            $"Marcar FACTURADO congela el periodo PARA SIEMPRE:\n\n" +
            $"· {Totales}\n" +
            $"· No se podrán agregar, mover ni editar horas, casos ni comentarios.\n\n" +
            $"Hazlo solo cuando el reporte ya se envió y la factura salió. ¿Continuar?";
        if (!Dialogo.Confirmar(pregunta, "Marcar facturado"))
            return;

        await App.Api.FacturarAsync(Periodo.PeriodoID);
        await CargarAsync();
    }
}
