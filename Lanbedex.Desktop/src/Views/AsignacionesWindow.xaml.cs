/*
 * Modal editor for one user's scope: it lists that user's client/system assignments from the API,
 * and its add and remove buttons call the API straight away and then reload the list. The system
 * box is refilled for each chosen client, with an extra first entry meaning all of that client's
 * systems.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

/// <summary>
/// Qué clientes y sistemas atiende un usuario. Sin filas, atiende todos.
/// </summary>
public partial class AsignacionesWindow : Window
{
    private readonly UsuarioFila _usuario;

    public AsignacionesWindow(UsuarioFila usuario)
    {
        InitializeComponent();
        _usuario = usuario;
        Titulo.Text = "Asignaciones de " + usuario.NombreCompleto;

        // Clients are fetched when the window loads, then the current assignments.
        Loaded += async (_, _) =>
        {
            ComboCliente.ItemsSource = await App.Api.ClientesAsync();
            await CargarAsync();
        };
    }

    private async Task CargarAsync()
    {
        var asignaciones = await App.Api.AsignacionesAsync(_usuario.SecUserID);

        Lista.ItemsSource = asignaciones.Select(a => new
        {
            a.AsignacionID,
            Cliente = a.Cliente,
            Sistema = a.Sistema == null ? "· todos los sistemas" : "· " + a.Sistema,
        }).ToList();
    }

    /// <summary>Cambiar de cliente recarga sus sistemas.</summary>
    private async void ComboCliente_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (ComboCliente.SelectedItem is not ClienteFila c)
        {
            return;
        }

        var sistemas = await App.Api.SistemasAsync(c.ClienteID);
        sistemas.Insert(0, new SistemaFila { SistemaID = 0, Codigo = "(todos)" });
        ComboSistema.ItemsSource = sistemas;
        ComboSistema.SelectedIndex = 0;
    }

    private async void Agregar_Click(object sender, RoutedEventArgs e)
    {
        if (ComboCliente.SelectedItem is not ClienteFila c)
        {
            return;
        }
        var sistema = ComboSistema.SelectedItem as SistemaFila;
        int? sistemaId = sistema != null && sistema.SistemaID > 0 ? sistema.SistemaID : null;

        await App.Api.AgregarAsignacionAsync(_usuario.SecUserID, c.ClienteID, sistemaId);
        await CargarAsync();
    }
    
    private async void Quitar_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds one of the anonymous items built in CargarAsync, which is why the id is read
        // through dynamic below.
        if ((sender as FrameworkElement)?.Tag is not { } alcance)
        {
            return;
        }

        // El id llega envuelto en un objeto anónimo
        int asignacionId = (int)((dynamic)alcance).AsignacionID;

        await App.Api.QuitarAsignacionAsync(asignacionId);
        await CargarAsync();
    }
}
