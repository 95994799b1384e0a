// Stand-in del servidor API de Lanbedex: responde cada ruta que llama el ApiClient del escritorio,
// con los DTO de Lanbedex.Contracts y el estado en memoria. No es el servidor real.
using System.Security.Claims;
using Lanbedex.Contracts;
using LanbedexApi;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        o.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = 401; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = 403; return Task.CompletedTask; };
    });
builder.Services.AddAuthorizationBuilder()
    .SetFallbackPolicy(new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());

var db = new Almacen();
var inicial = builder.Configuration.GetSection("UsuarioInicial");
db.Usuarios.Add(new Usuario
{
    Clave = inicial["Clave"] ?? "",
    Fila = new UsuarioFila
    {
        SecUserID = db.NuevoId(), Login = inicial["Login"] ?? "", NombreCompleto = inicial["NombreCompleto"] ?? "",
        Correo = inicial["Correo"], Rol = (byte)RolUsuario.Gerente, Status = 1,
    },
});

var app = builder.Build();

// Una petición a la vez: el estado en memoria no se toca desde dos hilos.
var candado = new SemaphoreSlim(1, 1);
app.Use(async (ctx, next) =>
{
    await candado.WaitAsync();
    try { await next(ctx); }
    catch (ReglaException ex) { ctx.Response.StatusCode = 409; await ctx.Response.WriteAsJsonAsync(new { error = ex.Message }); }
    catch (KeyNotFoundException) { ctx.Response.StatusCode = 404; }
    finally { candado.Release(); }
});
app.UseAuthentication();
app.UseAuthorization();

Usuario Yo(HttpContext ctx) =>
    Almacen.Hallar(db.Usuarios, u => u.Fila.SecUserID.ToString() == ctx.User.FindFirstValue(ClaimTypes.NameIdentifier));

Usuario Gerente(HttpContext ctx, string accion)
{
    var yo = Yo(ctx);
    if (yo.Fila.Rol != (byte)RolUsuario.Gerente) throw new ReglaException($"Solo el gerente puede {accion}.");
    return yo;
}

// ================================================================ Sesión

app.MapGet("/api/ping", () => Results.Ok()).AllowAnonymous();

app.MapPost("/api/auth/login", async (LoginRequest req, HttpContext ctx) =>
{
    var u = db.Usuarios.FirstOrDefault(x => x.Fila.Login == req.Login && x.Clave == req.Clave);
    if (u is null || u.Fila.Status != 1) return Results.Unauthorized();
    var identidad = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, u.Fila.SecUserID.ToString())],
        CookieAuthenticationDefaults.AuthenticationScheme);
    await ctx.SignInAsync(new ClaimsPrincipal(identidad));
    return Results.Ok(new UsuarioActual
        { SecUserID = u.Fila.SecUserID, Login = u.Fila.Login, NombreCompleto = u.Fila.NombreCompleto, Rol = u.Fila.Rol });
}).AllowAnonymous();

app.MapPost("/api/auth/logout", async (HttpContext ctx) => { await ctx.SignOutAsync(); return Results.Ok(); });

// ================================================================ Catálogos

app.MapGet("/api/clientes", () => db.Clientes.Select(c =>
{
    c.CasosAbiertos = db.Casos.Count(x => x.ClienteID == c.ClienteID && x.Estado != Estados.Cerrado);
    return c;
}).ToList());

app.MapPost("/api/clientes", (ClienteFila c) =>
{
    c.ClienteID = db.NuevoId();
    db.Clientes.Add(c);
    return new { clienteID = c.ClienteID };
});

app.MapPut("/api/clientes/{id:int}", (int id, ClienteFila c) =>
{
    db.Clientes.Remove(Almacen.Hallar(db.Clientes, x => x.ClienteID == id));
    c.ClienteID = id;
    db.Clientes.Add(c);
});

app.MapPut("/api/clientes/{id:int}/plantilla", (int id, ClienteFila c) =>
    Almacen.Hallar(db.Clientes, x => x.ClienteID == id).PlantillaCodigo = c.PlantillaCodigo);

