using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanbedex.Contracts;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

/// <summary>Pantalla de Inicio: muestra el panel del gerente o el del analista según el rol.</summary>
public partial class InicioView : UserControl
{
    public InicioView()
    {
        InitializeComponent();
        // Only the manager role gets the manager panel; any other role, or no user, gets the analyst
        // panel.
        bool gerente = App.Api.Usuario?.Rol == (byte)RolUsuario.Gerente;
        PanelGerente.Visibility = gerente ? Visibility.Visible : Visibility.Collapsed;
        PanelAnalista.Visibility = gerente ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The DataContext must be a MainViewModel; any other value makes this cast throw.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext;

    // Clic en la fila de un cliente → vista de Casos con ese cliente.
    private void Cliente_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: InicioClienteFila fila })
            IrACasos(fila.ClienteID);
    }

    // Facturación: clic en la línea → vista de Casos con ese cliente.
    private void Factura_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LineaFactura linea })
            IrACasos(linea.ClienteID);
    }

    private void IrACasos(int clienteId)
    {
        // If the client is not in the list, the current selection is kept instead of being cleared
        // to null.
        Vm.ClienteSeleccionado = Vm.Clientes.FirstOrDefault(c => c.ClienteID == clienteId)
                                 ?? Vm.ClienteSeleccionado;
        // Checking the navigation button is what switches to the Cases view, so the client is
        // selected first.
        if (Window.GetWindow(this) is MainWindow main) main.NavCasos.IsChecked = true;
    }
}
