/*
 * A modal dialog that creates a case for the client and period passed to the constructor. The
 * lists of systems, requesters and users are loaded once the window has loaded. The opener may
 * call Precargar first to fill in the subject, description and date. Guardar_Click checks the
 * required fields, sends a CrearCasoRequest through App.Api, stores the new id in CasoCreadoID and
 * closes the dialog with DialogResult true.
 */
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

/// <summary>Alta de un caso en el cliente y el periodo elegidos; desde un correo llega precargado.</summary>
public partial class NuevoCasoWindow : Window
{
    private readonly ClienteFila _cliente;
    private readonly PeriodoFila _periodo;

    /// <summary>El caso creado; null mientras no se guarde.</summary>
    public int? CasoCreadoID { get; private set; }

    public NuevoCasoWindow(ClienteFila cliente, PeriodoFila periodo)
    {
        InitializeComponent();
        VeloModal.Enganchar(this);
        _cliente = cliente;
        _periodo = periodo;
        Titulo.Text = $"{cliente.Nombre} · P{periodo.Numero} {periodo.Anio}";
        // Today is only the default date; Precargar replaces it when the case comes from an email.
        FechaRecepcion.SelectedDate = DateTime.Today;

        Loaded += async (_, _) =>
        {
            // The lists wait for Loaded because they need API calls. Focus moves to the subject
            // field only after they are filled.
            await CargarCombosAsync();
            Asunto.Focus();
        };
    }

    public void Precargar(string asunto, string descripcion, DateTime fecha)
    {
        Asunto.Text = asunto;
        Descripcion.Text = descripcion;
        FechaRecepcion.SelectedDate = fecha;
    }

    /// Solo lo vigente: sistemas y solicitantes activos, y usuarios activos para asignar.
    private async Task CargarCombosAsync()
    {
        Sistema.ItemsSource = (await App.Api.SistemasAsync(_cliente.ClienteID)).Where(s => s.Status == 1).ToList();
        Sistema.SelectedIndex = 0;

        var contactos = (await App.Api.ContactosAsync(_cliente.ClienteID)).Where(c => c.Status == 1).ToList();
        // The placeholder with id 0 means "no requester". Guardar_Click turns 0 into a null
        // ContactoID.
        contactos.Insert(0, new ContactoFila { ContactoID = 0, NombreCompleto = "— (sin solicitante)" });
        Solicitante.ItemsSource = contactos;
        Solicitante.SelectedIndex = 0;

        var usuarios = (await App.Api.UsuariosAsync()).Where(u => u.Status == 1).ToList();
        // The same 0 convention applies here: id 0 becomes a null AsignadoID.
        usuarios.Insert(0, new UsuarioFila { SecUserID = 0, NombreCompleto = "— (sin asignar)" });
        Asignado.ItemsSource = usuarios;
        Asignado.SelectedIndex = 0;
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Asunto.Text))
        { Dialogo.Advertir("El asunto es obligatorio.", "Un momento"); return; }
        if (Sistema.SelectedItem is not SistemaFila sist)
        { Dialogo.Advertir("Elige el sistema.", "Un momento"); return; }
        if (FechaRecepcion.SelectedDate is not { } fecha)
        { Dialogo.Advertir("Elige la fecha de recepción.", "Un momento"); return; }

        int contacto = (Solicitante.SelectedItem as ContactoFila)?.ContactoID ?? 0;
        int asignado = (Asignado.SelectedItem as UsuarioFila)?.SecUserID ?? 0;
        // The first type option maps to 1 and any other maps to 2, which is Tipos.Incidente and
        // gets an INC code. Only the new id is kept from the result.
        var (casoId, _) = await App.Api.CrearCasoAsync(new CrearCasoRequest
        {
            ClienteID = _cliente.ClienteID,
            SistemaID = sist.SistemaID,
            PeriodoID = _periodo.PeriodoID,
            Tipo = (byte)(Tipo.SelectedIndex == 0 ? 1 : 2),
            Asunto = Asunto.Text.Trim(),
            Descripcion = string.IsNullOrWhiteSpace(Descripcion.Text) ? null : Descripcion.Text.Trim(),
            FechaRecepcion = fecha,
            ContactoID = contacto is 0 ? null : contacto,
            AsignadoID = asignado is 0 ? null : asignado,
        });
        CasoCreadoID = casoId;
        // Setting DialogResult closes the modal window, and ShowDialog returns true so the opener
        // can read CasoCreadoID.
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