app.MapGet("/api/clientes/{id:int}/periodos", (int id, int anio) => db.Periodos
    .Where(p => p.ClienteID == id && p.Anio == anio).OrderBy(p => p.Numero).Select(db.Fila).ToList());

app.MapPost("/api/clientes/{id:int}/periodos/{anio:int}", (int id, int anio) => db.GenerarPeriodos(id, anio));

app.MapGet("/api/clientes/{id:int}/sistemas", (int id) => db.Sistemas.Where(s => s.ClienteID == id).ToList());
app.MapPost("/api/clientes/{id:int}/sistemas", (int id, SistemaFila s) =>
{
    s.SistemaID = db.NuevoId();
    s.ClienteID = id;
    db.Sistemas.Add(s);
});
app.MapPut("/api/sistemas/{id:int}", (int id, SistemaFila s) =>
{
    (s.SistemaID, s.ClienteID) = (id, Almacen.Reemplazar(db.Sistemas, x => x.SistemaID == id, s).ClienteID);
});

app.MapGet("/api/clientes/{id:int}/contactos", (int id) => db.Contactos.Where(c => c.ClienteID == id).ToList());
app.MapPost("/api/clientes/{id:int}/contactos", (int id, ContactoFila c) =>
{
    c.ContactoID = db.NuevoId();
    c.ClienteID = id;
    db.Contactos.Add(c);
});
app.MapPut("/api/contactos/{id:int}", (int id, ContactoFila c) =>
{
    (c.ContactoID, c.ClienteID) = (id, Almacen.Reemplazar(db.Contactos, x => x.ContactoID == id, c).ClienteID);
});

app.MapGet("/api/clientes/{id:int}/contratos", (int id) => db.Contratos.Where(c => c.ClienteID == id).ToList());
app.MapPost("/api/clientes/{id:int}/contratos", (int id, ContratoFila c) =>
{
    c.ContratoID = db.NuevoId();
    c.ClienteID = id;
    db.Contratos.Add(c);
});
app.MapPut("/api/contratos/{id:int}", (int id, ContratoFila c) =>
{
    (c.ContratoID, c.ClienteID) = (id, Almacen.Reemplazar(db.Contratos, x => x.ContratoID == id, c).ClienteID);
});

// ================================================================ Casos

app.MapGet("/api/periodos/{id:int}/casos", (int id) =>
    db.CasosDe(db.Periodo(id).PeriodoID).Select(c => db.FilaCaso(c, id)).ToList());

app.MapPost("/api/casos", (CrearCasoRequest req) =>
{
    var caso = db.CrearCaso(req);
    return new { casoID = caso.CasoID, codigo = caso.Codigo };
});

app.MapGet("/api/casos/{id:int}", (int id) => db.Detalle(db.Caso(id)));

app.MapPut("/api/casos/{id:int}", (int id, CasoDetalle d) =>
{
    var c = db.Caso(id);
    db.NoFacturado(c.PeriodoID);
    if (d.Estado == Estados.Cerrado && c.Estado != Estados.Cerrado) c.FechaCierre = DateTime.Now;
    (c.SistemaID, c.Tipo, c.Asunto, c.Descripcion, c.Estado) = (d.SistemaID, d.Tipo, d.Asunto, d.Descripcion, d.Estado);
    (c.FechaRecepcion, c.ContactoID, c.AsignadoID, c.CarpetaRuta) = (d.FechaRecepcion, d.ContactoID, d.AsignadoID, d.CarpetaRuta);
});

app.MapPut("/api/casos/{id:int}/comentario", (int id, CasoDetalle d) =>
{
    var c = db.Caso(id);
    db.NoFacturado(c.PeriodoID);
    c.Comentario = d.Comentario;
});

app.MapPut("/api/casos/{id:int}/carpeta", (int id, CasoDetalle d) => db.Caso(id).CarpetaRuta = d.CarpetaRuta);

