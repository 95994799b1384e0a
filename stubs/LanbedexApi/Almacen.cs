// Stand-in del servidor API de Lanbedex: el estado vive en memoria y las cifras se calculan
// llanamente a partir de lo guardado. No es el servidor real.
using Lanbedex.Contracts;

namespace LanbedexApi;

/// <summary>Rechazo por regla de negocio: se responde 409 con {"error": "…"}.</summary>
public sealed class ReglaException(string mensaje) : Exception(mensaje);

public sealed class Usuario
{
    public UsuarioFila Fila { get; init; } = new();
    public string Clave { get; set; } = "";
}

public sealed class Periodo
{
    public int PeriodoID, ClienteID, Anio;
    public byte Numero;
    public DateTime FechaInicio, FechaFin;
    public EstadoPeriodo Estado = EstadoPeriodo.Abierto;
    public DateTime? FacturadoAt;
    public decimal? MetaHoras;
}

public sealed class Cierre
{
    public int CierrePeriodoID, PeriodoID, SecUserID, CerradoPorID;
    public string CerradoPor = "";
    public DateTime FechaCierre;
    /// <summary>La foto: horas por caso al cerrar (CierreDetalleID → caso y horas).</summary>
    public List<(int CierreDetalleID, int CasoID, decimal Horas)> Foto = [];
}

public sealed class Gestion
{
    public int PeriodoID;
    public HorasGestionFila Fila = new();
}

public sealed class Almacen
{
    private int _siguienteId;
    public int NuevoId() => ++_siguienteId;

    public List<Usuario> Usuarios { get; } = [];
    public List<ClienteFila> Clientes { get; } = [];
    public List<SistemaFila> Sistemas { get; } = [];
    public List<ContactoFila> Contactos { get; } = [];
    public List<ContratoFila> Contratos { get; } = [];
    public List<Periodo> Periodos { get; } = [];
    public List<CasoDetalle> Casos { get; } = [];
    public Dictionary<int, int> Arrastres { get; } = [];
    public List<ActividadFila> Actividades { get; } = [];
    public List<ArchivoFila> Archivos { get; } = [];
    public List<CorreoFila> Correos { get; } = [];
    public List<Cierre> Cierres { get; } = [];
    public List<Gestion> Gestiones { get; } = [];
    public List<AsignacionFila> Asignaciones { get; } = [];

    public static T Hallar<T>(IEnumerable<T> lista, Func<T, bool> condicion) =>
        lista.FirstOrDefault(condicion) ?? throw new KeyNotFoundException("No existe.");

    /// <summary>Pone la fila nueva en el lugar de la guardada y devuelve la vieja.</summary>
    public static T Reemplazar<T>(List<T> lista, Func<T, bool> condicion, T nueva)
    {
        var vieja = Hallar(lista, condicion);
        lista[lista.IndexOf(vieja)] = nueva;
        return vieja;
    }

    public Periodo Periodo(int id) => Hallar(Periodos, p => p.PeriodoID == id);
    public CasoDetalle Caso(int id) => Hallar(Casos, c => c.CasoID == id);

    public void NoFacturado(int periodoId)
    {
        if (Periodo(periodoId).Estado == EstadoPeriodo.Facturado)
            throw new ReglaException("El periodo ya está facturado: no admite cambios.");
    }

    // ---------------------------------------------------------------- Cifras

    public decimal HorasCaso(int casoId, int? periodoId = null) => Actividades
        .Where(a => a.CasoID == casoId && (periodoId is null || a.PeriodoID == periodoId)).Sum(a => a.Horas);

    public decimal GestionCaso(int casoId, int periodoId) => Gestiones
        .Where(g => g.PeriodoID == periodoId && g.Fila.CasoID == casoId).Sum(g => g.Fila.Horas);

    public DateTime? UltimaActividad(int casoId) => Actividades
        .Where(a => a.CasoID == casoId).Select(a => (DateTime?)a.Fecha).Max();

    /// <summary>Los casos del periodo: los que están en él y los que dejaron horas en él.</summary>
    public IEnumerable<CasoDetalle> CasosDe(int periodoId) => Casos.Where(c =>
        c.PeriodoID == periodoId || Actividades.Any(a => a.CasoID == c.CasoID && a.PeriodoID == periodoId));

    public static decimal Transcurrido(DateTime inicio, DateTime fin)
    {
        var total = (fin.Date - inicio.Date).Days + 1;
        var pasados = Math.Clamp((DateTime.Today - inicio.Date).Days + 1, 0, total);
        return Math.Round(pasados * 100m / total, 1);
    }

