/*
 * Backs the main window, where choosing a client loads that client's periods for the current year,
 * and choosing a period loads its cases. The generated change handlers chain these loads, so
 * setting ClienteSeleccionado is enough to fill periods and then cases. The summary properties are
 * computed from other state, so the code raises their change notices by hand. It also builds the
 * Inicio tab from one API call plus the user's hours for the week. _periodoAConservar is shared
 * between RefrescarClientesAsync and the client change handler.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanbedex.Contracts;

namespace Lanbedex.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private ObservableCollection<ClienteFila> clientes = [];
    [ObservableProperty] private ClienteFila? clienteSeleccionado;

    [ObservableProperty] private ObservableCollection<PeriodoFila> periodos = [];
    [ObservableProperty] private PeriodoFila? periodoSeleccionado;

    [ObservableProperty] private ObservableCollection<CasoFila> casos = [];
    [ObservableProperty] private bool cargando;

    // Al cambiar de cliente el árbol vuelve a elegir "el periodo de hoy";
    // esto es para que RefrescarClientesAsync conserve el que estabas viendo.
    int? _periodoAConservar;
    [ObservableProperty] private string filtroCasos = "";

    /// <summary>
    /// Blank or whitespace filter returns every case. Otherwise a case is kept when any of five
    /// fields contains the text, ignoring case; a null field never matches. The list is recomputed
    /// on every read, and OnCasosChanged and OnFiltroCasosChanged announce it.
    /// </summary>
    public IEnumerable<CasoFila> CasosVista => string.IsNullOrWhiteSpace(FiltroCasos) ? Casos : Casos.Where(c =>
        (c.Codigo?.Contains(FiltroCasos, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (c.Asunto?.Contains(FiltroCasos, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (c.Sistema?.Contains(FiltroCasos, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (c.Asignado?.Contains(FiltroCasos, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (c.Solicitante?.Contains(FiltroCasos, StringComparison.OrdinalIgnoreCase) ?? false));

    public string NombreUsuario => App.Api.Usuario?.NombreCompleto ?? "";
    /// <summary>
    /// Any role other than Gerente shows "Analista", and so does having no user at all.
    /// </summary>
    public string RolUsuario => App.Api.Usuario?.Rol == (byte)Lanbedex.Contracts.RolUsuario.Gerente ? "Gerente" : "Analista";

    // ---------------------------------------------------------------
    // Pestaña Inicio: "qué tengo a mi cargo y qué me toca hoy"
    // ---------------------------------------------------------------
    [ObservableProperty] private ObservableCollection<InicioClienteFila> inicioClientes = [];
    [ObservableProperty] private ObservableCollection<LineaFactura> facturacion = [];
    [ObservableProperty] private ObservableCollection<InicioCasoFila> quietos = [];
    [ObservableProperty] private ObservableCollection<HorasDiaFila> misHoras = [];
    [ObservableProperty] private int misAbiertos;
    [ObservableProperty] private int nuevosSinTocar;
    /// <summary>
    /// Counts raw overdue periods, not the grouped lines. Three periods collapsed into one line
    /// still make the title say "3 periodos".
    /// </summary>
    int _totalFacturacion;

    public string FacturacionTitulo =>
        $"FACTURACIÓN PENDIENTE — {_totalFacturacion} periodo{(_totalFacturacion == 1 ? "" : "s")}";

    public async Task CargarInicioAsync()
    {
        var i = await App.Api.InicioAsync();
        InicioClientes = new(i.Clientes);
        Quietos = new(i.Quietos);
        MisAbiertos = i.Kpis.MisAbiertos;
        NuevosSinTocar = i.Kpis.NuevosSinTocar;
        _totalFacturacion = i.Facturacion.Count;

        // Si un periodo se quedó sin consolidar mucho tiempo, en vez de
        // ametrallar con tres líneas iguales de rojo se resume en una con
        // el número de días del más viejo.
        var lineas = new List<LineaFactura>();
        // Groups by client ID and name together. Example: P4, P5 and P6 overdue by 10, 25 and 40
        // days become one line, "P4–P6 vencidos (el más viejo hace 40 días)", with their hours
        // summed. Its flag is true if any of the three is still Abierto. Two or fewer periods get
        // one line each.
        foreach (var grupo in i.Facturacion.GroupBy(f => (f.ClienteID, f.Cliente)))
        {
            // Sorting by year and then number makes First and Last the oldest and newest in the
            // range. The label shows only the numbers, not the years.
            var de = grupo.OrderBy(f => f.Anio).ThenBy(f => f.Numero).ToList();
            if (de.Count > 2)
            {
                var maxDias = de.Max(f => f.DiasVencido);
                lineas.Add(new(grupo.Key.ClienteID, grupo.Key.Cliente,
                    $"P{de.First().Numero}–P{de.Last().Numero} vencidos (el más viejo hace {maxDias} días)",
                    $"{de.Sum(f => f.Horas):0.00} hrs", de.Any(f => f.Estado == (byte)Lanbedex.Contracts.EstadoPeriodo.Abierto)));
            }
            else
                foreach (var f in de)
                    lineas.Add(new(f.ClienteID, f.Cliente, $"P{f.Numero} venció hace {f.DiasVencido} días · " +
                        (f.Estado == (byte)Lanbedex.Contracts.EstadoPeriodo.Consolidado ? "consolidado" : "abierto"),
                        $"{f.Horas:0.00} hrs", f.Estado == (byte)Lanbedex.Contracts.EstadoPeriodo.Abierto));
        }
        Facturacion = new(lineas);
        // FacturacionTitulo reads a plain field rather than an observable property, so it must be
        // notified explicitly after _totalFacturacion changes.
        OnPropertyChanged(nameof(FacturacionTitulo));

        try
        {
            var hoy = DateTime.Today;
            // Counts back to Monday. Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3) gives
            // 2, and Monday gives 0.
            var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)); // lunes de esta semana
            MisHoras = new(await App.Api.MisHorasAsync(lunes, hoy));
        }
        catch (Exception) { MisHoras = new(); } // el Inicio no se cae por esto
        // TotalSemana and HorasSemanaNum are sums over MisHoras. Replacing the collection does not
        // notify them by itself.
        OnPropertyChanged(nameof(TotalSemana));
        OnPropertyChanged(nameof(HorasSemanaNum));
    }

    [RelayCommand]
    async Task AbrirCasoInicioAsync(InicioCasoFila fila)
    {
        // ShowDialog blocks until the case window closes. The Inicio data is then reloaded so
        // changes made in the window show up.
        var win = new Views.CasoWindow(fila.CasoID, detenerAlAbrir: false)
            { Owner = System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
        await CargarInicioAsync();
    }

    public async Task InicializarAsync()
    {
        Cargando = true;
        try
        {
            var lista = await App.Api.ClientesAsync();
            Clientes = new(lista);
            // Setting the selection fires OnClienteSeleccionadoChanged, which loads that client's
            // periods and, through the period handler, its cases.
            ClienteSeleccionado = Clientes.FirstOrDefault();
        }
        finally { Cargando = false; }
    }

    [RelayCommand]
    public async Task RecargarCasosAsync()
    {
        if (PeriodoSeleccionado is null) return;
        Cargando = true;
        try
        {
            var lista = await App.Api.CasosAsync(PeriodoSeleccionado.PeriodoID);
            // Cases are shown with the highest CasoID first.
            Casos = new(lista.OrderByDescending(c => c.CasoID));
        }
        finally { Cargando = false; }
    }

    // Refrescar el panel izquierdo sin tocar nada del periodo.
    public async Task RefrescarClientesAsync(bool conservarPeriodo = false)
    {
        // Saves the current period ID before reloading. The client change handler then prefers it
        // over today's period and clears it afterwards.
        if (conservarPeriodo) _periodoAConservar = PeriodoSeleccionado?.PeriodoID;
        var idActual = ClienteSeleccionado?.ClienteID;
        var lista = await App.Api.ClientesAsync();
        Clientes = new(lista);
        // Keeps the same client by ID if it is still in the list; otherwise falls back to the
        // first one.
        ClienteSeleccionado = Clientes.FirstOrDefault(c => c.ClienteID == idActual)
                              ?? Clientes.FirstOrDefault();
    }

    public async Task RefrescarPeriodosAsync()
    {
        if (ClienteSeleccionado is null) return;
        var idActual = PeriodoSeleccionado?.PeriodoID;
        var lista = await App.Api.PeriodosAsync(ClienteSeleccionado.ClienteID, DateTime.Now.Year);
        Periodos = new(lista);
        // Unlike the client change handler, this falls back to the last period of the year rather
        // than to the one containing today.
        PeriodoSeleccionado = Periodos.FirstOrDefault(p => p.PeriodoID == idActual)
                              ?? Periodos.LastOrDefault();
    }

    // Mis horas de esta semana (lunes a hoy) para el cartel de la pestaña
    // Inicio.
    public string TotalSemana => $"{MisHoras.Sum(h => h.Horas):0.00} hrs esta semana";
    public string HorasSemanaNum => $"{MisHoras.Sum(h => h.Horas):0.00}";

    public string ResumenPeriodo => PeriodoSeleccionado is null ? "" :
        $"{PeriodoSeleccionado.FechaInicio:dd/MM} – {PeriodoSeleccionado.FechaFin:dd/MM/yyyy}";

    /// <summary>
    /// Gestión hours are appended only when they are positive.
    /// </summary>
    public string ResumenHoras => PeriodoSeleccionado is null ? "" :
        $"{PeriodoSeleccionado.HorasAnalista:0.00} hrs" +
        (PeriodoSeleccionado.HorasGestion > 0 ? $" + {PeriodoSeleccionado.HorasGestion:0.00} gestión" : "");

    // Avance respecto a la meta del periodo, en porcentajes y como ritmo
    // (100 % = el avance va a la par del tiempo transcurrido del periodo).
    public string ResumenMeta
    {
        get
        {
            var p = PeriodoSeleccionado;
            // A null or zero goal gives an empty string, which also avoids dividing by zero.
            if (p is null || p.MetaHoras is null or 0m) return "";
            var avancePct = (double)(p.HorasAnalista / p.MetaHoras.Value * 100);
            // Example: a goal of 80 hrs with 40 done is 50% done. With 25% of the period elapsed,
            // the pace is 50/25×100 = 200%. An elapsed value of 0 gives a pace of 0.
            var ritmoPct = p.TranscurridoPct == 0 ? 0 : avancePct / (double)p.TranscurridoPct * 100;
            return $"meta {p.MetaHoras:0} hrs · {avancePct:0}% avanzado · " +
                   $"{p.TranscurridoPct:0}% del periodo · ritmo {ritmoPct:0}%";
        }
    }

    /// <summary>
    /// A null period, or any state other than Consolidado or Facturado, shows "ABIERTO".
    /// </summary>
    public string EstadoPeriodo => ((EstadoPeriodo?)PeriodoSeleccionado?.Estado) switch
    {
        Lanbedex.Contracts.EstadoPeriodo.Consolidado => "CONSOLIDADO",
        Lanbedex.Contracts.EstadoPeriodo.Facturado => "FACTURADO",
        _ => "ABIERTO"
    };

    [RelayCommand]
    async Task GenerarReporteAsync()
    {
        // Needs both a period and a client, since the file name uses the client code and the
        // period's year and number.
        if (PeriodoSeleccionado is not { } periodo || ClienteSeleccionado is not { } cliente) return;
        Cargando = true;
        try
        {
            var bytes = await App.Api.ReporteXlsxAsync(periodo.PeriodoID);
            // The HHmmss suffix gives each report generated in the same day its own file in the
            // temp folder.
            var ruta = Path.Combine(Path.GetTempPath(),
                $"REPORTE_{cliente.Codigo}_{periodo.Anio}_P{periodo.Numero}_{DateTime.Now:HHmmss}.xlsx");
            await File.WriteAllBytesAsync(ruta, bytes);
            // UseShellExecute opens the file with whatever program the system associates with
            // .xlsx.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        finally { Cargando = false; }
    }

    async partial void OnClienteSeleccionadoChanged(ClienteFila? value)
    {
        if (value is null) return;
        Cargando = true;
        try
        {
            var lista = await App.Api.PeriodosAsync(value.ClienteID, DateTime.Now.Year);
            Periodos = new(lista);
            // Picks the period saved by RefrescarClientesAsync first, then the one whose dates
            // contain today, then the last one.
            PeriodoSeleccionado = Periodos.FirstOrDefault(p => p.PeriodoID == _periodoAConservar)
                                  ?? Periodos.FirstOrDefault(p => DateTime.Today >= p.FechaInicio && DateTime.Today <= p.FechaFin)
                                  ?? Periodos.LastOrDefault();
            // Clearing the saved ID means later client changes go back to choosing today's period.
            _periodoAConservar = null;
        }
        finally { Cargando = false; }
    }

    async partial void OnPeriodoSeleccionadoChanged(PeriodoFila? value)
    {
        OnPropertyChanged(nameof(ResumenPeriodo));
        OnPropertyChanged(nameof(ResumenHoras));
        OnPropertyChanged(nameof(ResumenMeta));
        OnPropertyChanged(nameof(EstadoPeriodo));
        // With no period, the cases list is emptied instead of keeping the previous period's
        // cases.
        if (value is null) Casos = new();
        else await RecargarCasosAsync();
    }

    /// <summary>
    /// CasosVista depends on both Casos and FiltroCasos, so a change to either notifies it.
    /// </summary>
    partial void OnCasosChanged(ObservableCollection<CasoFila> value) => OnPropertyChanged(nameof(CasosVista));
    partial void OnFiltroCasosChanged(string value) => OnPropertyChanged(nameof(CasosVista));
}
