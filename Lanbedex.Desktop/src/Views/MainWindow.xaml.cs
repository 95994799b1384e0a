using System.ComponentModel;
using Lanbedex.Desktop.Services;
using Lanbedex.Desktop.ViewModels;

namespace Lanbedex.Desktop.Views;

/// <summary>La ventana principal: navegación a la izquierda y la vista elegida a la derecha.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    private readonly InicioView _inicio = new();
    private readonly CasosView _casos = new();
    private readonly BuscarView _buscar = new();
    private readonly CorreoView _correo = new();
    private readonly EquipoView _equipo = new();
    private readonly CatalogoView _catalogo = new();
    private readonly AdminView _admin = new();
    private readonly FlotanteWindow _flotante = new();
    // La cola offline se intenta vaciar al entrar y luego cada minuto.
    private readonly DispatcherTimer _cola = new() { Interval = TimeSpan.FromMinutes(1) };

    public MainWindow()
    {
        InitializeComponent();
        // La de Login ya se cerró: las ventanas de caso se abren sobre esta.
        Application.Current.MainWindow = this;
        DataContext = _inicio.DataContext = _casos.DataContext = _vm;
        // El monitoreo del equipo es solo del gerente.
        NavEquipo.Visibility = App.Api.Usuario?.Rol == (byte)Lanbedex.Contracts.RolUsuario.Gerente
            ? Visibility.Visible : Visibility.Collapsed;

        // El flotante se ve mientras el cronómetro tiene un caso.
        TimerService.Instancia.PropertyChanged += MostrarFlotante;
        _cola.Tick += async (_, _) => await ColaOffline.Instancia.VaciarAsync();

        Loaded += async (_, _) =>
        {
            await _vm.InicializarAsync();
            NavInicio.IsChecked = true;
            _cola.Start();
            await ColaOffline.Instancia.VaciarAsync();
        };
        Closed += async (_, _) =>
        {
            TimerService.Instancia.PropertyChanged -= MostrarFlotante;
            _cola.Stop();
            await App.Api.CerrarSesionAsync();
            Application.Current.Shutdown();
        };
    }

    private void MostrarFlotante(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TimerService.CasoId)) return;
        if (TimerService.Instancia.CasoId is null) _flotante.Hide();
        else _flotante.Show();
    }

    private async void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender == NavInicio) { Contenido.Content = _inicio; await _vm.CargarInicioAsync(); }
        else if (sender == NavCasos) Contenido.Content = _casos;
        else if (sender == NavBuscar) Contenido.Content = _buscar;
        else if (sender == NavCorreo) { Contenido.Content = _correo; await _correo.CargarAsync(_vm); }
        else if (sender == NavEquipo)
        {
            Contenido.Content = _equipo;
            var hoy = DateTime.Today;
            await _equipo.CargarAsync(new DateTime(hoy.Year, hoy.Month, 1), hoy);
        }
        else if (sender == NavCatalogo) { Contenido.Content = _catalogo; await _catalogo.CargarAsync(); }
        else if (sender == NavAdmin) { Contenido.Content = _admin; await _admin.CargarAsync(); }
    }
}
