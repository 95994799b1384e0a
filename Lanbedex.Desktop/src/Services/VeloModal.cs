using System.Windows.Documents;

namespace Lanbedex.Desktop.Services;

/// <summary>
/// Mientras una ventana modal está abierta, su dueña queda cubierta por un velo translúcido.
/// </summary>
public static class VeloModal
{
    public static void Enganchar(Window ventana)
    {
        // El dueño se lee al cargar: casi todos lo fijan después del constructor.
        ventana.Loaded += (_, _) =>
        {
            if (ventana.Owner?.Content is not UIElement contenido || AdornerLayer.GetAdornerLayer(contenido) is not { } capa)
                return;
            var velo = new Velo(contenido);
            capa.Add(velo);
            ventana.Closed += (_, _) => capa.Remove(velo);
        };
    }

    private sealed class Velo(UIElement cubierto) : Adorner(cubierto)
    {
        private static readonly Brush Fondo = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));

        protected override void OnRender(DrawingContext dc) =>
            dc.DrawRectangle(Fondo, null, new Rect(AdornedElement.RenderSize));
    }
}
