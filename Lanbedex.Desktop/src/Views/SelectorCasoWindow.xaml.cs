/*
 * A modal dialog that searches cases by text. Enter in the text box runs the same search as the
 * button. The trimmed text needs at least 3 characters before the API is called. Choosing a row
 * stores it in Elegido and closes the dialog with DialogResult true.
 */
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

/// <summary>Busca entre los casos visibles para el usuario y devuelve el elegido.</summary>
public partial class SelectorCasoWindow : Window
{
    public BusquedaFila? Elegido { get; private set; }

    public SelectorCasoWindow()
    {
        InitializeComponent();
        VeloModal.Enganchar(this);
        Loaded += (_, _) => CajaTexto.Focus();
    }

    private void CajaTexto_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Buscar_Click(sender, e);
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e)
    {
        var texto = CajaTexto.Text.Trim();
        if (texto.Length < 3)
        {
            Dialogo.Informar("Escribe al menos 3 caracteres.");
            return;
        }
        Lista.ItemsSource = await App.Api.BuscarAsync(texto, visibles: true);
    }

    private void Elegir_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, the click does nothing and the dialog stays open.
        if (Lista.SelectedItem is not BusquedaFila fila) return;
        Elegido = fila;
        DialogResult = true;
    }
}
