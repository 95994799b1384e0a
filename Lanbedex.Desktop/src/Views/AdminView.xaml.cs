/*
 * Users-and-assignments maintenance screen: CargarAsync pulls the user list and then each user's
 * assignments, wrapping every pair in a VistaUsuario that the grid binds to for initials, role
 * colors and a readable scope. Row buttons and double-click open UsuarioWindow or
 * AsignacionesWindow as modal dialogs owned by the host window, limited to the manager role, and
 * reload the grid afterwards. The lower section changes the signed-in user's own password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

/// <summary>
/// Mantenimiento — usuarios y asignaciones.
/// </summary>
public partial class AdminView : UserControl
{
    public AdminView()
    {
        InitializeComponent();
        // Only the manager sees the new-user button; the row handlers check the role again on each
        // click.
        BotonNuevoUsuario.Visibility =
            App.Api.Usuario?.Rol == (byte)RolUsuario.Gerente ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Assignment requests are awaited one after another, so load time grows with the number of
    /// users; the grid source is replaced only after all of them have answered.
    /// </summary>
    public async Task CargarAsync()
    {
        // Un viaje por usuario para su alcance.
        var usuarios = await App.Api.UsuariosAsync();
        var filas = new List<VistaUsuario>();

        foreach (var u in usuarios)
        {
            var asignaciones = await App.Api.AsignacionesAsync(u.SecUserID);
            filas.Add(new VistaUsuario(u, asignaciones));
        }

        GrillaUsuarios.ItemsSource = filas;
        // Only rows with Status 1 are counted: five users with two at Status 0 show 3.
        CntUsuarios.Text = filas.Count(f => f.Status == 1).ToString();
    }

    private async void NuevoUsuario_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the user window empty for a new user; the grid reloads only when the
        // dialog returns true.
        var ventana = new UsuarioWindow(null) { Owner = Window.GetWindow(this) };
        if (ventana.ShowDialog() == true)
        {
            await CargarAsync();
        }
    }

    /// <summary>El botón de la fila abre la ficha del usuario.</summary>
    private async void EditarUsuario_Click(object sender, RoutedEventArgs e)
    {
        if (App.Api.Usuario?.Rol != (byte)RolUsuario.Gerente)
        {
            Dialogo.Informar("Solo el gerente edita usuarios.", "Listo");
            return;
        }
        // Each row's button carries its VistaUsuario in Tag; anything else ends the handler
        // quietly.
        if ((sender as FrameworkElement)?.Tag is not VistaUsuario fila)
        {
            return;
        }

        var ventana = new UsuarioWindow(fila.Usuario) { Owner = Window.GetWindow(this) };
        if (ventana.ShowDialog() == true)
        {
            await CargarAsync();
        }
    }

    private async void EditarUsuario_DobleClick(object sender, MouseButtonEventArgs e)
    {
        // Unlike the row button, a double-click from a non-manager or with no selected row does
        // nothing and shows no message.
        if (App.Api.Usuario?.Rol != (byte)RolUsuario.Gerente ||
            GrillaUsuarios.SelectedItem is not VistaUsuario fila)
        {
            return;
        }

        var ventana = new UsuarioWindow(fila.Usuario) { Owner = Window.GetWindow(this) };
        if (ventana.ShowDialog() == true)
        {
            await CargarAsync();
        }
    }

    private async void Asignaciones_Click(object sender, RoutedEventArgs e)
    {
        if (App.Api.Usuario?.Rol != (byte)RolUsuario.Gerente)
        {
            Dialogo.Informar("Solo el gerente administra asignaciones.", "Listo");
            return;
        }
        if ((sender as FrameworkElement)?.Tag is not VistaUsuario fila)
        {
            return;
        }

        var ventana = new AsignacionesWindow(fila.Usuario) { Owner = Window.GetWindow(this) };
        // The grid reloads whatever the dialog returns, because the assignments window saves each
        // add or remove as it happens.
        ventana.ShowDialog();
        await CargarAsync();
    }

    private async void CambiarClave_Click(object sender, RoutedEventArgs e)
    {
        // Only the two new-password boxes are compared here; the current password is just passed
        // along.
        if (ClaveNueva.Password != ClaveNueva2.Password)
        {
            Dialogo.Advertir("Las claves nuevas no coinciden.", "Un momento");
            return;
        }

        // Usuario! assumes someone is signed in. The boxes are cleared and the message shown only
        // if this call completes without throwing.
        await App.Api.CambiarClaveAsync(new CambiarClaveRequest
        {
            SecUserID = App.Api.Usuario!.SecUserID,
            ClaveActual = ClaveActual.Password,
            ClaveNueva = ClaveNueva.Password,
        });

        ClaveActual.Clear();
        ClaveNueva.Clear();
        ClaveNueva2.Clear();
        Dialogo.Informar("Contraseña cambiada.", "Listo");
    }
}

/// <summary>
/// La fila ya con su alcance resuelto.
/// </summary>
public sealed class VistaUsuario
{
    public VistaUsuario(UsuarioFila u, List<AsignacionFila> asignaciones)
    {
        Usuario = u;

        // Dos iniciales: nombre y apellido.
        var piezas = u.NombreCompleto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Initials take the first letter of the first two words, so "Ana María Pérez" gives "AM"
        // and a one-word name like "Admin" gives "A"; RemoveEmptyEntries keeps doubled spaces from
        // producing empty pieces.
        Iniciales = piezas.Length >= 2
            ? $"{piezas[0][0]}{piezas[1][0]}"
            : u.NombreCompleto.Substring(0, 1);

        // No assignments means the user covers all clients; otherwise each becomes the client name
        // plus " / system" when one is set, e.g. ClienteA with no system and ClienteB with ERP
        // gives "ClienteA, ClienteB / ERP".
        Alcance = asignaciones.Count == 0
            ? "Todos los clientes"
            : string.Join(", ", asignaciones.Select(a =>
                a.Sistema == null ? a.Cliente : a.Cliente + " / " + a.Sistema));
    }

    public UsuarioFila Usuario { get; }
    public string Iniciales { get; }
    public string Alcance { get; }

    public string Nombre => Usuario.NombreCompleto;
    public string Sub =>
        string.IsNullOrWhiteSpace(Usuario.Correo)
            ? Usuario.Login : Usuario.Login + " · " + Usuario.Correo;
    public byte Status => Usuario.Status;

    public string RolTexto => Usuario.Rol == (byte)RolUsuario.Gerente ? "Gerente" : "Analista";

    /// <summary>
    /// Each read builds a new brush; Gerente gets the magenta set and every other role, also
    /// labelled Analista above, the cyan set.
    /// </summary>
    public Brush ColorRol => Usuario.Rol == (byte)RolUsuario.Gerente
        ? new SolidColorBrush(Color.FromRgb(217, 20, 121))
        : new SolidColorBrush(Color.FromRgb(15, 183, 228));

    public Brush RolFondo => Usuario.Rol == (byte)RolUsuario.Gerente
        ? new SolidColorBrush(Color.FromRgb(253, 231, 241))
        : new SolidColorBrush(Color.FromRgb(223, 246, 253));

    public Brush RolTinta => Usuario.Rol == (byte)RolUsuario.Gerente
        ? new SolidColorBrush(Color.FromRgb(217, 20, 121))
        : new SolidColorBrush(Color.FromRgb(11, 127, 163));
}
