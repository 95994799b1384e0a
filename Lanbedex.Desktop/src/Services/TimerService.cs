using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanbedex.Desktop.Services;

/// <summary>
/// El cronómetro del caso en curso. Vive mientras viva la app: uno solo para todas las
/// ventanas, con un caso a la vez.
/// </summary>
public sealed partial class TimerService : ObservableObject
{
    public static TimerService Instancia { get; } = new();

    private readonly DispatcherTimer _tic = new() { Interval = TimeSpan.FromSeconds(1) };
    private TimeSpan _acumulado;
    private DateTime? _desde;

    [ObservableProperty] private int? casoId;
    [ObservableProperty] private string casoCodigo = "";
    [ObservableProperty] private string casoAsunto = "";
    [ObservableProperty] private bool corriendo;
    /// <summary>Cuándo empezó la sesión del caso: la hora de inicio de la actividad.</summary>
    [ObservableProperty] private DateTime? horaInicioSesion;

    private TimerService() => _tic.Tick += (_, _) => OnPropertyChanged(nameof(Reloj));

    private TimeSpan Transcurrido => _acumulado + (_desde is { } d ? DateTime.Now - d : TimeSpan.Zero);

    public string Reloj
    {
        get
        {
            // Una sola lectura del reloj: horas, minutos y segundos del mismo instante.
            var t = Transcurrido;
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }
    }

    /// <summary>En el mismo caso alterna correr/pausar; en otro caso empieza una sesión nueva.</summary>
    public void IniciarPausar(int casoId, string codigo, string asunto)
    {
        if (CasoId != casoId)
        {
            Reiniciar();
            (CasoId, CasoCodigo, CasoAsunto, HoraInicioSesion) = (casoId, codigo, asunto, DateTime.Now);
        }
        if (Corriendo) Pausar(); else Correr();
    }

    /// <summary>Pausa y devuelve el tiempo hasta ahora. La sesión sigue: cancelar el formulario no la pierde.</summary>
    public TimeSpan Detener()
    {
        Pausar();
        return _acumulado;
    }

    public void Reiniciar()
    {
        Pausar();
        _acumulado = TimeSpan.Zero;
        (CasoId, CasoCodigo, CasoAsunto, HoraInicioSesion) = (null, "", "", null);
        OnPropertyChanged(nameof(Reloj));
    }

    private void Correr()
    {
        _desde = DateTime.Now;
        Corriendo = true;
        _tic.Start();
    }

    private void Pausar()
    {
        _acumulado = Transcurrido;
        _desde = null;
        Corriendo = false;
        _tic.Stop();
        OnPropertyChanged(nameof(Reloj));
    }
}