    public PeriodoFila Fila(Periodo p)
    {
        var casos = CasosDe(p.PeriodoID).ToList();
        return new PeriodoFila
        {
            PeriodoID = p.PeriodoID, Anio = p.Anio, Numero = p.Numero, FechaInicio = p.FechaInicio,
            FechaFin = p.FechaFin, Estado = (byte)p.Estado, FacturadoAt = p.FacturadoAt, MetaHoras = p.MetaHoras,
            HorasAnalista = Actividades.Where(a => a.PeriodoID == p.PeriodoID).Sum(a => a.Horas),
            HorasGestion = Gestiones.Where(g => g.PeriodoID == p.PeriodoID).Sum(g => g.Fila.Horas),
            Casos = casos.Count,
            CasosAbiertos = casos.Count(c => c.Estado != Estados.Cerrado),
            TranscurridoPct = Transcurrido(p.FechaInicio, p.FechaFin),
        };
    }

    public string NombreUsuario(int? id) => Usuarios.FirstOrDefault(u => u.Fila.SecUserID == id)?.Fila.NombreCompleto ?? "";

    /// <summary>Completa los nombres y las horas del caso guardado.</summary>
    public CasoDetalle Detalle(CasoDetalle c)
    {
        var cliente = Hallar(Clientes, x => x.ClienteID == c.ClienteID);
        c.Cliente = cliente.Nombre;
        c.CarpetaRaiz = cliente.CarpetaRaiz;
        c.Sistema = Sistemas.FirstOrDefault(s => s.SistemaID == c.SistemaID)?.Nombre ?? "";
        c.Solicitante = Contactos.FirstOrDefault(x => x.ContactoID == c.ContactoID)?.NombreCompleto;
        c.Asignado = c.AsignadoID is null ? null : NombreUsuario(c.AsignadoID);
        c.HorasAcumuladas = HorasCaso(c.CasoID);
        return c;
    }

    public CasoFila FilaCaso(CasoDetalle c, int periodoId)
    {
        Detalle(c);
        return new CasoFila
        {
            CasoID = c.CasoID, Codigo = c.Codigo, Asunto = c.Asunto, Tipo = c.Tipo, Estado = c.Estado,
            FechaRecepcion = c.FechaRecepcion, FechaCierre = c.FechaCierre, Registrado = c.Registrado,
            SistemaID = c.SistemaID, Sistema = c.Sistema,
            Color = Sistemas.FirstOrDefault(s => s.SistemaID == c.SistemaID)?.Color,
            AsignadoID = c.AsignadoID, Asignado = c.Asignado, ContactoID = c.ContactoID, Solicitante = c.Solicitante,
            Arrastrado = Arrastres.GetValueOrDefault(c.CasoID),
            DesdeCorreo = Correos.Any(x => x.CasoID == c.CasoID && x.RolCorreo == 1),
            HorasPeriodo = HorasCaso(c.CasoID, periodoId), HorasAcumuladas = c.HorasAcumuladas,
            HorasGestion = GestionCaso(c.CasoID, periodoId), UltimaActividad = UltimaActividad(c.CasoID),
        };
    }

    // ---------------------------------------------------------------- Periodos

    public void GenerarPeriodos(int clienteId, int anio)
    {
        var cliente = Hallar(Clientes, c => c.ClienteID == clienteId);
        var meses = cliente.Periodicidad switch { 1 => 1, 2 => 2, _ => 3 };
        for (byte n = 1; n <= 12 / meses; n++)
        {
            if (Periodos.Any(p => p.ClienteID == clienteId && p.Anio == anio && p.Numero == n)) continue;
            var inicio = new DateTime(anio, (n - 1) * meses + 1, 1);
            var fin = inicio.AddMonths(meses).AddDays(-1);
            var contrato = Contratos.FirstOrDefault(c => c.ClienteID == clienteId && c.Status == 1
                && c.FechaInicio.Date <= inicio && c.FechaFin.Date >= fin);
            Periodos.Add(new Periodo
            {
                PeriodoID = NuevoId(), ClienteID = clienteId, Anio = anio, Numero = n,
                FechaInicio = inicio, FechaFin = fin, MetaHoras = contrato?.HorasAnuales / (12 / meses),
            });
        }
    }

    // ---------------------------------------------------------------- Casos

    public static string Codigo(string plantilla, string cliente, byte tipo, DateTime fecha, int corr) => plantilla
        .Replace("{CLIENTE}", cliente)
        .Replace("{TIPO}", tipo == Tipos.Incidente ? "INC" : "RQ")
        .Replace("{ANIO}", fecha.Year.ToString())
        .Replace("{AA}", (fecha.Year % 100).ToString("00"))
        .Replace("{MES}", fecha.Month.ToString("00"))
        .Replace("{DIA}", fecha.Day.ToString("00"))
        .Replace("{CORR4}", corr.ToString("0000")).Replace("{CORR3}", corr.ToString("000"))
        .Replace("{CORR2}", corr.ToString("00")).Replace("{CORR}", corr.ToString());

