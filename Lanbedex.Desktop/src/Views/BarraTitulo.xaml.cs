using System.Windows;
using System.Windows.Controls;

namespace Lanbedex.Desktop.Views;

/// <summary>
/// Los botones de minimizar, maximizar y cerrar que toda ventana de LANBEDEX trae.
/// Se enganchan a su Window cuando la barra aparece en pantalla.
/// </summary>
public partial class BarraTitulo : UserControl
{
    public BarraTitulo()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            var ventana = Window.GetWindow(this);
            // A control not yet inside a window has nothing to hook to, so it stays inert.
            if (ventana == null)
            {
                return;
            }

            // Binding to Title keeps the text current if the window changes its title later.
            TextoTitulo.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title")
            {
                Source = ventana,
            });

            // Also called once now, since a window can open already maximized.
            ventana.StateChanged += (_, _) => ActualizarBotonMax(ventana);
            ActualizarBotonMax(ventana);

            // Sin redimensionamiento no se puede maximizar. Se oculta.
            if (ventana.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
            {
                BotonMax.Visibility = Visibility.Collapsed;
            }
        };
    }

    private void ActualizarBotonMax(Window v)
    {
        // Ya maximizada, el botón muestra el dibujo de restaurar
        BotonMax.Content = v.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    private void Minimizar_Click(object sender, RoutedEventArgs e)
    {
        var v = Window.GetWindow(this);
        if (v != null)
        {
            v.WindowState = WindowState.Minimized;
        }
    }

    private void Maximizar_Click(object sender, RoutedEventArgs e)
    {
        var v = Window.GetWindow(this);
        if (v != null)
        {
            v.WindowState = v.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        }
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) =>
        Window.GetWindow(this)?.Close();
}
