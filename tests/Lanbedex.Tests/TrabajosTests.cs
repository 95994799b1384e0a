/*
 * Runs each desktop workflow through ApiClient against a live API server, calling the same
 * endpoints a screen would and in the same order, then reads back what the server stored. All
 * tests share one server process and its data, so each test builds its own client with a distinct
 * code. Checks on shared lists filter by ID or use lower bounds. ClienteListoAsync, NuevoCasoAsync
 * and Actividad set up the client, case and hours that most tests start from.
 */
using Lanbedex.Contracts;
using Lanbedex.Desktop.Services;
using Xunit;

namespace Lanbedex.Tests;

/// <summary>
/// Cada trabajo del escritorio por las llamadas que hace su pantalla, en su orden, con ApiClient
/// contra el stand-in del API.
/// </summary>
[Collection("api")]
public class TrabajosTests(ServidorApi servidor)
{
    /// <summary>
    /// Contracts and periods cover the current year, so one monthly period always contains today.
    /// </summary>
    private static readonly int Anio = DateTime.Today.Year;

    /// <summary>Lo que deja hecho el catálogo: cliente mensual con sistema, contrato del año y periodos.</summary>
    private static async Task<(int ClienteID, int SistemaID, List<PeriodoFila> Periodos)> ClienteListoAsync(ApiClient api, string codigo)
    {
        // Periodicidad 1 with 1200 contracted hours gives twelve periods with a goal of 100 hours
        // each, the figure EquipoMisHorasEInicio expects. Tests that check codes replace the
        // template set here.
        var id = await api.CrearClienteAsync(new ClienteFila
            { Codigo = codigo, Nombre = "Cliente " + codigo, Periodicidad = 1, PlantillaCodigo = "{CLIENTE}-{CORR3}", Status = 1 });
        await api.CrearSistemaAsync(id, new SistemaFila { Codigo = "ERP", Nombre = "ERP " + codigo, Status = 1 });
        await api.CrearContratoAsync(id, new ContratoFila
            { FechaInicio = new DateTime(Anio, 1, 1), FechaFin = new DateTime(Anio, 12, 31), HorasAnuales = 1200 });
        // Periods are generated from the contract just created. The returned tuple holds the
        // client's first system and the year's periods in the order the server lists them.
        await api.GenerarPeriodosAsync(id, Anio);
        return (id, (await api.SistemasAsync(id))![0].SistemaID, (await api.PeriodosAsync(id, Anio))!);
    }

    private static async Task<int> NuevoCasoAsync(ApiClient api, int clienteId, int sistemaId, int periodoId, string asunto = "Falla")
    {
        // The case is assigned to the logged-in user, which Cierre and EquipoMisHorasEInicio rely
        // on when they look up their own row. Tipo 1 produces the "RQ" segment in the Caso test.
        // The generated code is discarded here.
        var (casoId, _) = await api.CrearCasoAsync(new CrearCasoRequest
        {
            ClienteID = clienteId, SistemaID = sistemaId, PeriodoID = periodoId, Tipo = 1, Asunto = asunto,
            FechaRecepcion = DateTime.Today, AsignadoID = api.Usuario!.SecUserID,
        });
        return casoId;
    }

    /// <summary>
    /// Activities default to today and TipoActividad 2. Without a periodoId the request leaves the
    /// period to the server; Cierre passes one to aim at an invoiced period.
    /// </summary>
    private static Task Actividad(ApiClient api, int casoId, decimal horas, int? periodoId = null) =>
        api.RegistrarActividadAsync(new RegistrarActividadRequest
            { CasoID = casoId, Fecha = DateTime.Today, Horas = horas, TipoActividad = 2, Descripcion = "Trabajo", PeriodoID = periodoId });

