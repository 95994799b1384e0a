/*
 * A WPF dialog that creates a user or edits one, depending on whether the constructor receives a
 * row, which is kept in _usuario and fixes the mode for the window's lifetime. The constructor
 * fills and shows controls for that mode. Guardar_Click validates, then calls the create or update
 * API and closes with DialogResult true. In edit mode a second handler resets the password with a
 * temporary key.
 */
using System.Windows;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

public partial class UsuarioWindow : Window
{
    // Si es null, la ventana crea uno nuevo. Si trae datos, edita.
    private readonly UsuarioFila? _usuario;

    public UsuarioWindow(UsuarioFila? usuario = null)
    {
        InitializeComponent();
        VeloModal.Enganchar(this);
        _usuario = usuario;

        if (usuario is null)
        {
            Titulo.Text = "Nuevo usuario";
            Modo.Text = "NUEVO USUARIO";
            ZonaRiesgo.Visibility = Visibility.Collapsed;
            BotonGuardar.Content = "Crear usuario";
            // Focus is requested on Loaded because the controls cannot take focus before the
            // window is shown.
            Loaded += (_, _) => Nombre.Focus();
        }
        else
        {
            Titulo.Text = usuario.NombreCompleto;
            Modo.Text = "EDITANDO USUARIO";
            Nombre.Text = usuario.NombreCompleto;
            Login.Text = usuario.Login;
            Login.IsEnabled = false;   // el login es la clave de acceso, no se cambia

            // Rol index 0 means manager; saving maps index 0 back to 1 and any other index to 2.
            Rol.SelectedIndex = usuario.Rol == (byte)RolUsuario.Gerente ? 0 : 1;
            Correo.Text = usuario.Correo ?? "";
            // Status 1 selects index 0 and any other value selects index 1, so saving writes 1 or
            // 0.
            Estado.SelectedIndex = usuario.Status == 1 ? 0 : 1;

            // Al editar no se captura clave nueva aquí: hay sección aparte para eso.
            PanelClaveInicial.Visibility = Visibility.Collapsed;
            ZonaRiesgo.Visibility = Visibility.Visible;

            Loaded += (_, _) => Nombre.Focus();
        }
    }

    /// <summary>Crear o guardar cambios de perfil.</summary>
    private async void Guardar_Click(object? sender, RoutedEventArgs e)
    {
        // In edit mode Login is disabled but already holds the stored login, so only the name can
        // fail this check.
        if (string.IsNullOrWhiteSpace(Nombre.Text) || string.IsNullOrWhiteSpace(Login.Text))
        {
            Dialogo.Advertir("Nombre y login son obligatorios.", "Un momento");
            return;
        }

        // The initial key is trimmed before its length is checked, so "  abc12 " counts as 5
        // characters and is rejected.
        if (_usuario is null)
        {
            // Alta
            if (ClaveInicial.Text.Trim().Length < 6)
            {
                Dialogo.Advertir("La clave inicial debe tener al menos 6 caracteres.", "Un momento");
                return;
            }

            // If this call throws, the method stops here and DialogResult is never set, so the
            // window stays open.
            await App.Api.CrearUsuarioAsync(new CrearUsuarioRequest
            {
                Login = Login.Text.Trim(),
                NombreCompleto = Nombre.Text.Trim(),
                Correo = string.IsNullOrWhiteSpace(Correo.Text) ? null : Correo.Text.Trim(),
                Clave = ClaveInicial.Text.Trim(),
                Rol = (byte)(Rol.SelectedIndex == 0 ? 1 : 2)
            });
            Dialogo.Informar($"Usuario {Login.Text.Trim()} creado. Pídele que cambie su clave al entrar.",
                "Usuario creado");
        }
        else
        {
            // Edición de perfil (no toca la clave aquí)
            await App.Api.ActualizarUsuarioAsync(new UsuarioFila
            {
                SecUserID = _usuario.SecUserID,
                Login = _usuario.Login,
                NombreCompleto = Nombre.Text.Trim(),
                Correo = string.IsNullOrWhiteSpace(Correo.Text) ? null : Correo.Text.Trim(),
                Rol = (byte)(Rol.SelectedIndex == 0 ? 1 : 2),
                Status = (byte)(Estado.SelectedIndex == 0 ? 1 : 0)
            });
        }

        // This is reached only after the awaited call succeeds. Setting it closes the dialog and
        // tells the caller to refresh.
        DialogResult = true;
    }

    /// <summary>Resetea la contraseña dando una clave temporal.</summary>
    private async void ResetearClave_Click(object sender, RoutedEventArgs e)
    {
        // The reset button sits in ZonaRiesgo, which is collapsed when creating, so this guard
        // only covers an unexpected call.
        if (_usuario is null) return;

        var clave = ClaveTemporal.Text.Trim();
        if (clave.Length < 6)
        {
            Dialogo.Advertir("Escribe la clave temporal (mínimo 6 caracteres) en el campo de al lado.",
                "Un momento");
            return;
        }
        // The length check runs first, so the user is asked to confirm only a valid key.
        if (!Dialogo.Confirmar($"Asignar una clave temporal a {_usuario.NombreCompleto}. Su clave actual " +
                               "dejará de funcionar. ¿Continuar?", "Resetear contraseña"))
            return;

        // ClaveActual vacía = reset administrativo (no se pide la vieja)
        await App.Api.CambiarClaveAsync(new CambiarClaveRequest
        {
            SecUserID = _usuario.SecUserID,
            ClaveActual = "",
            ClaveNueva = clave
        });

        // The field is cleared only after the change succeeds, so a failure leaves the typed key
        // in place.
        ClaveTemporal.Text = "";
        Dialogo.Informar($"Contraseña reseteada. Entrégale la clave temporal a " +
                         $"{_usuario.NombreCompleto} por un canal seguro.", "Contraseña reseteada");
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
