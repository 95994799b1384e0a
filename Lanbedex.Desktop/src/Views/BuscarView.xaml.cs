/*
 * Searches cases from a text box: Enter or the button sends trimmed text of at least three
 * characters to the API, the results fill the grid, and double-clicking a row opens that case in a
 * modal window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

public partial class BuscarView : UserControl
{
    public BuscarView() => InitializeComponent();

    private void CajaTexto_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Buscar_Click(sender, e);
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e)
    {
        var texto = CajaTexto.Text.Trim();
        // "  ab " trims to "ab", which has length 2, so no search is sent.
        if (texto.Length < 3)
        {
            Dialogo.Informar("Escribe al menos 3 caracteres.");
            return;
        }

        Grilla.ItemsSource = await App.Api.BuscarAsync(texto);
    }

    private void Grilla_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grilla.SelectedItem is not Lanbedex.Contracts.BusquedaFila fila) return;

        var ventana = new CasoWindow(fila.CasoID)
        {
            Owner = Window.GetWindow(this),
        };
        ventana.ShowDialog();
    }
}
