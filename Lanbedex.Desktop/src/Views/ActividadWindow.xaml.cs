/*
 * Activity dialog for a CasoViewModel: it closes itself once the view model's Registrando flag
 * turns false, detaches from the view model when closed, and focuses CajaQueHiciste on load.
 */
using System.ComponentModel;
using System.Windows;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

public partial class ActividadWindow : Window
{
    private readonly CasoViewModel _vm;

    public ActividadWindow(CasoViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Services.VeloModal.Enganchar(this);

        vm.PropertyChanged += AlCambiar;
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= AlCambiar;
            // Closing by hand while still recording cancels the activity; a close started by
            // AlCambiar skips this, because Registrando is already false by then.
            if (vm.Registrando)
            {
                vm.CancelarActividadCommand.Execute(null);
            }
        };

        Loaded += (_, _) => CajaQueHiciste.Focus();
    }

    /// <summary>Si la actividad se guardó, la ventana se cierra sola.</summary>
    private void AlCambiar(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CasoViewModel.Registrando) && !_vm.Registrando)
        {
            Close();
        }
    }
}