app.MapGet("/api/casos/{id:int}/comentario-concatenado", (int id, int? periodoId) => new
{
    concatenado = string.Join(Environment.NewLine, db.Actividades
        .Where(a => a.CasoID == db.Caso(id).CasoID && (periodoId is null || a.PeriodoID == periodoId))
        .OrderBy(a => a.Fecha).ThenBy(a => a.ActividadID).Select(a => $"{a.Fecha:dd/MM/yyyy} {a.Descripcion}")),
});

app.MapPost("/api/casos/{id:int}/mover/{periodoId:int}", (int id, int periodoId) => db.MoverCaso(id, periodoId));

app.MapGet("/api/casos/buscar", (HttpContext ctx, string? texto, int? clienteId, bool? visibles) =>
{
    var yo = Yo(ctx).Fila.SecUserID;
    var mios = db.Asignaciones.Where(a => a.SecUserID == yo).Select(a => a.ClienteID).ToList();
    return db.Casos.Where(c => (clienteId is null || c.ClienteID == clienteId)
            && (visibles != true || mios.Count == 0 || mios.Contains(c.ClienteID))
            && new[] { c.Codigo, c.Asunto, c.Descripcion ?? "" }.Any(t => t.Contains(texto ?? "", StringComparison.OrdinalIgnoreCase)))
        .Select(db.Detalle).Select(c => new BusquedaFila
        {
            CasoID = c.CasoID, Codigo = c.Codigo, Asunto = c.Asunto, Cliente = c.Cliente, Sistema = c.Sistema,
            Estado = c.Estado, FechaRecepcion = c.FechaRecepcion, Asignado = c.Asignado, HorasAcumuladas = c.HorasAcumuladas,
        }).ToList();
});

// ================================================================ Actividades

app.MapGet("/api/casos/{id:int}/actividades", (int id) =>
    db.Actividades.Where(a => a.CasoID == id).OrderBy(a => a.Fecha).ToList());

void Llenar(ActividadFila a, RegistrarActividadRequest r)
{
    var p = db.Periodo(a.PeriodoID);
    (a.Anio, a.PeriodoNumero, a.Fecha, a.HoraInicio, a.HoraFin, a.Horas) = (p.Anio, p.Numero, r.Fecha, r.HoraInicio, r.HoraFin, r.Horas);
    (a.TipoActividad, a.Descripcion, a.FueraHorario) = (r.TipoActividad, r.Descripcion, r.FueraHorario);
    (a.Participantes, a.Acuerdos) = (r.Participantes, r.Acuerdos);
    a.FinSemana = r.Fecha.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
}

app.MapPost("/api/actividades", (RegistrarActividadRequest r, HttpContext ctx) =>
{
    var yo = Yo(ctx).Fila;
    var a = new ActividadFila
    {
        ActividadID = db.NuevoId(), CasoID = r.CasoID, SecUserID = yo.SecUserID, Analista = yo.NombreCompleto,
        PeriodoID = r.PeriodoID ?? db.Caso(r.CasoID).PeriodoID,
    };
    db.NoFacturado(a.PeriodoID);
    Llenar(a, r);
    db.Actividades.Add(a);
});

app.MapPut("/api/actividades/{id:int}", (int id, RegistrarActividadRequest r) =>
{
    var a = Almacen.Hallar(db.Actividades, x => x.ActividadID == id);
    db.NoFacturado(a.PeriodoID);
    a.PeriodoID = r.PeriodoID ?? a.PeriodoID;
    db.NoFacturado(a.PeriodoID);
    Llenar(a, r);
});

app.MapDelete("/api/actividades/{id:int}", (int id) =>
{
    var a = Almacen.Hallar(db.Actividades, x => x.ActividadID == id);
    db.NoFacturado(a.PeriodoID);
    db.Actividades.Remove(a);
});

// ================================================================ Archivos y correos

app.MapGet("/api/casos/{id:int}/archivos", (int id) => db.Archivos.Where(a => a.CasoID == id).ToList());
app.MapPost("/api/casos/{id:int}/archivos", (int id, RegistrarArchivoRequest r, HttpContext ctx) => db.Archivos.Add(new ArchivoFila
{
    ArchivoID = db.NuevoId(), CasoID = db.Caso(id).CasoID, RutaRelativa = r.RutaRelativa, TipoArchivo = r.TipoArchivo,
    Origen = r.Origen, CreatedAt = DateTime.Now, CreatedBy = Yo(ctx).Fila.Login,
}));
app.MapDelete("/api/archivos/{id:int}", (int id) => db.Archivos.Remove(Almacen.Hallar(db.Archivos, a => a.ArchivoID == id)));

