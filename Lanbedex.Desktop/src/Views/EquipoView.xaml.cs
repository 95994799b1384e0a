using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.UI.Xaml.Grid;
using Lanbedex.Contracts;

namespace Lanbedex.Desktop.Views;

/// <summary>Equipo: monitoreo de la carga de trabajo (solo jefe).</summary>
public partial class EquipoView : UserControl
{
    public EquipoView() => InitializeComponent();

    public async Task CargarAsync(DateTime desde, DateTime hasta)
    {
        TextoRango.Text = $"{desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}";
        // The range label is set before the await, so it shows the new dates while the load is
        // still running.
        var carga = await App.Api.CargaEquipoAsync(desde, hasta);
        // Anonymous rows are built here; Sobrecarga is true whenever at least one case has no
        // progress.
        ListaCarga.ItemsSource = carga.Select(c => new
        {
            c.SecUserID,
            c.NombreCompleto,
            c.HorasRango,
            c.CasosAbiertos,
            c.SinAvance,
            Sobrecarga = c.SinAvance > 0
        }).ToList();
    }

    // Clic en la tarjeta de un analista → lista sus casos abiertos.
    private async void Tarjeta_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag == null) return;
        // The tag holds one of the anonymous rows built in CargarAsync, so its members are read
        // through dynamic.
        dynamic analista = fe.Tag;
        TituloDetalle.Text = $"Casos abiertos de {analista.NombreCompleto}";
        // The cast is needed because a dynamic member would otherwise pick the call at run time.
        GrillaCasos.ItemsSource = await App.Api.CasosDeAnalistaAsync((int)analista.SecUserID);
    }

    // Doble clic en un caso → se abre para verlo.
    private void GrillaCasos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GrillaCasos.SelectedItem is not CasoAnalistaFila caso) return;
        new CasoWindow(caso.CasoID, detenerAlAbrir: false) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
