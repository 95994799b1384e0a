/*
 * Checks the computed display properties of the Inicio rows with no server involved. These cover a
 * client card's traffic light, warning, period text and hours text, how long a case has been idle,
 * and the role labels of contacts and mails. Each client card comes from the Cliente helper, with
 * only the field under test changed.
 */
using Lanbedex.Contracts;
using Xunit;

namespace Lanbedex.Tests;

/// <summary>Las reglas del tablero de Inicio: semáforo, avisos y textos de cada tarjeta.</summary>
public class InicioTests
{
    /// <summary>
    /// Read once, so the dates given to the rows and the expected day counts come from the same
    /// day.
    /// </summary>
    private static readonly DateTime Hoy = DateTime.Today;

    /// <summary>
    /// The defaults give a green card with no warning: 50 of 100 hours at 50% elapsed is pace 100,
    /// nothing is pending to invoice, and the end is ten days away.
    /// </summary>
    private static InicioClienteFila Cliente(decimal? meta = 100, decimal horas = 50, decimal transcurrido = 50,
        int pendientes = 0, DateTime? fin = null, byte? numero = 3) => new()
    {
        Numero = numero, Anio = 2026, MetaHoras = meta, Horas = horas, TranscurridoPct = transcurrido,
        PendientesFacturar = pendientes, FechaFin = fin ?? Hoy.AddDays(10),
    };

    [Fact]
    public void Semaforo_RojoPorFacturasOVencido_AmbarSoloConMetaYRitmoLento()
    {
        Assert.Equal("rojo", Cliente(pendientes: 1).Semaforo);
        // An end date in the past alone turns the card red, with no invoices pending.
        Assert.Equal("rojo", Cliente(fin: Hoy.AddDays(-1)).Semaforo);
        // 10 de 100 horas con la mitad del periodo: ritmo 20.
        Assert.Equal("ambar", Cliente(horas: 10).Semaforo);
        // Con 15% transcurrido aún no hay ámbar, aunque el ritmo sea bajo.
        Assert.Equal("verde", Cliente(horas: 1, transcurrido: 15).Semaforo);
        // Without a goal there is no pace, so low hours never make the card amber.
        Assert.Equal("verde", Cliente(meta: null, horas: 1).Semaforo);
        // Ritmo 70 exacto no es lento.
        Assert.Equal("verde", Cliente(horas: 35).Semaforo);
    }

    [Fact]
    public void Aviso_FacturasVencidoRitmoYVerde()
    {
        Assert.Equal("⚠ 1 periodo vencido sin facturar", Cliente(pendientes: 1).Aviso);
        Assert.Equal("⚠ 3 periodos vencidos sin facturar", Cliente(pendientes: 3).Aviso);
        Assert.Equal("⚠ el periodo venció y sigue abierto", Cliente(fin: Hoy.AddDays(-2)).Aviso);
        // 20 of 100 hours is 20% done at 50% elapsed, which gives pace 20/50 = 40% and 50/20 = 2.5
        // times slower. The expected text uses the same format strings, so the current culture's
        // decimal separator applies on both sides.
        Assert.Equal($"⚠ ritmo {40:0}%: vas {2.5:0.0}× más lento que el calendario",
            Cliente(horas: 20, transcurrido: 50).Aviso);
        // Sin avance no hay cociente: se muestra 9.9.
        Assert.Equal($"⚠ ritmo {0:0}%: vas {9.9:0.0}× más lento que el calendario",
            Cliente(horas: 0).Aviso);
        Assert.Null(Cliente().Aviso);
    }

    [Fact]
    public void PeriodoTexto_SinPeriodoSinFinQuedanYVencio()
    {
        Assert.Equal("sin periodos", Cliente(numero: null).PeriodoTexto);
        var sinFin = Cliente();
        sinFin.FechaFin = null;
        // With no end date the day count is left off the text.
        Assert.Equal("P3 · 2026", sinFin.PeriodoTexto);
        Assert.Equal("P3 · 2026 · quedan 0 días", Cliente(fin: Hoy).PeriodoTexto);
        Assert.Equal("P3 · 2026 · venció hace 4 días", Cliente(fin: Hoy.AddDays(-4)).PeriodoTexto);
    }

    [Fact]
    public void Avance_TopeEnCienYDatosHorasConYSinMeta()
    {
        // 130 of 100 hours would be 130%, but the percentage is capped at 100.
        Assert.Equal(100, Cliente(horas: 130).AvancePct);
        Assert.Equal($"{30m:0.00} de {40m:0} hrs ({75:0}%)", Cliente(meta: 40, horas: 30).DatosHoras);
        Assert.Equal($"{12.5m:0.00} hrs registradas", Cliente(meta: null, horas: 12.5m).DatosHoras);
        // A goal of zero yields 0%.
        Assert.Equal(0, Cliente(meta: 0).AvancePct);
    }

    [Fact]
    public void CasoQuieto_DiasDesdeActividadORegistroYTexto()
    {
        // The added 15 hours keep the activity inside the calendar day five days back. The count
        // is expected to be 5 at whatever hour the test runs, so only the date matters.
        var conActividad = new InicioCasoFila { Registrado = Hoy.AddDays(-30), UltimaActividad = Hoy.AddDays(-5).AddHours(15) };
        Assert.Equal(5, conActividad.DiasQuieto);
        Assert.Equal("5 días", conActividad.QuietoTexto);

        // With no activity the count falls back to the registration date, and the text reads
        // "nuevo" instead of a day count.
        var nuevo = new InicioCasoFila { Registrado = Hoy.AddDays(-3) };
        Assert.Equal(3, nuevo.DiasQuieto);
        Assert.Equal("nuevo", nuevo.QuietoTexto);

        // When there is activity its date is used, even if it is older than the registration, and
        // one day takes the singular form.
        Assert.Equal("1 día", new InicioCasoFila { Registrado = Hoy, UltimaActividad = Hoy.AddDays(-1) }.QuietoTexto);

        // Fourteen idle days are enough to be critical, and the text then adds "quieto".
        var critico = new InicioCasoFila { Registrado = Hoy.AddDays(-14) };
        Assert.True(critico.EsCritico);
        Assert.Equal("14 días quieto", critico.QuietoTexto);
    }

    [Fact]
    public void RolTexto_ContactoYCorreo_ConValorDesconocido()
    {
        Assert.Equal("Solicitante", new ContactoFila { RolContacto = 1 }.RolTexto);
        Assert.Equal("Recibe reporte", new ContactoFila { RolContacto = 2 }.RolTexto);
        // Unknown role values get a default label: 9 for a contact gives "Copia", and 0 for a mail
        // gives "SEGUIMIENTO".
        Assert.Equal("Copia", new ContactoFila { RolContacto = 9 }.RolTexto);
        Assert.Equal("SOLICITUD", new CorreoFila { RolCorreo = 1 }.RolTexto);
        Assert.Equal("CONFORMIDAD", new CorreoFila { RolCorreo = 3 }.RolTexto);
        Assert.Equal("SEGUIMIENTO", new CorreoFila { RolCorreo = 0 }.RolTexto);
    }
}