app.MapGet("/api/casos/{id:int}/correos", (int id) => db.Correos.Where(c => c.CasoID == id).ToList());
app.MapPost("/api/casos/{id:int}/correos", (int id, RegistrarCorreoRequest r, HttpContext ctx) => db.Correos.Add(new CorreoFila
{
    CorreoID = db.NuevoId(), CasoID = db.Caso(id).CasoID, MessageId = r.MessageId, ConversationId = r.ConversationId,
    Asunto = r.Asunto, Remitente = r.Remitente, FechaHora = r.FechaHora, Direccion = r.Direccion, RolCorreo = r.RolCorreo,
    CreatedAt = DateTime.Now, CreatedBy = Yo(ctx).Fila.Login,
}));
app.MapDelete("/api/correos/{id:int}", (int id) => db.Correos.Remove(Almacen.Hallar(db.Correos, c => c.CorreoID == id)));
app.MapGet("/api/correos/vinculados", () => db.Correos.Select(c => new VinculoCorreoFila
{
    CorreoID = c.CorreoID, CasoID = c.CasoID, Codigo = db.Caso(c.CasoID).Codigo, MessageId = c.MessageId,
    ConversationId = c.ConversationId, Estado = db.Caso(c.CasoID).Estado,
}).ToList());

// ================================================================ Cierre y facturación

app.MapGet("/api/periodos/{id:int}/cierres", (int id) =>
{
    db.Periodo(id);
    var cambios = db.Cambios(id);
    return db.Usuarios.Where(u => u.Fila.Status == 1).Select(u =>
    {
        var horas = db.HorasPorCaso(id, u.Fila.SecUserID);
        var cierre = db.Cierres.FirstOrDefault(c => c.PeriodoID == id && c.SecUserID == u.Fila.SecUserID);
        return new CierreFila
        {
            SecUserID = u.Fila.SecUserID, NombreCompleto = u.Fila.NombreCompleto, HorasRegistradas = horas.Values.Sum(),
            Casos = horas.Count, CierrePeriodoID = cierre?.CierrePeriodoID, FechaCierre = cierre?.FechaCierre,
            CerradoPorID = cierre?.CerradoPorID, CerradoPor = cierre?.CerradoPor,
            CambiosPendientes = cambios.Count(c => c.SecUserID == u.Fila.SecUserID),
        };
    }).ToList();
});

app.MapPost("/api/periodos/{id:int}/cierres/{usuario:int}", (int id, int usuario, HttpContext ctx) =>
{
    db.Periodo(id);
    if (db.Cierres.Any(c => c.PeriodoID == id && c.SecUserID == usuario))
        throw new ReglaException("Esa parte del periodo ya está cerrada.");
    var yo = Yo(ctx).Fila;
    if (usuario != yo.SecUserID) Gerente(ctx, "cerrar la parte de otro");
    db.Cierres.Add(new Cierre
    {
        CierrePeriodoID = db.NuevoId(), PeriodoID = id, SecUserID = usuario, CerradoPorID = yo.SecUserID,
        CerradoPor = yo.NombreCompleto, FechaCierre = DateTime.Now,
        Foto = db.HorasPorCaso(id, usuario).Select(h => (db.NuevoId(), h.Key, h.Value)).ToList(),
    });
});

app.MapDelete("/api/periodos/{id:int}/cierres/{usuario:int}", (int id, int usuario, HttpContext ctx) =>
{
    Gerente(ctx, "reabrir un cierre");
    db.Cierres.RemoveAll(c => c.PeriodoID == id && c.SecUserID == usuario);
});

app.MapGet("/api/periodos/{id:int}/cambios", (int id) => db.Cambios(db.Periodo(id).PeriodoID));

