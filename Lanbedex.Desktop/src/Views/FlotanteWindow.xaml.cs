/*
 * Shows a small window bound to the shared timer service, placed near the work area's bottom-right
 * corner, from which the user can drag it, pause or resume the current case's timer, open that
 * case, or hide it.
 */
using System.Windows;
using System.Windows.Input;
using Lanbedex.Desktop.Services;

namespace Lanbedex.Desktop.Views;

/// <summary>
/// Mini-ventana pequeña y siempre visible con el contador del caso en curso.
/// </summary>
public partial class FlotanteWindow : Window
{
    public FlotanteWindow()
    {
        InitializeComponent();
        DataContext = TimerService.Instancia;
        var area = SystemParameters.WorkArea;
        // Sits 24 units in from the corner, e.g. a work area right edge of 1920 and Width 200 give
        // Left 1696.
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 24;
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Pausar_Click(object sender, RoutedEventArgs e)
    {
        var ts = TimerService.Instancia;
        // Does nothing when no case is loaded.
        if (ts.CasoId is { } id)
            ts.IniciarPausar(id, ts.CasoCodigo, ts.CasoAsunto);
    }

    private void Registrar_Click(object sender, RoutedEventArgs e)
    {
        if (TimerService.Instancia.CasoId is not { } id) return;
        var w = new CasoWindow(id, detenerAlAbrir: true);
        w.Show();
        w.Activate();
    }

    /// <summary>
    /// Hiding keeps the window reusable, since a closed WPF window cannot be shown again.
    /// </summary>
    private void Cerrar_Click(object sender, RoutedEventArgs e) => Hide();
}
