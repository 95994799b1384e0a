using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Syncfusion.UI.Xaml.Grid;
using Lanbedex.Contracts;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

public partial class CasosView : UserControl
{
    public CasosView() => InitializeComponent();

    private MainViewModel Vm => (MainViewModel)DataContext;

    // Deja visible, debajo de la grilla, por qué columna está ordenada, y
    // señala que el orden se cambia con un clic.
    private void Grilla_SortColumnsChanged(object sender, GridSortColumnsChangedEventArgs e)
    {
        // Only the first sort description is described; with several sort columns the rest are not
        // shown.
        var orden = Grilla.SortColumnDescriptions.FirstOrDefault();
        if (orden is null)
        {
            TextoOrden.Text = "Sin ordenar — clic en una columna para ordenar";
            return;
        }

        // Falls back to the mapping name when no column matches, so the hint never shows an empty
        // title.
        var columna = Grilla.Columns.FirstOrDefault(c => c.MappingName == orden.ColumnName);
        var titulo = columna?.HeaderText ?? orden.ColumnName;
        var descendente = orden.SortDirection == System.ComponentModel.ListSortDirection.Descending;

        // En columnas de fecha, "descendente" significa el más nuevo primero.
        bool esFecha = orden.ColumnName is "Registrado" or "FechaRecepcion" or "UltimaActividad";
        // The hint is added only for descending date columns; ascending dates and other columns
        // get just the arrow.
        string pista = descendente && esFecha ? " (el más nuevo primero)" : "";

        TextoOrden.Text =
            $"Ordenado por {titulo} {(descendente ? "↓" : "↑")}{pista} — clic en una columna para reordenar";
    }

    private async void Grilla_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grilla.SelectedItem is not CasoFila fila) return;

        var ventana = new CasoWindow(fila.CasoID)
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog blocks until the case window closes, so the refresh below sees any status
        // change made there.
        ventana.ShowDialog();

        // El caso pudo cambiar de estado: hay que reflejarlo en la grilla.
        await Vm.RefrescarClientesAsync(conservarPeriodo: true);
    }

    private async void NuevoCaso_Click(object sender, RoutedEventArgs e)
    {
        // Both a client and a period must be selected; otherwise the click does nothing.
        if (Vm.ClienteSeleccionado is not { } cliente ||
            Vm.PeriodoSeleccionado is not { } periodo) return;

        var ventana = new NuevoCasoWindow(cliente, periodo)
        {
            Owner = Window.GetWindow(this),
        };
        // The list is refreshed only when the dialog reports success, not on cancel.
        if (ventana.ShowDialog() == true)
            await Vm.RefrescarClientesAsync(conservarPeriodo: true);
    }

    // Cierre del periodo seleccionado.
    private async void Cierre_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.ClienteSeleccionado is not { } cliente ||
            Vm.PeriodoSeleccionado is not { } periodo) return;

        var ventana = new CierreWindow(cliente, periodo)
        {
            Owner = Window.GetWindow(this),
        };
        // The period list is refreshed even if the window was cancelled, since closing is not
        // reported back.
        ventana.ShowDialog();

        // El período pudo quedar cerrado: hay que reflejarlo en el selector.
        await Vm.RefrescarPeriodosAsync();
    }

    // El menú de reporte cuelga del botón; se muestra al hacer clic, y cada
    // opción pide el archivo y lo abre con el sistema operativo.
    private void Reporte_Click(object sender, RoutedEventArgs e)
    {
        // Setting the placement target anchors the menu to the button when opened by a left click.
        BotonReporte.ContextMenu.PlacementTarget = BotonReporte;
        BotonReporte.ContextMenu.IsOpen = true;
    }

    private async void ReporteFormato_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.ClienteSeleccionado is not { } cliente ||
            Vm.PeriodoSeleccionado is not { } periodo) return;
        // The menu item's Tag carries the file extension, which is passed to the API and used for
        // the file name.
        if (sender is not MenuItem { Tag: string ext }) return;

        var bytes = await App.Api.ReporteAsync(periodo.PeriodoID, ext);
        // The time suffix keeps repeated exports apart, e.g. REPORTE_C01_2024_P3_142530.pdf; two
        // in the same second overwrite.
        var ruta = Path.Combine(Path.GetTempPath(),
            $"REPORTE_{cliente.Codigo}_{periodo.Anio}_P{periodo.Numero}_{DateTime.Now:HHmmss}.{ext}");
        await File.WriteAllBytesAsync(ruta, bytes);
        // Shell execute opens the file with whatever program the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
    }
}