app.MapPost("/api/cambios/{id:int}/aceptar", (int id) =>
{
    var cierre = Almacen.Hallar(db.Cierres, c => c.Foto.Any(f => f.CierreDetalleID == id));
    var i = cierre.Foto.FindIndex(f => f.CierreDetalleID == id);
    var casoId = cierre.Foto[i].CasoID;
    cierre.Foto[i] = (id, casoId, db.HorasPorCaso(cierre.PeriodoID, cierre.SecUserID).GetValueOrDefault(casoId));
});

app.MapPost("/api/periodos/{id:int}/cambios/aceptar-nuevo", (int id, CambioPostCierreFila cambio) =>
{
    var cierre = Almacen.Hallar(db.Cierres, c => c.PeriodoID == id && c.SecUserID == cambio.SecUserID);
    cierre.Foto.Add((db.NuevoId(), cambio.CasoID, db.HorasPorCaso(id, cambio.SecUserID).GetValueOrDefault(cambio.CasoID)));
});

app.MapPost("/api/periodos/{id:int}/consolidar", (int id, HttpContext ctx) =>
{
    Gerente(ctx, "consolidar un periodo");
    db.Consolidar(id);
});

app.MapPost("/api/periodos/{id:int}/facturar", (int id, HttpContext ctx) =>
{
    Gerente(ctx, "marcar facturado un periodo");
    var p = db.Periodo(id);
    if (p.Estado != EstadoPeriodo.Consolidado) throw new ReglaException("Solo se factura un periodo consolidado.");
    p.Estado = EstadoPeriodo.Facturado;
    p.FacturadoAt = DateTime.Now;
});

app.MapGet("/api/periodos/{id:int}/horas-gestion", (int id) =>
    db.Gestiones.Where(g => g.PeriodoID == id).Select(g => g.Fila).ToList());

app.MapPost("/api/periodos/{id:int}/horas-gestion", (int id, Dictionary<string, string> datos, HttpContext ctx) =>
{
    var yo = Gerente(ctx, "cargar horas de gestión").Fila;
    db.NoFacturado(id);
    var caso = db.Caso(int.Parse(datos["casoId"]));
    db.Gestiones.Add(new Gestion
    {
        PeriodoID = id,
        Fila = new HorasGestionFila
        {
            HorasGestionID = db.NuevoId(), CasoID = caso.CasoID, Codigo = caso.Codigo, SecUserID = yo.SecUserID,
            Gerente = yo.NombreCompleto, Horas = decimal.Parse(datos["horas"], System.Globalization.CultureInfo.InvariantCulture),
            Motivo = datos.GetValueOrDefault("motivo"), CreatedAt = DateTime.Now,
        },
    });
});

app.MapDelete("/api/horas-gestion/{id:int}", (int id, HttpContext ctx) =>
{
    Gerente(ctx, "quitar horas de gestión");
    var gestion = Almacen.Hallar(db.Gestiones, g => g.Fila.HorasGestionID == id);
    db.NoFacturado(gestion.PeriodoID);
    db.Gestiones.Remove(gestion);
});

// ================================================================ Equipo e Inicio

bool Abierto(CasoDetalle c) => c.Estado != Estados.Cerrado;
bool Quieto(CasoDetalle c) => (DateTime.Today - (db.UltimaActividad(c.CasoID) ?? c.Registrado ?? DateTime.Today).Date).Days >= 7;

app.MapGet("/api/equipo/carga", (DateTime desde, DateTime hasta) => db.Usuarios.Where(u => u.Fila.Status == 1).Select(u =>
{
    var abiertos = db.Casos.Where(c => c.AsignadoID == u.Fila.SecUserID && Abierto(c)).ToList();
    return new CargaEquipoFila
    {
        SecUserID = u.Fila.SecUserID, NombreCompleto = u.Fila.NombreCompleto, Rol = u.Fila.Rol,
        HorasRango = db.Actividades.Where(a => a.SecUserID == u.Fila.SecUserID && a.Fecha.Date >= desde && a.Fecha.Date <= hasta).Sum(a => a.Horas),
        CasosAbiertos = abiertos.Count, SinAvance = abiertos.Count(Quieto),
    };
}).ToList());