    public CasoDetalle CrearCaso(CrearCasoRequest r)
    {
        var cliente = Hallar(Clientes, c => c.ClienteID == r.ClienteID);
        NoFacturado(r.PeriodoID);
        var corr = Casos.Where(c => c.ClienteID == r.ClienteID && c.FechaRecepcion.Year == r.FechaRecepcion.Year)
            .Select(c => c.Correlativo).DefaultIfEmpty(0).Max() + 1;
        var caso = new CasoDetalle
        {
            CasoID = NuevoId(), ClienteID = r.ClienteID, SistemaID = r.SistemaID, PeriodoID = r.PeriodoID,
            PeriodoOrigenID = r.PeriodoID, Correlativo = corr, Tipo = r.Tipo, Asunto = r.Asunto,
            Descripcion = r.Descripcion, Estado = Estados.Nuevo, FechaRecepcion = r.FechaRecepcion,
            Registrado = DateTime.Now, ContactoID = r.ContactoID, AsignadoID = r.AsignadoID, CarpetaRuta = r.CarpetaRuta,
            Codigo = Codigo(cliente.PlantillaCodigo, cliente.Codigo, r.Tipo, r.FechaRecepcion, corr),
        };
        Casos.Add(caso);
        return caso;
    }

    /// <summary>El caso y sus actividades del periodo en que está pasan a otro periodo del mismo año.</summary>
    public void MoverCaso(int casoId, int aPeriodoId)
    {
        var caso = Caso(casoId);
        var de = Periodo(caso.PeriodoID);
        var a = Periodo(aPeriodoId);
        NoFacturado(de.PeriodoID);
        NoFacturado(a.PeriodoID);
        if (de.Anio != a.Anio) throw new ReglaException("Solo se mueve un caso a otro periodo del mismo año.");
        foreach (var act in Actividades.Where(x => x.CasoID == casoId && x.PeriodoID == de.PeriodoID))
        {
            act.PeriodoID = a.PeriodoID;
            act.Anio = a.Anio;
            act.PeriodoNumero = a.Numero;
            act.MovidoDePeriodoID = de.PeriodoID;
            act.MovidoAt = DateTime.Now;
        }
        caso.PeriodoID = a.PeriodoID;
    }

    public void Consolidar(int periodoId)
    {
        var p = Periodo(periodoId);
        if (p.Estado != EstadoPeriodo.Abierto) throw new ReglaException("Solo se consolida un periodo abierto.");
        var siguiente = Periodos.Where(x => x.ClienteID == p.ClienteID && x.FechaInicio > p.FechaFin)
            .OrderBy(x => x.FechaInicio).FirstOrDefault();
        var abiertos = Casos.Where(c => c.PeriodoID == periodoId && c.Estado != Estados.Cerrado).ToList();
        if (siguiente is null && abiertos.Count > 0)
            throw new ReglaException("Hay casos abiertos y no existe el periodo siguiente: genera primero los periodos siguientes.");
        foreach (var caso in abiertos)
        {
            caso.PeriodoID = siguiente!.PeriodoID;
            Arrastres[caso.CasoID] = Arrastres.GetValueOrDefault(caso.CasoID) + 1;
        }
        p.Estado = EstadoPeriodo.Consolidado;
    }

    // ---------------------------------------------------------------- Cierres

    /// <summary>Horas de un usuario por caso en el periodo.</summary>
    public Dictionary<int, decimal> HorasPorCaso(int periodoId, int secUserId) => Actividades
        .Where(a => a.PeriodoID == periodoId && a.SecUserID == secUserId)
        .GroupBy(a => a.CasoID).ToDictionary(g => g.Key, g => g.Sum(a => a.Horas));

    public List<CambioPostCierreFila> Cambios(int periodoId)
    {
        var cambios = new List<CambioPostCierreFila>();
        foreach (var cierre in Cierres.Where(c => c.PeriodoID == periodoId))
        {
            var ahora = HorasPorCaso(periodoId, cierre.SecUserID);
            var filas = cierre.Foto.Select(f => (f.CierreDetalleID, f.CasoID, Foto: f.Horas, Ahora: ahora.GetValueOrDefault(f.CasoID)))
                .Concat(ahora.Where(h => cierre.Foto.All(f => f.CasoID != h.Key)).Select(h => (0, h.Key, 0m, h.Value)));
            foreach (var (id, casoId, foto, actual) in filas.Where(f => f.Item3 != f.Item4))
            {
                var caso = Caso(casoId);
                cambios.Add(new CambioPostCierreFila
                {
                    CierreDetalleID = id, CasoID = casoId, SecUserID = cierre.SecUserID, Codigo = caso.Codigo,
                    Asunto = caso.Asunto, Analista = NombreUsuario(cierre.SecUserID), HorasFoto = foto, HorasActuales = actual,
                });
            }
        }
        return cambios;
    }
}
