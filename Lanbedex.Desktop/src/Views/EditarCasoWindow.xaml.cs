/*
 * Edits an existing case. The constructor fills the fields and the period list from the case, and
 * the Loaded handler fetches systems, requesters and users to fill the combos. Saving validates,
 * asks before a period move, sends the update and then the move. Description, state and folder
 * path are copied unchanged from the original case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

public partial class EditarCasoWindow : Window
{
    private readonly CasoDetalle _caso;
    private readonly List<PeriodoFila> _periodos;

    public EditarCasoWindow(CasoDetalle caso, IEnumerable<PeriodoFila> periodos)
    {
        InitializeComponent();
        VeloModal.Enganchar(this);
        _caso = caso;
        _periodos = periodos.ToList();
        Titulo.Text = caso.Codigo;
        Asunto.Text = caso.Asunto;
        // Case type 1 selects the first entry; any other value selects the second.
        Tipo.SelectedIndex = caso.Tipo == 1 ? 0 : 1;
        FechaRecepcion.SelectedDate = caso.FechaRecepcion;

        // Periodo: fijo el del caso; el combo lleva todos para poder moverlo.
        Periodo.ItemsSource = _periodos;
        // If the case's period is not in the list, nothing is selected, and saving then makes no
        // move.
        Periodo.SelectedItem = _periodos.FirstOrDefault(p => p.PeriodoID == caso.PeriodoID);

        // The combos are filled only after the window loads, and the subject box gets focus once
        // all three API calls finish.
        Loaded += async (_, _) =>
        {
            await CargarCombosAsync();
            Asunto.Focus();
        };
    }

    /// Sistemas activos + el del caso (aunque esté inactivo), solicitantes vigentes +
    /// el del caso, y asignables + el del caso. Solo un dato vivo del caso le legitima
    /// aparecer fuera del grupo vigente — como en el alta.
    private async Task CargarCombosAsync()
    {
        var sistemas = (await App.Api.SistemasAsync(_caso.ClienteID))
            .Where(s => s.Status == 1 || s.SistemaID == _caso.SistemaID).ToList();
        Sistema.ItemsSource = sistemas;
        Sistema.SelectedItem = sistemas.FirstOrDefault(s => s.SistemaID == _caso.SistemaID);

        var contactos = (await App.Api.ContactosAsync(_caso.ClienteID))
            .Where(c => c.Status == 1 || c.ContactoID == _caso.ContactoID).ToList();
        // A placeholder with ID 0 stands for "no requester". It is inserted first, so a null
        // ContactoID maps to it through ?? 0.
        contactos.Insert(0, new ContactoFila { ContactoID = 0, NombreCompleto = "— (sin solicitante)" });
        Solicitante.ItemsSource = contactos;
        Solicitante.SelectedItem = contactos.First(c => c.ContactoID == (_caso.ContactoID ?? 0));

        var usuarios = (await App.Api.UsuariosAsync())
            .Where(u => u.Status == 1 || u.SecUserID == _caso.AsignadoID).ToList();
        // The assignee uses the same scheme: ID 0 means unassigned.
        usuarios.Insert(0, new UsuarioFila { SecUserID = 0, NombreCompleto = "— (sin asignar)" });
        Asignado.ItemsSource = usuarios;
        Asignado.SelectedItem = usuarios.First(u => u.SecUserID == (_caso.AsignadoID ?? 0));
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // Each check warns and returns before any API call, so nothing is saved when a required
        // field is missing.
        if (string.IsNullOrWhiteSpace(Asunto.Text))
        { Dialogo.Advertir("El asunto es obligatorio.", "Un momento"); return; }
        if (Sistema.SelectedItem is not SistemaFila sist)
        { Dialogo.Advertir("Elige el sistema.", "Un momento"); return; }
        if (FechaRecepcion.SelectedDate is not { } fecha)
        { Dialogo.Advertir("Elige la fecha de recepción.", "Un momento"); return; }

        // ¿Mover de periodo? Pregunta previa — mover con la actividad ya trabajada
        // en el periodo actual es una acción con consecuencias visibles.
        var nuevoPeriodo = Periodo.SelectedItem as PeriodoFila;
        // A move happens only when a period is selected and it differs from the current one.
        // Declining the confirmation cancels the whole save, including the field changes.
        bool mueve = nuevoPeriodo is not null && nuevoPeriodo.PeriodoID != _caso.PeriodoID;
        if (mueve && !Dialogo.Confirmar(
            $"Además de guardar los cambios, {_caso.Codigo} se moverá al periodo " +
            $"{nuevoPeriodo!.Numero} de {nuevoPeriodo.Anio}. Sus actividades del periodo " +
            $"actual viajan con él y el traspaso queda registrado. ¿Continuar?",
            "Mover de periodo")) return;

        // A missing selection falls back to 0, and 0 is then sent as null, which matches the
        // placeholders.
        int contacto = (Solicitante.SelectedItem as ContactoFila)?.ContactoID ?? 0;
        int asignado = (Asignado.SelectedItem as UsuarioFila)?.SecUserID ?? 0;
        await App.Api.ActualizarCasoAsync(new CasoDetalle
        {
            CasoID = _caso.CasoID,
            SistemaID = sist.SistemaID,
            Tipo = (byte)(Tipo.SelectedIndex == 0 ? 1 : 2),
            Asunto = Asunto.Text.Trim(),
            Descripcion = _caso.Descripcion,
            Estado = _caso.Estado,
            FechaRecepcion = fecha,
            ContactoID = contacto is 0 ? null : contacto,
            AsignadoID = asignado is 0 ? null : asignado,
            CarpetaRuta = _caso.CarpetaRuta,
        });
        // The move is a second call that runs after the update. It is skipped when no move was
        // confirmed.
        if (mueve)
            await App.Api.MoverCasoAsync(_caso.CasoID, nuevoPeriodo!.PeriodoID);
        // Setting DialogResult closes the dialog and reports success to the caller.
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
