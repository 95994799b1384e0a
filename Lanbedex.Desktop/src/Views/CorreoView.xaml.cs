/*
 * A paged list bound to its own view model: the host starts the load by passing in the main view
 * model, and scrolling near the bottom fetches the next page.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

public partial class CorreoView : UserControl
{
    private readonly CorreoViewModel _vm = new();

    public CorreoView()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    public Task CargarAsync(MainViewModel principal) => _vm.CargarAsync(principal);

    /// Scroll infinito: al llegar al final de la lista cargamos la siguiente página.
    private async void Lista_Scroll(object sender, ScrollChangedEventArgs e)
    {
        if (!_vm.HayMasPaginas || _vm.Cargando) return;
        // Fires only when content overflows the viewport and the offset is within 60 units of the
        // end; with extent 1000 and viewport 400, that means an offset of 540 or more.
        if (e.ExtentHeight > e.ViewportHeight
            && e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 60)
            await _vm.CargarMasCommand.ExecuteAsync(null);
    }
}