    [Fact]
    public async Task Sesion_EntraConLaClaveCorrectaYNoConOtra()
    {
        var api = new ApiClient(servidor.Url);
        Assert.True(await api.HayServidorAsync());
        // A wrong password returns false rather than throwing, and the session is left with no
        // user.
        Assert.False(await api.LoginAsync("gerente", "otra"));
        Assert.Null(api.Usuario);
        Assert.True(await api.LoginAsync("gerente", "lanbedex"));
        Assert.Equal((byte)RolUsuario.Gerente, api.Usuario!.Rol);

        // Nothing listens on a freshly freed port, so HayServidorAsync reports false instead of
        // throwing.
        Assert.False(await new ApiClient($"http://127.0.0.1:{ServidorApi.PuertoLibre()}").HayServidorAsync());
    }

    [Fact]
    public async Task Catalogo_ClienteSistemaContactoContratoPeriodosYPlantilla()
    {
        var api = await servidor.GerenteAsync();
        // Periodicidad 3 splits the year into four periods: 800 hours / 4 gives 200 per period,
        // and the second period ends on June 30.
        var id = await api.CrearClienteAsync(new ClienteFila
            { Codigo = "CAT", Nombre = "Catálogo SA", Periodicidad = 3, PlantillaCodigo = "{TIPO}-{ANIO}-{MES}/{CORR3}", Status = 1 });
        await api.CrearSistemaAsync(id, new SistemaFila { Codigo = "WEB", Nombre = "Portal", Color = "#3B82F6", Status = 1 });
        await api.CrearContactoAsync(id, new ContactoFila { NombreCompleto = "Ana Ruiz", RolContacto = 1, Status = 1 });
        await api.CrearContratoAsync(id, new ContratoFila
            { FechaInicio = new DateTime(Anio, 1, 1), FechaFin = new DateTime(Anio, 12, 31), HorasAnuales = 800 });
        await api.GenerarPeriodosAsync(id, Anio);
        // Saving a template replaces the one given at creation; ClientesAsync confirms this below.
        await api.GuardarPlantillaAsync(id, "{CLIENTE}-{AA}-{CORR2}");

        Assert.Equal("Portal", Assert.Single((await api.SistemasAsync(id))!).Nombre);
        Assert.Equal("Ana Ruiz", Assert.Single((await api.ContactosAsync(id))!).NombreCompleto);
        Assert.Equal(800, Assert.Single((await api.ContratosAsync(id))!).HorasAnuales);
        var periodos = (await api.PeriodosAsync(id, Anio))!;
        Assert.Equal([1, 2, 3, 4], periodos.Select(p => (int)p.Numero));
        Assert.All(periodos, p => Assert.Equal(200, p.MetaHoras));
        Assert.Equal(new DateTime(Anio, 6, 30), periodos[1].FechaFin);
        Assert.Equal("{CLIENTE}-{AA}-{CORR2}", (await api.ClientesAsync())!.Single(c => c.ClienteID == id).PlantillaCodigo);
    }

