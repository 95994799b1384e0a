using System.Windows;
using System.Windows.Controls;
using Lanbedex.Desktop.Views;

namespace Lanbedex.Desktop.Services;

/// Diálogo propio que reemplaza `MessageBox.Show` para los mensajes del sistema.
public static class Dialogo
{
    public static void Informar(string mensaje, string titulo = "Listo") =>
        Abrir(titulo, mensaje, DialogoWindow.Tipo.Info, false);

    public static void Advertir(string mensaje, string titulo = "Un momento") =>
        Abrir(titulo, mensaje, DialogoWindow.Tipo.Advertencia, false);

    public static void Fallo(string mensaje, string titulo = "Algo salió mal") =>
        Abrir(titulo, mensaje, DialogoWindow.Tipo.Error, false);

    /// Pregunta de confirmación: devuelve si pulsó el botón principal.
    public static bool Confirmar(string mensaje, string titulo = "¿Continuar?") =>
        Abrir(titulo, mensaje, DialogoWindow.Tipo.Pregunta, true);

    /// El diálogo se centra sobre la ventana que estaba activa, y no sobre el
    /// escritorio.
    static bool Abrir(string titulo, string mensaje, DialogoWindow.Tipo tipo, bool confirmable)
    {
        var ventana = new DialogoWindow(titulo, mensaje, tipo, confirmable);
        // Prefers the active visible window, then any visible one; with none, the dialog has no
        // owner.
        ventana.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                        ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
        // Called before ShowDialog so the hook is in place before the dialog opens.
        VeloModal.Enganchar(ventana);
        // Closing without the main button, or a null result, counts as false.
        return ventana.ShowDialog() == true;
    }
}
