using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanbedex.Desktop.Views;

/// Ventana de diálogo propia de Lanbedex, con el estilo del panel (tarjeta, sombra y
/// cristal). Reemplaza al MessageBox nativo de Windows: aquí van el título y la razón
/// completa del resultado. Uso: new DialogoWindow(...).ShowDialog();
public partial class DialogoWindow : Window
{
    public enum Tipo { Info, Pregunta, Advertencia, Error }

    public DialogoWindow(string titulo, string mensaje, Tipo tipo, bool confirmable)
    {
        InitializeComponent();
        TextoTitulo.Text = titulo;
        TextoMensaje.Text = mensaje;
        BotonNo.Visibility = confirmable ? Visibility.Visible : Visibility.Collapsed;
        // In single-button mode the primary button only acknowledges, and it still returns true.
        if (!confirmable) BotonSi.Content = "Entendido";

        // Circulito de color + signo según el tipo (icono del tema Fluent):
        // verde Información, azul Pregunta, amarillo Advertencia, rojo Error.
        (string glifo, Brush fondo, Brush signo) = tipo switch
        {
            Tipo.Pregunta => ("\uE9CE", Pincel("#D2ECFF"), Pincel("#0B7FA3")),
            Tipo.Advertencia => ("\uE7BA", Pincel("#FFECAE"), Pincel("#8A5A00")),
            Tipo.Error => ("\uEA39", Pincel("#FFDDDD"), Pincel("#B02418")),
            _ => ("\uE946", Pincel("#C6F2D8"), Pincel("#147A47")),
        };
        Glifo.Text = glifo;
        CirculoIcono.Background = fondo;
        Glifo.Foreground = signo;

        // Enter = confirmar (o cerrar), Esc = cancelar.
        KeyDown += (_, e) =>
        {
            // Setting DialogResult closes a window opened with ShowDialog. Enter returns true even
            // in single-button mode.
            if (e.Key == Key.Enter) DialogResult = true;
            else if (e.Key == Key.Escape) DialogResult = false;
        };
        // El foco va al botón primario, para que Enter funcione de inmediato.
        Loaded += (_, _) => BotonSi.Focus();
    }

    /// <summary>
    /// ConvertFromString throws on a malformed string, so only well-formed hex literals may be
    /// passed here.
    /// </summary>
    private static SolidColorBrush Pincel(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));

    private void Ventana_Arrastrar(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the press is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Si_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void No_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
