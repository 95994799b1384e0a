using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Lanbedex.Contracts;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

public partial class CasoWindow : Window
{
    private readonly CasoViewModel _vm;

    public CasoWindow(int casoId, bool detenerAlAbrir = false)
    {
        InitializeComponent();

        // Margen propio cuando la ventana está maximizada.
        StateChanged += (_, _) => RaizVentana.Margin = WindowState == WindowState.Maximized
            ? new Thickness(7)
            : new Thickness(0);
        // Capping the size to the primary screen's maximized area keeps a maximized window within
        // the work area.
        MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;

        Services.VeloModal.Enganchar(this);

        _vm = new CasoViewModel(casoId);
        // "Registrar actividad" abre el formulario directamente.
        _vm.PropertyChanged += (_, e) =>
        {
            // Only the change to true opens the form; resetting Registrando to false does not
            // reopen it.
            if (e.PropertyName == nameof(_vm.Registrando) && _vm.Registrando)
                new ActividadWindow(_vm) { Owner = this }.ShowDialog();
        };
        DataContext = _vm;
        Closed += (_, _) => _vm.Soltar();

        Loaded += async (_, _) =>
        {
            // Stopping the timer waits for the load so the command acts on the loaded case.
            await _vm.CargarAsync();
            Title = $"{_vm.Caso?.Codigo} — {_vm.Caso?.Asunto}";
            // Si así se pidió, el cronómetro se detiene al abrirlo.
            if (detenerAlAbrir)
                _vm.DetenerCommand.Execute(null);
        };
    }

    // Corrigen los datos del caso. Si hubo cambios, el caso se vuelve a traer
    // para que los permisos y la pantalla reflejen exactamente lo que quedó
    // guardado.
    private async void EditarDatos_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Caso is not { } caso) return;

        var ventana = new EditarCasoWindow(caso, _vm.PeriodosDelCliente) { Owner = this };
        if (ventana.ShowDialog() == true)
        {
            await _vm.CargarAsync();
            Title = $"{_vm.Caso?.Codigo} — {_vm.Caso?.Asunto}";
        }
    }

    // El cambio de estado se guarda al elegirlo del combo (igual que se haría
    // con "Guardar los datos del caso", pero sin obligar a ese paso).
    private async void ComboEstado_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards skip saves triggered while the window is loading or the combo is being filled
        // from data.
        if (!IsLoaded || _vm.Cargando || _vm.Caso is null) return;
        await App.Api.ActualizarCasoAsync(_vm.Caso);
    }

    // Abre en el explorador la carpeta que guarda los archivos de este caso.
    private void AbrirCarpeta_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Caso is not { } caso) return;

        // Null parts become empty so Combine does not throw; the missing folder is then reported
        // below.
        var ruta = Path.Combine(caso.CarpetaRaiz ?? "", caso.CarpetaRuta ?? "");
        if (string.IsNullOrWhiteSpace(caso.CarpetaRuta) || !Directory.Exists(ruta))
        {
            Services.Dialogo.Informar("El caso no tiene carpeta registrada o la ruta no existe.");
            return;
        }

        Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
    }
}