app.MapGet("/api/equipo/{id:int}/casos", (int id) => db.Casos.Where(c => c.AsignadoID == id && Abierto(c)).Select(db.Detalle)
    .Select(c => new CasoAnalistaFila
    {
        CasoID = c.CasoID, Codigo = c.Codigo, Asunto = c.Asunto, Cliente = c.Cliente, Sistema = c.Sistema, Estado = c.Estado,
        FechaRecepcion = c.FechaRecepcion, UltimaActividad = db.UltimaActividad(c.CasoID), HorasAcumuladas = c.HorasAcumuladas,
    }).ToList());

app.MapGet("/api/mis-horas", (DateTime desde, DateTime hasta, HttpContext ctx) =>
{
    var yo = Yo(ctx).Fila.SecUserID;
    return Enumerable.Range(0, Math.Max(0, (hasta.Date - desde.Date).Days + 1)).Select(d => desde.Date.AddDays(d))
        .Select(dia => new HorasDiaFila
        {
            Fecha = dia, Horas = db.Actividades.Where(a => a.SecUserID == yo && a.Fecha.Date == dia).Sum(a => a.Horas),
        }).ToList();
});

app.MapGet("/api/inicio", (HttpContext ctx) =>
{
    var yo = Yo(ctx).Fila;
    var hoy = DateTime.Today;
    var vencidos = db.Periodos.Where(p => p.FechaFin < hoy && p.Estado != EstadoPeriodo.Facturado).ToList();
    var mios = db.Casos.Where(c => c.AsignadoID == yo.SecUserID && Abierto(c)).ToList();
    return new InicioResumen
    {
        Clientes = db.Clientes.Where(c => c.Status == 1).Select(c =>
        {
            var fila = new InicioClienteFila
            {
                ClienteID = c.ClienteID, Codigo = c.Codigo, Nombre = c.Nombre,
                PendientesFacturar = vencidos.Count(p => p.ClienteID == c.ClienteID),
            };
            if (db.Periodos.FirstOrDefault(p => p.ClienteID == c.ClienteID && p.FechaInicio <= hoy && p.FechaFin >= hoy) is { } p)
            {
                var pf = db.Fila(p);
                (fila.PeriodoID, fila.Numero, fila.Anio, fila.FechaInicio, fila.FechaFin) = (p.PeriodoID, p.Numero, p.Anio, p.FechaInicio, p.FechaFin);
                (fila.MetaHoras, fila.Horas, fila.TranscurridoPct, fila.CasosAbiertos) = (p.MetaHoras, pf.HorasAnalista, pf.TranscurridoPct, pf.CasosAbiertos);
            }
            return fila;
        }).ToList(),
        Facturacion = vencidos.OrderBy(p => p.FechaFin).Select(p =>
        {
            var pf = db.Fila(p);
            return new InicioFacturaFila
            {
                ClienteID = p.ClienteID, Cliente = Almacen.Hallar(db.Clientes, c => c.ClienteID == p.ClienteID).Nombre,
                PeriodoID = p.PeriodoID, Numero = p.Numero, Anio = p.Anio, FechaFin = p.FechaFin,
                DiasVencido = (hoy - p.FechaFin).Days, Horas = pf.HorasAnalista + pf.HorasGestion, Estado = (byte)p.Estado,
            };
        }).ToList(),
        Quietos = db.Casos.Where(c => Abierto(c) && (yo.Rol == (byte)RolUsuario.Gerente || c.AsignadoID == yo.SecUserID)
                && (db.UltimaActividad(c.CasoID) is null || Quieto(c)))
            .Select(db.Detalle).Select(c => new InicioCasoFila
            {
                CasoID = c.CasoID, Codigo = c.Codigo, Cliente = c.Cliente, Asunto = c.Asunto, Estado = c.Estado,
                UltimaActividad = db.UltimaActividad(c.CasoID), Registrado = c.Registrado ?? hoy,
            }).OrderBy(c => c.UltimaActividad ?? c.Registrado).ToList(),
        Kpis = new KpisInicio
        {
            MisAbiertos = mios.Count,
            NuevosSinTocar = mios.Count(c => c.Estado == Estados.Nuevo && db.UltimaActividad(c.CasoID) is null),
        },
    };
});

