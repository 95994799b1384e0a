/*
 * Shows a closing window for one client and an optional period, bound to a view model whose data
 * loads after the window appears.
 */
using System.Windows;
using Lanbedex.Contracts;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

public partial class CierreWindow : Window
{
    private readonly CierreViewModel _vm;
    public CierreWindow(ClienteFila cliente, PeriodoFila? periodo)
    {
        InitializeComponent();
        Services.VeloModal.Enganchar(this);
        _vm = new CierreViewModel(cliente, periodo);
        DataContext = _vm;
        // Loading waits for the Loaded event, so the window is already visible while data arrives.
        Loaded += async (_, _) => await _vm.CargarAsync();
    }
}
