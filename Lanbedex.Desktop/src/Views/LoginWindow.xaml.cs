using System.IO;
using System.Windows;
using System.Windows.Input;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

public partial class LoginWindow : Window
{
    private static readonly string RutaUltimoUsuario = Path.Combine(App.CarpetaDatos, "ultimo-usuario.txt");

    private bool _entro;

    public LoginWindow()
    {
        InitializeComponent();
        // Recuerda el último usuario con el que se entró
        try
        {
            // Any read failure is swallowed so that a bad file never stops the login.
            if (File.Exists(RutaUltimoUsuario))
                CajaLogin.Text = File.ReadAllText(RutaUltimoUsuario).Trim();
        }
        catch { /* No bloquea el login */ }
        // Foco al entrar: si ya hay usuario, va a la clave; si no, al usuario
        Loaded += async (_, _) =>
        {
            // The focus is set before the server check, so typing is not held up by the network.
            if (CajaLogin.Text.Length > 0) CajaClave.Focus(); else CajaLogin.Focus();
            bool arriba = await App.Api.HayServidorAsync();
            TextoServidor.Text = arriba ? "Conectado al servidor" : "⚠ Sin conexión con el servidor";
        };
        // Si se cierra sin haber iniciado sesión, termina la aplicación
        Closed += (_, _) => { if (!_entro) Application.Current.Shutdown(); };
    }

    // La clave que se usa: la oculta o la visible, según el ojo
    private string Clave => BotonOjo.IsChecked == true ? CajaClaveVisible.Text : CajaClave.Password;

    // Ojo: mostrar/ocultar la clave
    private void Ojo_Checked(object sender, RoutedEventArgs e)
    {
        // The text is copied each way on toggle, so both boxes hold the same password whichever is
        // shown.
        CajaClaveVisible.Text = CajaClave.Password;
        CajaClaveVisible.Visibility = Visibility.Visible;
        CajaClave.Visibility = Visibility.Collapsed;
        CajaClaveVisible.Focus();
        CajaClaveVisible.CaretIndex = CajaClaveVisible.Text.Length;
    }

    private void Ojo_Unchecked(object sender, RoutedEventArgs e)
    {
        CajaClave.Password = CajaClaveVisible.Text;
        CajaClave.Visibility = Visibility.Visible;
        CajaClaveVisible.Visibility = Visibility.Collapsed;
        CajaClave.Focus();
    }

    private void Ventana_Arrastrar(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();

    private void CajaClave_KeyDown(object sender, KeyEventArgs e)
    {
        // The Enter key goes through the same path as the button, including its disable and
        // restore; while a login is pending the disabled button also stops the key.
        if (e.Key == Key.Enter && BotonEntrar.IsEnabled) Entrar_Click(sender, e);
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        TextoError.Visibility = Visibility.Collapsed;
        // Disabling the button stops a second login from starting while one is pending.
        BotonEntrar.IsEnabled = false;
        BotonEntrar.Content = "Entrando…";
        try
        {
            var ok = await App.Api.LoginAsync(CajaLogin.Text.Trim(), Clave);
            if (!ok)
            {
                TextoError.Text = "Usuario o contraseña incorrectos.";
                TextoError.Visibility = Visibility.Visible;
                return;
            }
            // Recuerda el usuario para la próxima vez
            try
            {
                // The data folder may not exist on first run, and WriteAllText does not create it.
                Directory.CreateDirectory(Path.GetDirectoryName(RutaUltimoUsuario)!);
                File.WriteAllText(RutaUltimoUsuario, CajaLogin.Text.Trim());
            }
            catch { /* No bloquea el acceso */ }

            // The flag is set before Close so that the Closed handler does not shut the
            // application down.
            _entro = true;
            new MainWindow().Show();
            Close();
        }
        catch (Exception ex)
        {
            TextoError.Text = "No se pudo conectar con el servidor.\n" + ex.Message;
            TextoError.Visibility = Visibility.Visible;
        }
        finally
        {
            BotonEntrar.IsEnabled = true;
            BotonEntrar.Content = "Entrar";
        }
    }
}