    [Fact]
    public async Task Caso_CreadoConSuCodigoLeidoEditadoComentadoYMovido()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "CAS");
        await api.GuardarPlantillaAsync(cli, "{CLIENTE}-{TIPO}-{ANIO}-{CORR3}");
        // The correlative is shared across types. The incident gets 001, and the next case, of
        // Tipo 1, gets 002 with segment RQ.
        var (_, primero) = await api.CrearCasoAsync(new CrearCasoRequest
            { ClienteID = cli, SistemaID = sis, PeriodoID = periodos[0].PeriodoID, Tipo = Tipos.Incidente, Asunto = "Caída", FechaRecepcion = DateTime.Today });
        Assert.Equal($"CAS-INC-{DateTime.Today.Year}-001", primero);
        var id = await NuevoCasoAsync(api, cli, sis, periodos[0].PeriodoID);

        var caso = (await api.CasoAsync(id))!;
        Assert.Equal(($"CAS-RQ-{DateTime.Today.Year}-002", "Cliente CAS", Estados.Nuevo), (caso.Codigo, caso.Cliente, caso.Estado));
        caso.Asunto = "Falla corregida";
        // Setting the state to closed through ActualizarCasoAsync is enough for FechaCierre to be
        // filled.
        caso.Estado = Estados.Cerrado;
        await api.ActualizarCasoAsync(caso);
        await api.GuardarComentarioAsync(id, "Se corrigió el índice.");
        await Actividad(api, id, 2);
        // The move comes after the activity exists, so the test can check that the activity
        // follows the case and records the period it came from.
        await api.MoverCasoAsync(id, periodos[1].PeriodoID);

        caso = (await api.CasoAsync(id))!;
        Assert.Equal(("Falla corregida", Estados.Cerrado, "Se corrigió el índice.", periodos[1].PeriodoID),
            (caso.Asunto, caso.Estado, caso.Comentario, caso.PeriodoID));
        Assert.NotNull(caso.FechaCierre);
        var actividad = Assert.Single((await api.ActividadesAsync(id))!);
        Assert.Equal((periodos[1].PeriodoID, periodos[0].PeriodoID), (actividad.PeriodoID, actividad.MovidoDePeriodoID));
        Assert.Contains((await api.CasosAsync(periodos[1].PeriodoID))!, c => c.CasoID == id);
    }

    [Fact]
    public async Task Actividades_RegistradaEditadaYEliminada_LasHorasSiguen()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "ACT");
        var periodo = periodos[0].PeriodoID;
        var id = await NuevoCasoAsync(api, cli, sis, periodo);

        await Actividad(api, id, 1.5m);
        var fila = Assert.Single((await api.ActividadesAsync(id))!);
        // The analyst name comes from the logged-in user, not from the request.
        Assert.Equal((1.5m, "Gerente Lanbedex"), (fila.Horas, fila.Analista));
        // The update sends no PeriodoID. The new hours then appear in three totals: the case's
        // accumulated hours, the period's analyst hours and the case's hours in that period.
        await api.ActualizarActividadAsync(fila.ActividadID, new RegistrarActividadRequest
            { CasoID = id, Fecha = fila.Fecha, Horas = 2.25m, TipoActividad = 1, Descripcion = "Análisis" });
        Assert.Equal(2.25m, (await api.CasoAsync(id))!.HorasAcumuladas);
        Assert.Equal(2.25m, (await api.PeriodosAsync(cli, Anio))![0].HorasAnalista);
        Assert.Equal(2.25m, Assert.Single((await api.CasosAsync(periodo))!).HorasPeriodo);

        // Deleting the only activity brings the case total back to 0.
        await api.EliminarActividadAsync(fila.ActividadID);
        Assert.Empty((await api.ActividadesAsync(id))!);
        Assert.Equal(0, (await api.CasoAsync(id))!.HorasAcumuladas);
    }

    [Fact]
    public async Task ArchivosYCorreos_RegistradosListadosYQuitados()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "ARC");
        var id = await NuevoCasoAsync(api, cli, sis, periodos[0].PeriodoID);
        var codigo = (await api.CasoAsync(id))!.Codigo;

        // The relative path is built like a case folder. Only its file name is stored, with the
        // login as the author.
        await api.AgregarArchivoAsync(id, Path.Combine("1ER", "20260105_Falla", "log.txt"));
        var archivo = Assert.Single((await api.ArchivosAsync(id))!);
        Assert.Equal(("log.txt", "gerente"), (archivo.NombreArchivo, archivo.CreatedBy));
        await api.QuitarArchivoAsync(archivo.ArchivoID);
        Assert.Empty((await api.ArchivosAsync(id))!);

        // Linking a mail with role 1 also marks the case as created from mail.
        await api.VincularCorreoAsync(id, new RegistrarCorreoRequest
            { MessageId = "msg-arc", ConversationId = "conv-arc", Asunto = "Se cayó", RolCorreo = 1 });
        var correo = Assert.Single((await api.CorreosDeCasoAsync(id))!);
        Assert.Equal("SOLICITUD", correo.RolTexto);
        Assert.True(Assert.Single((await api.CasosAsync(periodos[0].PeriodoID))!).DesdeCorreo);
        // CorreosVinculadosAsync lists links from every case on the shared server, so the row is
        // found by its MessageId.
        var vinculo = Assert.Single((await api.CorreosVinculadosAsync())!, v => v.MessageId == "msg-arc");
        Assert.Equal((id, codigo, "conv-arc"), (vinculo.CasoID, vinculo.Codigo, vinculo.ConversationId));

        await api.DesvincularCorreoAsync(correo.CorreoID);
        Assert.Empty((await api.CorreosDeCasoAsync(id))!);
        Assert.DoesNotContain((await api.CorreosVinculadosAsync())!, v => v.MessageId == "msg-arc");
    }

    [Fact]
    public async Task Cierre_ParteCambiosConsolidacionYFactura()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "CIE");
        var (p1, p2) = (periodos[0].PeriodoID, periodos[1].PeriodoID);
        var yo = api.Usuario!.SecUserID;
        var id = await NuevoCasoAsync(api, cli, sis, p1);
        await Actividad(api, id, 3);

        // Before closing, the manager's share of the period shows the 3 hours, one case and a part
        // not yet closed.
        var mia = (await api.CierresAsync(p1))!.Single(c => c.SecUserID == yo);
        Assert.Equal((3m, 1, true), (mia.HorasRegistradas, mia.Casos, mia.SinCerrar));
        await api.CerrarParteAsync(p1, yo);
        // Closing the same part twice is a business-rule error. It reaches the client as
        // ReglaDeNegocioException carrying the server's message.
        var rechazo = await Assert.ThrowsAsync<ReglaDeNegocioException>(() => api.CerrarParteAsync(p1, yo));
        Assert.Equal("Esa parte del periodo ya está cerrada.", rechazo.Message);

        // Lo que llega después del cierre queda como cambio hasta que se acepta.
        await Actividad(api, id, 1);
        // The hour logged after the close leaves the snapshot at 3 and the current total at 4. It
        // counts as one pending change until it is accepted by its detail ID.
        var cambio = Assert.Single((await api.CambiosAsync(p1))!);
        Assert.Equal((3m, 4m), (cambio.HorasFoto, cambio.HorasActuales));
        Assert.Equal(1, (await api.CierresAsync(p1))!.Single(c => c.SecUserID == yo).CambiosPendientes);
        await api.AceptarCambioAsync(cambio.CierreDetalleID);
        // A case created after the close has no row in the snapshot. Its change therefore comes
        // with CierreDetalleID 0 and is accepted by sending the whole row with the period.
        var otro = await NuevoCasoAsync(api, cli, sis, p1, "Otra");
        await Actividad(api, otro, 1);
        var nuevo = Assert.Single((await api.CambiosAsync(p1))!);
        Assert.Equal(0, nuevo.CierreDetalleID);
        await api.AceptarCambioNuevoAsync(p1, nuevo);
        Assert.Empty((await api.CambiosAsync(p1))!);

        // Invoicing is refused at this point but succeeds after consolidation. Consolidating
        // carries the still-open case into the next period with Arrastrado set to 1.
        await Assert.ThrowsAsync<ReglaDeNegocioException>(() => api.FacturarAsync(p1));
        await api.ConsolidarAsync(p1);
        var arrastrado = (await api.CasosAsync(p2))!.Single(c => c.CasoID == id);
        Assert.Equal(1, arrastrado.Arrastrado);
        // Once invoiced, the period records the Facturado state and a timestamp, and any activity
        // aimed at it is rejected.
        await api.FacturarAsync(p1);
        var facturado = (await api.PeriodosAsync(cli, Anio))![0];
        Assert.Equal((byte)EstadoPeriodo.Facturado, facturado.Estado);
        Assert.NotNull(facturado.FacturadoAt);
        await Assert.ThrowsAsync<ReglaDeNegocioException>(() => Actividad(api, id, 1, p1));
    }

    [Fact]
    public async Task HorasGestion_AgregadasYQuitadas()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "GES");
        var periodo = periodos[0].PeriodoID;
        var id = await NuevoCasoAsync(api, cli, sis, periodo);

        // Management hours are tied to a case, and they add to both the period total and that
        // case's row.
        await api.AgregarHorasGestionAsync(periodo, id, 1.5m, "Reunión con el cliente");
        var gestion = Assert.Single((await api.HorasGestionAsync(periodo))!);
        Assert.Equal((1.5m, "Gerente Lanbedex", "Reunión con el cliente"), (gestion.Horas, gestion.Gerente, gestion.Motivo));
        Assert.Equal(1.5m, (await api.PeriodosAsync(cli, Anio))![0].HorasGestion);
        Assert.Equal(1.5m, Assert.Single((await api.CasosAsync(periodo))!).HorasGestion);

        // Removing the entry brings the period total back to 0.
        await api.QuitarHorasGestionAsync(gestion.HorasGestionID);
        Assert.Empty((await api.HorasGestionAsync(periodo))!);
        Assert.Equal(0, (await api.PeriodosAsync(cli, Anio))![0].HorasGestion);
    }

    [Fact]
    public async Task Busqueda_PorTextoYPorCliente()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "BUS");
        var id = await NuevoCasoAsync(api, cli, sis, periodos[0].PeriodoID, "Impresora ATASCADA en bodega");

        // Matching ignores letter case, so lowercase "atascada" finds "ATASCADA". Single also
        // requires that no other test on the shared server uses that word.
        var hallado = Assert.Single((await api.BuscarAsync("atascada"))!);
        Assert.Equal((id, "Cliente BUS"), (hallado.CasoID, hallado.Cliente));
        // Filtering by the owning client still finds the case, while a client ID 1000 higher
        // matches none.
        Assert.Single((await api.BuscarAsync("bodega", cli, visibles: true))!);
        Assert.Empty((await api.BuscarAsync("bodega", cli + 1000))!);
    }

    [Fact]
    public async Task EquipoMisHorasEInicio()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "EQU");
        var hoy = DateTime.Today;
        // This is the period whose dates contain today, the one the dashboard card and the team
        // load refer to.
        var actual = periodos.Single(p => p.FechaInicio <= hoy && p.FechaFin >= hoy).PeriodoID;
        var id = await NuevoCasoAsync(api, cli, sis, actual);
        await Actividad(api, id, 2);
        var sinTocar = await NuevoCasoAsync(api, cli, sis, actual, "Sin tocar");
        var yo = api.Usuario!.SecUserID;

        // Other tests log hours for the same user on the same day, so totals are checked as lower
        // bounds.
        var carga = (await api.CargaEquipoAsync(hoy, hoy))!.Single(c => c.SecUserID == yo);
        Assert.True(carga.HorasRango >= 2 && carga.CasosAbiertos >= 1);
        Assert.Contains((await api.CasosDeAnalistaAsync(yo))!, c => c.CasoID == id && c.UltimaActividad == hoy);
        // There is one row per day of the range, three here, including days with no hours.
        var horas = (await api.MisHorasAsync(hoy.AddDays(-2), hoy))!;
        Assert.Equal([hoy.AddDays(-2), hoy.AddDays(-1), hoy], horas.Select(h => h.Fecha));
        Assert.True(horas[2].Horas >= 2);

        var inicio = (await api.InicioAsync())!;
        var tarjeta = inicio.Clientes.Single(c => c.ClienteID == cli);
        // The card shows the current period, with a goal of 1200 / 12 = 100 and the 2 hours
        // logged.
        Assert.Equal((actual, 100m, 2m), (tarjeta.PeriodoID!.Value, tarjeta.MetaHoras!.Value, tarjeta.Horas));
        // Every period of this client that ended before today counts as pending, because none of
        // them was invoiced.
        Assert.Equal(periodos.Count(p => p.FechaFin < hoy), tarjeta.PendientesFacturar);
        Assert.True(inicio.Kpis.MisAbiertos >= 2 && inicio.Kpis.NuevosSinTocar >= 1);
        // The case with no activity is idle and "nuevo", while the one with hours today is not
        // listed.
        Assert.Equal("nuevo", inicio.Quietos.Single(q => q.CasoID == sinTocar).QuietoTexto);
        Assert.DoesNotContain(inicio.Quietos, q => q.CasoID == id);
    }

    [Fact]
    public async Task Usuarios_AsignacionesYCambioDeClave()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, _) = await ClienteListoAsync(api, "USU");
        // A user created by the manager can log in right away with the password given here.
        await api.CrearUsuarioAsync(new CrearUsuarioRequest { Login = "ana", NombreCompleto = "Ana Ruiz", Clave = "secreta1" });
        var ana = (await api.UsuariosAsync())!.Single(u => u.Login == "ana");
        ana.NombreCompleto = "Ana María Ruiz";
        await api.ActualizarUsuarioAsync(ana);
        Assert.Equal("Ana María Ruiz", (await api.UsuariosAsync())!.Single(u => u.Login == "ana").NombreCompleto);

        // An assignment pairs a user with a client and one of its systems, and the list returns
        // their names.
        await api.AgregarAsignacionAsync(ana.SecUserID, cli, sis);
        var asignacion = Assert.Single((await api.AsignacionesAsync(ana.SecUserID))!);
        Assert.Equal(("Cliente USU", "ERP USU"), (asignacion.Cliente, asignacion.Sistema));
        await api.QuitarAsignacionAsync(asignacion.AsignacionID);
        Assert.Empty((await api.AsignacionesAsync(ana.SecUserID))!);

        // The password change is made from the user's own session, and a wrong current password is
        // a business-rule error.
        var sesionAna = new ApiClient(servidor.Url);
        Assert.True(await sesionAna.LoginAsync("ana", "secreta1"));
        await Assert.ThrowsAsync<ReglaDeNegocioException>(() => sesionAna.CambiarClaveAsync(
            new CambiarClaveRequest { SecUserID = ana.SecUserID, ClaveActual = "otra", ClaveNueva = "nueva123" }));
        await sesionAna.CambiarClaveAsync(new CambiarClaveRequest { SecUserID = ana.SecUserID, ClaveActual = "secreta1", ClaveNueva = "nueva123" });
        // A brand-new client logs in with the new password, so the change was stored on the
        // server.
        Assert.True(await new ApiClient(servidor.Url).LoginAsync("ana", "nueva123"));
    }

    [Fact]
    public async Task Reporte_XlsxYPptx()
    {
        var api = await servidor.GerenteAsync();
        var (cli, sis, periodos) = await ClienteListoAsync(api, "REP");
        var caso = await api.CasoAsync(await NuevoCasoAsync(api, cli, sis, periodos[0].PeriodoID));

        var bytes = await api.ReporteXlsxAsync(periodos[0].PeriodoID);
        // An XLSX file is a ZIP package, so its first two bytes are "PK".
        Assert.Equal("PK"u8.ToArray(), bytes[..2]);
        // The PPTX is also opened as a ZIP, and the first slide's XML must contain the case code.
        using var pptx = new System.IO.Compression.ZipArchive(new MemoryStream(await api.ReporteAsync(periodos[0].PeriodoID, "pptx")));
        using var diapositiva = new StreamReader(pptx.GetEntry("ppt/slides/slide1.xml")!.Open());
        Assert.Contains(caso!.Codigo, diapositiva.ReadToEnd());
    }
}
