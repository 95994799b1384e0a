/*
 * Client catalog screen: it loads client cards through App.Api, and choosing one fills the header
 * chips, the data form and the template panel, enables the tabs and then calls CargarDetalleAsync.
 * CargarDetalleAsync fetches the client's systems, contacts, contracts and current-year periods,
 * fills the grids, counts and summary cards, and puts the three sub-editors back into "new" mode.
 * Each sub-editor keeps its selected row in a field: null means saving creates a row, otherwise it
 * updates that row, and every save ends by reloading the detail. Saving a client reloads the card
 * list and reselects it by ID.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

/// <summary>
/// Catálogo de clientes: tarjetas a la izquierda y, a la derecha, la ficha del
/// cliente en pestañas — Datos · Sistemas · Contactos · Contratos · Periodos.
/// Cada pestaña edita un pedazo y al guardar se recarga la ficha. La plantilla
/// de código se previsualiza token por token y se guarda con "Guardar plantilla".
/// </summary>
public partial class CatalogoView : UserControl
{
    /// <summary>
    /// Client currently shown; null means "new client" mode, in which every sub-editor save returns
    /// early. CargarDetalleAsync compares against it to drop loads that finished after the
    /// selection moved on.
    /// </summary>
    private ClienteFila? _cliente;
    /// <summary>
    /// Row being edited in the Sistemas editor; null means the next save creates a row. The
    /// Contactos and Contratos fields below follow the same rule.
    /// </summary>
    private SistemaFila? _sistema;
    private ContactoFila? _contacto;
    private ContratoFila? _contrato;

    public CatalogoView()
    {
        InitializeComponent();
        // The period year box starts at the current year.
        PerAnio.Text = DateTime.Today.Year.ToString();
    }

    /// <summary>
    /// Passes no preferred ID, so the current client stays selected if it is still in the list, and
    /// otherwise the first card is chosen.
    /// </summary>
    public Task CargarAsync() => CargarClientesAsync();

    private async Task CargarClientesAsync(int? seleccionar = null)
    {
        var clientes = await App.Api.ClientesAsync();
        ListaClientes.ItemsSource = clientes;
        // Selection priority is the requested ID, then the current client's ID, then the first
        // card, and null when the list is empty. For example, after creating client 12, passing
        // seleccionar 12 selects its card.
        ListaClientes.SelectedItem = clientes.FirstOrDefault(c => c.ClienteID == (seleccionar ?? _cliente?.ClienteID))
                                     ?? clientes.FirstOrDefault();
    }

    /// <summary>Tarjeta clicada: cabecera, datos y pestañas del cliente.</summary>
    private async void Cliente_Cambio(object sender, SelectionChangedEventArgs e)
    {
        // Ignores deselection, such as NuevoCliente_Click setting SelectedItem to null, so the
        // blank new-client form is not overwritten.
        if (ListaClientes.SelectedItem is not ClienteFila c) return;
        _cliente = c;

        CabNombre.Text = c.Nombre;
        ChipsCabecera.Visibility = ResumenPanel.Visibility = Visibility.Visible;
        ChipCodigo.Text = c.Codigo;
        // 1 gives Mensual and 2 gives Bimestral; any other value, 3 included, shows as Trimestral.
        ChipPeriodicidad.Text = c.Periodicidad switch { 1 => "Mensual", 2 => "Bimestral", _ => "Trimestral" };
        ChipPlantilla.Text = c.PlantillaCodigo;
        ChipInactivo.Visibility = c.Status == 1 ? Visibility.Collapsed : Visibility.Visible;

        CliCodigo.Text = c.Codigo;
        CliCodigo.IsEnabled = false;   // es la clave natural
        CliNombre.Text = c.Nombre;
        // The combo index is one less than Periodicidad, the reverse of the +1 used when saving,
        // so 3 maps to index 2.
        CliPeriodicidad.SelectedIndex = c.Periodicidad - 1;
        CliDominios.Text = c.DominiosCorreo ?? "";
        CliCarpeta.Text = c.CarpetaRaiz ?? "";
        // Only Status 1 counts as active (index 0); any other value shows as inactive, and saving
        // maps index 0 back to 1 and the rest to 0.
        CliEstado.SelectedIndex = c.Status == 1 ? 0 : 1;
        BotonGuardarCliente.Content = "Guardar cliente";

        PanelPlantilla.Visibility = Visibility.Visible;
        // Changing this text raises Plantilla_Cambio, which refreshes the preview for the selected
        // client.
        CajaPlantilla.Text = c.PlantillaCodigo;

        // These tabs need a saved client, because their saves send its ClienteID.
        TabSistemas.IsEnabled = TabContactos.IsEnabled =
            TabContratos.IsEnabled = TabPeriodos.IsEnabled = true;
        await CargarDetalleAsync();
    }

    private void NuevoCliente_Click(object sender, RoutedEventArgs e)
    {
        // Cleared before the list selection so Cliente_Cambio ignores the deselection,
        // GuardarCliente_Click takes the create path, and any detail load still in flight is
        // discarded.
        _cliente = null;
        ListaClientes.SelectedItem = null;
        CabNombre.Text = "Nuevo cliente";
        ChipsCabecera.Visibility = ResumenPanel.Visibility = Visibility.Collapsed;
        CliCodigo.Text = "";
        CliCodigo.IsEnabled = true;
        CliNombre.Text = "";
        CliDominios.Text = CliCarpeta.Text = "";
        // Index 2 is saved as Periodicidad 3.
        CliPeriodicidad.SelectedIndex = 2;   // trimestral
        CliEstado.SelectedIndex = 0;
        BotonGuardarCliente.Content = "Crear cliente";
        PanelPlantilla.Visibility = Visibility.Collapsed;
        TabsCliente.SelectedIndex = 0;       // pestaña Datos
        TabSistemas.IsEnabled = TabContactos.IsEnabled =
            TabContratos.IsEnabled = TabPeriodos.IsEnabled = false;
        CliCodigo.Focus();
    }

    private async void GuardarCliente_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CliCodigo.Text) || string.IsNullOrWhiteSpace(CliNombre.Text))
        {
            Dialogo.Advertir("El código y el nombre del cliente son obligatorios.", "Un momento");
            return;
        }
        // A new client is sent with ClienteID 0. The template is not edited here: an existing
        // client keeps its own, and a new one gets the default pattern.
        var fila = new ClienteFila
        {
            ClienteID = _cliente?.ClienteID ?? 0,
            Codigo = CliCodigo.Text.Trim(),
            Nombre = CliNombre.Text.Trim(),
            Periodicidad = (byte)(CliPeriodicidad.SelectedIndex + 1),
            PlantillaCodigo = _cliente?.PlantillaCodigo ?? "{TIPO}-{ANIO}-{MES}/{CORR3}",
            DominiosCorreo = Vacio(CliDominios.Text),
            CarpetaRaiz = Vacio(CliCarpeta.Text),
            Status = (byte)(CliEstado.SelectedIndex == 0 ? 1 : 0),
        };
        // Create or update depends only on whether a client was selected. A created client is
        // reselected by the ID the API returns.
        if (_cliente is null)
        {
            var id = await App.Api.CrearClienteAsync(fila);
            Dialogo.Informar($"Cliente {fila.Codigo} creado. Agrégale sistemas, contrato y genera sus periodos.", "Cliente creado");
            await CargarClientesAsync(seleccionar: id);
        }
        else
        {
            await App.Api.ActualizarClienteAsync(fila);
            Dialogo.Informar($"Cliente {fila.Codigo} actualizado.", "Listo");
            await CargarClientesAsync(seleccionar: fila.ClienteID);
        }
    }

    /// <summary>Carga la ficha del cliente: totales de los encabezados de
    /// pestaña, las 4 grillas, las tarjetas-resumen y reinicia los editores
    /// al modo "Nuevo".</summary>
    private async Task CargarDetalleAsync()
    {
        // Keeps the client this load belongs to, for the check after the awaits.
        if (_cliente is not { } cliente) return;

        var sistemas = await App.Api.SistemasAsync(cliente.ClienteID);
        var contactos = await App.Api.ContactosAsync(cliente.ClienteID);
        var contratos = await App.Api.ContratosAsync(cliente.ClienteID);
        // Periods are always fetched for today's year, whatever year is typed in PerAnio.
        var periodos = await App.Api.PeriodosAsync(cliente.ClienteID, DateTime.Today.Year);
        // Si mientras cargaba se eligió otro cliente (o uno nuevo), esta ficha ya no es la suya.
        if (_cliente != cliente) return;

        GrillaSistemas.ItemsSource = sistemas;
        GrillaContactos.ItemsSource = contactos;
        GrillaContratos.ItemsSource = contratos;
        GrillaPeriodos.ItemsSource = periodos;

        CntSistemas.Text = sistemas.Count.ToString();
        CntContactos.Text = contactos.Count.ToString();
        CntContratos.Text = contratos.Count.ToString();
        CntPeriodos.Text = periodos.Count.ToString();

        // The summary cards count only rows with Status 1, while the tab headers above count every
        // row.
        ResSistemas.Text = sistemas.Count(s => s.Status == 1).ToString();
        ResContactos.Text = contactos.Count(c => c.Status == 1).ToString();
        // The current contract is the first active one whose start and end dates both include
        // today. Its hours show with group separators and no decimals.
        var vigente = contratos.FirstOrDefault(c => c.Status == 1 &&
            DateTime.Today >= c.FechaInicio && DateTime.Today <= c.FechaFin);
        ResHoras.Text = vigente is null ? "—" : vigente.HorasAnuales.ToString("N0");
        // The current period is matched by date alone, with no status check.
        var enCurso = periodos.FirstOrDefault(p =>
            DateTime.Today >= p.FechaInicio && DateTime.Today <= p.FechaFin);
        ResPeriodo.Text = enCurso is null ? "—" : $"P{enCurso.Numero}";

        // The clear handlers ignore their arguments, so null is passed. Their grid deselection
        // raises the _Sel handlers, which return at once on a null selection.
        LimpiarSistema_Click(this, null!);
        LimpiarContacto_Click(this, null!);
        LimpiarContrato_Click(this, null!);
    }

    // ---- Sistemas ----
    private void Sistema_Sel(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the grid is deselected, for example by LimpiarSistema_Click.
        if (GrillaSistemas.SelectedItem is not SistemaFila s) return;
        _sistema = s;
        EdSisTitulo.Text = s.Codigo;
        EdSisModo.Text = "EDITANDO — Limpiar para crear uno nuevo";
        SisCodigo.Text = s.Codigo;
        SisNombre.Text = s.Nombre;
        SisColor.Text = s.Color ?? "";
        SisEstado.SelectedIndex = s.Status == 1 ? 0 : 1;
        BotonGuardarSistema.Content = "Guardar cambios";
    }

    private void LimpiarSistema_Click(object sender, RoutedEventArgs e)
    {
        _sistema = null;
        GrillaSistemas.SelectedItem = null;
        EdSisTitulo.Text = "Nuevo sistema";
        EdSisModo.Text = "NUEVO";
        SisCodigo.Text = SisNombre.Text = SisColor.Text = "";
        SisEstado.SelectedIndex = 0;
        BotonGuardarSistema.Content = "Agregar";
    }

    private void Muestra_Click(object sender, RoutedEventArgs e)
    {
        // Color swatches carry their value in Tag, and clicking one copies it into the color box
        // as is.
        if (sender is FrameworkElement f && f.Tag is string hex) SisColor.Text = hex;
    }

    private async void GuardarSistema_Click(object sender, RoutedEventArgs e)
    {
        if (_cliente is null) return;
        if (string.IsNullOrWhiteSpace(SisCodigo.Text) || string.IsNullOrWhiteSpace(SisNombre.Text))
        {
            Dialogo.Advertir("Código y nombre del sistema son obligatorios.", "Un momento");
            return;
        }
        var fila = new SistemaFila
        {
            SistemaID = _sistema?.SistemaID ?? 0,
            ClienteID = _cliente.ClienteID,
            Codigo = SisCodigo.Text.Trim(),
            Nombre = SisNombre.Text.Trim(),
            Color = Vacio(SisColor.Text),
            Status = (byte)(SisEstado.SelectedIndex == 0 ? 1 : 0),
        };
        // A new system gets the client ID as a separate argument. An update sends only the row,
        // which already holds both IDs.
        if (_sistema is null) await App.Api.CrearSistemaAsync(_cliente.ClienteID, fila);
        else await App.Api.ActualizarSistemaAsync(fila);
        // Reloading also puts this editor back into "new" mode, so a second save creates a
        // separate row.
        await CargarDetalleAsync();
    }

    // ---- Contactos ----
    private void Contacto_Sel(object sender, SelectionChangedEventArgs e)
    {
        if (GrillaContactos.SelectedItem is not ContactoFila c) return;
        _contacto = c;
        EdConTitulo.Text = c.NombreCompleto;
        EdConModo.Text = "EDITANDO — Limpiar para crear uno nuevo";
        ConNombre.Text = c.NombreCompleto;
        ConCorreo.Text = c.Correo ?? "";
        ConCargo.Text = c.Cargo ?? "";
        // RolContacto is 1-based and the combo is 0-based, so role 1 maps to index 0.
        ConRol.SelectedIndex = c.RolContacto - 1;
        ConEstado.SelectedIndex = c.Status == 1 ? 0 : 1;
        BotonGuardarContacto.Content = "Guardar cambios";
    }

    private void LimpiarContacto_Click(object sender, RoutedEventArgs e)
    {
        _contacto = null;
        GrillaContactos.SelectedItem = null;
        EdConTitulo.Text = "Nuevo contacto";
        EdConModo.Text = "NUEVO";
        ConNombre.Text = ConCorreo.Text = ConCargo.Text = "";
        ConRol.SelectedIndex = 0;
        ConEstado.SelectedIndex = 0;
        BotonGuardarContacto.Content = "Agregar";
    }

    private async void GuardarContacto_Click(object sender, RoutedEventArgs e)
    {
        if (_cliente is null) return;
        if (string.IsNullOrWhiteSpace(ConNombre.Text))
        {
            Dialogo.Advertir("El nombre del contacto es obligatorio.", "Un momento");
            return;
        }
        var fila = new ContactoFila
        {
            ContactoID = _contacto?.ContactoID ?? 0,
            ClienteID = _cliente.ClienteID,
            NombreCompleto = ConNombre.Text.Trim(),
            Correo = Vacio(ConCorreo.Text),
            Cargo = Vacio(ConCargo.Text),
            RolContacto = (byte)(ConRol.SelectedIndex + 1),
            Status = (byte)(ConEstado.SelectedIndex == 0 ? 1 : 0),
        };
        if (_contacto is null) await App.Api.CrearContactoAsync(_cliente.ClienteID, fila);
        else await App.Api.ActualizarContactoAsync(fila);
        await CargarDetalleAsync();
    }

    // ---- Contratos ----
    private void Contrato_Sel(object sender, SelectionChangedEventArgs e)
    {
        if (GrillaContratos.SelectedItem is not ContratoFila c) return;
        _contrato = c;
        // The title shows the contract's range in day/month/year form.
        EdCtrTitulo.Text = $"{c.FechaInicio:dd/MM/yyyy} — {c.FechaFin:dd/MM/yyyy}";
        EdCtrModo.Text = "EDITANDO — Limpiar para crear uno nuevo";
        CtrInicio.SelectedDate = c.FechaInicio;
        CtrFin.SelectedDate = c.FechaFin;
        // "0.##" shows up to two decimals with no group separator, so 1200.5 shows as "1200.5" and
        // 1200 as "1200".
        CtrHoras.Text = c.HorasAnuales.ToString("0.##");
        CtrTarifa.Text = c.TarifaHora?.ToString("0.##") ?? "";
        CtrReferencia.Text = c.Referencia ?? "";
        CtrEstado.SelectedIndex = c.Status == 1 ? 0 : 1;
        BotonGuardarContrato.Content = "Guardar cambios";
    }

    private void LimpiarContrato_Click(object sender, RoutedEventArgs e)
    {
        _contrato = null;
        GrillaContratos.SelectedItem = null;
        EdCtrTitulo.Text = "Nuevo contrato";
        EdCtrModo.Text = "NUEVO";
        CtrInicio.SelectedDate = CtrFin.SelectedDate = null;
        CtrHoras.Text = CtrTarifa.Text = CtrReferencia.Text = "";
        CtrEstado.SelectedIndex = 0;
        BotonGuardarContrato.Content = "Agregar";
    }

    private async void GuardarContrato_Click(object sender, RoutedEventArgs e)
    {
        if (_cliente is null) return;
        // Both dates are required, and hours must parse as a decimal in the current culture and be
        // above zero; "0" or "abc" stops the save.
        if (CtrInicio.SelectedDate is not { } ini || CtrFin.SelectedDate is not { } fin
            || !decimal.TryParse(CtrHoras.Text, out var horas) || horas <= 0)
        {
            Dialogo.Advertir("Fechas de vigencia y horas anuales son obligatorias.", "Un momento");
            return;
        }
        // The rate is optional: empty or unparsable text is saved as null instead of raising a
        // warning.
        var fila = new ContratoFila
        {
            ContratoID = _contrato?.ContratoID ?? 0,
            ClienteID = _cliente.ClienteID,
            FechaInicio = ini,
            FechaFin = fin,
            HorasAnuales = horas,
            TarifaHora = decimal.TryParse(CtrTarifa.Text, out var tarifa) ? tarifa : null,
            Referencia = Vacio(CtrReferencia.Text),
            Status = (byte)(CtrEstado.SelectedIndex == 0 ? 1 : 0),
        };
        if (_contrato is null) await App.Api.CrearContratoAsync(_cliente.ClienteID, fila);
        else await App.Api.ActualizarContratoAsync(fila);
        await CargarDetalleAsync();
    }

    // ---- Periodos ----
    private async void GenerarPeriodos_Click(object sender, RoutedEventArgs e)
    {
        if (_cliente is not { } cliente) return;
        // Accepts only years 2020 through 2100, inclusive.
        if (!int.TryParse(PerAnio.Text, out var anio) || anio < 2020 || anio > 2100)
        {
            Dialogo.Advertir("Escribe un año válido.", "Un momento");
            return;
        }
        await App.Api.GenerarPeriodosAsync(cliente.ClienteID, anio);
        Dialogo.Informar($"Periodos {anio} de {cliente.Codigo} listos (los existentes se respetaron).", "Periodos generados");
        // The reloaded grid still lists only the current year's periods, so periods made for
        // another year do not show in it.
        await CargarDetalleAsync();
    }

    // ---- Plantilla ----
    private void Plantilla_Cambio(object sender, TextChangedEventArgs e)
    {
        // Builds the preview from today's date and fixed sample values: type RQ and sequence 7,
        // padded by the CORR2–CORR4 tokens to "07", "007" or "0007". With no client, "DEMO" stands
        // in for the code, and unknown tokens stay as typed. The default pattern in month 3 gives
        // "RQ-<year>-03/007".
        var t = DateTime.Today;
        TextoPrevia.Text = CajaPlantilla.Text
            .Replace("{CLIENTE}", _cliente?.Codigo ?? "DEMO")
            .Replace("{TIPO}", "RQ")
            .Replace("{ANIO}", t.Year.ToString())
            .Replace("{AA}", (t.Year % 100).ToString("00"))
            .Replace("{MES}", t.Month.ToString("00"))
            .Replace("{DIA}", t.Day.ToString("00"))
            .Replace("{CORR4}", "0007").Replace("{CORR3}", "007").Replace("{CORR2}", "07").Replace("{CORR}", "7");
    }

    private async void GuardarPlantilla_Click(object sender, RoutedEventArgs e)
    {
        if (_cliente is not { } cliente) return;
        // The trimmed text is saved.
        var plantilla = CajaPlantilla.Text.Trim();
        await App.Api.GuardarPlantillaAsync(cliente.ClienteID, plantilla);
        // The cached client is updated as well, because GuardarCliente_Click sends
        // _cliente.PlantillaCodigo and would otherwise send the old template back.
        cliente.PlantillaCodigo = plantilla;
        ChipPlantilla.Text = plantilla;
        Dialogo.Informar(
            $"Plantilla guardada para {cliente.Codigo}. Los casos nuevos saldrán como {TextoPrevia.Text}; " +
            "los códigos ya emitidos no cambian.", "Plantilla guardada");
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; any other text is trimmed, so "  x " becomes
    /// "x".
    /// </summary>
    private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