// ================================================================ Usuarios y asignaciones

app.MapGet("/api/usuarios", () => db.Usuarios.Select(u => u.Fila).ToList());

app.MapPost("/api/usuarios", (CrearUsuarioRequest r, HttpContext ctx) =>
{
    Gerente(ctx, "crear usuarios");
    if (db.Usuarios.Any(u => u.Fila.Login == r.Login)) throw new ReglaException($"Ya existe el login {r.Login}.");
    db.Usuarios.Add(new Usuario
    {
        Clave = r.Clave,
        Fila = new UsuarioFila
            { SecUserID = db.NuevoId(), Login = r.Login, NombreCompleto = r.NombreCompleto, Correo = r.Correo, Rol = r.Rol, Status = 1 },
    });
});

app.MapPut("/api/usuarios/{id:int}", (int id, UsuarioFila f) =>
{
    var u = Almacen.Hallar(db.Usuarios, x => x.Fila.SecUserID == id).Fila;
    (u.NombreCompleto, u.Correo, u.Rol, u.Status) = (f.NombreCompleto, f.Correo, f.Rol, f.Status);
});

app.MapPut("/api/usuarios/clave", (CambiarClaveRequest r, HttpContext ctx) =>
{
    var u = Almacen.Hallar(db.Usuarios, x => x.Fila.SecUserID == r.SecUserID);
    if (r.ClaveActual == "") Gerente(ctx, "resetear una clave");
    else if (r.ClaveActual != u.Clave) throw new ReglaException("La clave actual no coincide.");
    u.Clave = r.ClaveNueva;
});

app.MapGet("/api/usuarios/{id:int}/asignaciones", (int id) => db.Asignaciones.Where(a => a.SecUserID == id).Select(a =>
{
    a.Cliente = Almacen.Hallar(db.Clientes, c => c.ClienteID == a.ClienteID).Nombre;
    a.Sistema = db.Sistemas.FirstOrDefault(s => s.SistemaID == a.SistemaID)?.Nombre;
    return a;
}).ToList());

app.MapPost("/api/usuarios/{id:int}/asignaciones", (int id, NuevaAsignacion n) => db.Asignaciones.Add(new AsignacionFila
    { AsignacionID = db.NuevoId(), SecUserID = id, ClienteID = n.ClienteId, SistemaID = n.SistemaId }));

app.MapDelete("/api/asignaciones/{id:int}", (int id) =>
    db.Asignaciones.Remove(Almacen.Hallar(db.Asignaciones, a => a.AsignacionID == id)));

// ================================================================ Reportes

app.MapGet("/api/periodos/{id:int}/reporte.{ext}", (int id, string ext) =>
{
    var filas = db.CasosDe(db.Periodo(id).PeriodoID).Select(db.Detalle).Select(c => new ReporteFilaCaso
    {
        CasoID = c.CasoID, Codigo = c.Codigo, Sistema = c.Sistema, Tipo = c.Tipo == Tipos.Incidente ? "INC" : "RQ",
        Asunto = c.Asunto, Descripcion = c.Descripcion, Comentario = c.Comentario, HorasAnalista = db.HorasCaso(c.CasoID, id),
        HorasGestion = db.GestionCaso(c.CasoID, id), Estado = Reportes.EstadoTexto(c.Estado),
    }).ToList();
    return ext switch
    {
        "xlsx" => Results.File(Reportes.Xlsx(filas), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
        "pptx" => Results.File(Reportes.Pptx(filas), "application/vnd.openxmlformats-officedocument.presentationml.presentation"),
        "pdf" => Results.File(Reportes.Pdf(filas), "application/pdf"),
        _ => throw new ReglaException($"Este servidor no genera reportes .{ext}: usa xlsx, pptx o pdf."),
    };
});

app.Run();

public sealed record NuevaAsignacion(int ClienteId, int? SistemaId);
