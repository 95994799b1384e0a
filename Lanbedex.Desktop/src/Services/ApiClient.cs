/*
 * Wraps the server's HTTP API in one async method per endpoint, all sharing a single HttpClient
 * whose cookie container keeps the cookie set by the login response and sends it on every later
 * request. Reads go through GetAsync, which checks the status and then deserializes the JSON body.
 * Writes post, put or delete JSON and pass the response to LanzarSiFallo. LanzarSiFallo turns a
 * 409 Conflict into ReglaDeNegocioException with the server's message, and any other failure into
 * HttpRequestException, so callers can tell a business-rule rejection from a server or network
 * error. Usuario holds the logged-in user from a successful LoginAsync until CerrarSesionAsync.
 */
using System.Net;
using System.Net.Http.Json;
using Lanbedex.Contracts;

namespace Lanbedex.Desktop.Services;

/// <summary>Cliente HTTP del API. Gestiona el login con cookie de sesión.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// The one client for the instance's lifetime. Its handler owns the CookieContainer, so
    /// replacing this client would drop the session cookie for every method.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// baseUrl must be an absolute URI; new Uri throws UriFormatException otherwise.
    /// </summary>
    public ApiClient(string baseUrl)
    {
        // CookieContainer conserva la cookie de sesión entre llamadas
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true })
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Null before login, after a failed login and after CerrarSesionAsync.
    /// </summary>
    public UsuarioActual? Usuario { get; private set; }

    /// <summary>true si hay un servidor Lanbedex respondiendo. No necesita sesión ni base de datos.</summary>
    public async Task<bool> HayServidorAsync()
    {
        // Any 2xx counts as a server. A refused connection or a 30-second timeout returns false
        // instead of throwing.
        try { return (await _http.GetAsync("/api/ping")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    // ===== Autenticación =====

    public async Task<bool> LoginAsync(string login, string clave)
    {
        // The cookie in this response goes into the handler's container and is sent with all later
        // calls.
        var resp = await _http.PostAsJsonAsync("/api/auth/login",
            new LoginRequest { Login = login, Clave = clave });

        // 401 is the only status read as bad credentials. This method does not use LanzarSiFallo,
        // so here even a 409 becomes a plain HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return false; // credenciales inválidas
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"El servidor respondió {(int)resp.StatusCode}. Revisa el log del API.");

        // A 2xx whose body is JSON null leaves Usuario null, and the login reports false.
        Usuario = await resp.Content.ReadFromJsonAsync<UsuarioActual>();
        return Usuario is not null;
    }

    /// <summary>Cierra la sesión en el API.</summary>
    public async Task CerrarSesionAsync()
    {
        // Network errors and timeouts are swallowed, and the response status is not checked. The
        // local user is cleared in every case.
        try { await _http.PostAsync("/api/auth/logout", null); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* ya está cerrada */ }
        Usuario = null;
    }

    // ===== Catálogos =====

    public Task<List<ClienteFila>?> ClientesAsync() => GetAsync<List<ClienteFila>>("/api/clientes");
    /// <summary>
    /// The year goes in the query string. For example, clienteId 7 and anio 3 give
    /// "/api/clientes/7/periodos?anio=3".
    /// </summary>
    public Task<List<PeriodoFila>?> PeriodosAsync(int clienteId, int anio) =>
        GetAsync<List<PeriodoFila>>($"/api/clientes/{clienteId}/periodos?anio={anio}");
    public Task<List<SistemaFila>?> SistemasAsync(int clienteId) =>
        GetAsync<List<SistemaFila>>($"/api/clientes/{clienteId}/sistemas");

    // ===== Casos y actividades =====

    public Task<List<CasoFila>?> CasosAsync(int periodoId) =>
        GetAsync<List<CasoFila>>($"/api/periodos/{periodoId}/casos");
    public Task<CasoDetalle?> CasoAsync(int casoId) =>
        GetAsync<CasoDetalle>($"/api/casos/{casoId}");
    public Task<List<ActividadFila>?> ActividadesAsync(int casoId) =>
        GetAsync<List<ActividadFila>>($"/api/casos/{casoId}/actividades");

    // ===== Alta de casos (V20: CrearCaso / TReasigna) =====

    /// <summary>Alta normal o reasignación del solicitante (el servidor lo decide por la jerarquía).</summary>
    public async Task<(int CasoID, string Codigo)> CrearCasoAsync(CrearCasoRequest req)
    {
        // The request is serialized with the System.Net.Http.Json web defaults (camelCase), and
        // the response is read back case-insensitively.
        var resp = await _http.PostAsJsonAsync("/api/casos", req);
        // Checked before reading, so an error body is never parsed as CasoCreado.
        await LanzarSiFallo(resp);
        var r = await resp.Content.ReadFromJsonAsync<CasoCreado>();
        // The call expects a body on success and returns the new id and code as a tuple.
        return (r!.CasoID, r.Codigo);
    }

    /// <summary>Guarda estado/solución/solicitante/prioridad. Al Cerrado registra hora cierre + cierre_nid.</summary>
    public async Task ActualizarCasoAsync(CasoDetalle caso)
    {
        // Sends the whole CasoDetalle; the id in the URL comes from the object itself.
        var resp = await _http.PutAsJsonAsync($"/api/casos/{caso.CasoID}", caso);
        await LanzarSiFallo(resp);
    }

    /// <summary>Guarda SOLO la descripción. No altera fecha_mod (V20: el comentario tocaba la hora).</summary>
    public async Task GuardarComentarioAsync(int casoId, string comentario)
    {
        // Only Comentario is filled in; the other properties go out with their defaults. The
        // dedicated /comentario route is what limits the change to the description.
        var resp = await _http.PutAsJsonAsync($"/api/casos/{casoId}/comentario", new CasoDetalle { Comentario = comentario });
        await LanzarSiFallo(resp);
    }

    /// <summary>Vista de tolerancia (ene/feb): los comentarios reescritos del caso por período.</summary>
    public async Task<string> ComentarioConcatenadoAsync(int casoId, int? periodoId = null)
    {
        // periodoId is added only when given. For example, casoId 12 with periodoId 3 gives
        // "/api/casos/12/comentario-concatenado?periodoId=3", and with null it gives no query.
        var r = await GetAsync<ComentarioConcatenado>($"/api/casos/{casoId}/comentario-concatenado"
                                                      + (periodoId == null ? "" : $"?periodoId={periodoId}"));
        return r!.Concatenado;
    }
    /// <summary>
    /// Private shapes for single-purpose responses. The property names must match the JSON names,
    /// ignoring case.
    /// </summary>
    private sealed class ComentarioConcatenado { public string Concatenado { get; set; } = ""; }

    private sealed class CasoCreado
    {
        public int CasoID { get; set; }
        public string Codigo { get; set; } = "";
    }

    // ===== Clientes y Sistemas: alta/edición =====

    public async Task<int> CrearClienteAsync(ClienteFila c)
    {
        var resp = await _http.PostAsJsonAsync("/api/clientes", c);
        await LanzarSiFallo(resp);
        // The server's reply is read as an object holding only ClienteID, the id of the new
        // client.
        return (await resp.Content.ReadFromJsonAsync<IdCliente>())!.ClienteID;
    }

    public async Task ActualizarClienteAsync(ClienteFila c)
    {
        // As with the other updates, the target id is taken from the row being saved.
        var resp = await _http.PutAsJsonAsync($"/api/clientes/{c.ClienteID}", c);
        await LanzarSiFallo(resp);
    }

    public async Task CrearSistemaAsync(int clienteId, SistemaFila s)
    {
        var resp = await _http.PostAsJsonAsync($"/api/clientes/{clienteId}/sistemas", s);
        await LanzarSiFallo(resp);
    }

    public async Task ActualizarSistemaAsync(SistemaFila s)
    {
        var resp = await _http.PutAsJsonAsync($"/api/sistemas/{s.SistemaID}", s);
        await LanzarSiFallo(resp);
    }

    // Contactos y Contratos: mismo patrón alta + edición.

    public Task<List<ContactoFila>?> ContactosAsync(int clienteId) =>
        GetAsync<List<ContactoFila>>($"/api/clientes/{clienteId}/contactos");

    public async Task CrearContactoAsync(int clienteId, ContactoFila c)
    {
        var resp = await _http.PostAsJsonAsync($"/api/clientes/{clienteId}/contactos", c);
        await LanzarSiFallo(resp);
    }

    public async Task ActualizarContactoAsync(ContactoFila c)
    {
        var resp = await _http.PutAsJsonAsync($"/api/contactos/{c.ContactoID}", c);
        await LanzarSiFallo(resp);
    }

    public Task<List<ContratoFila>?> ContratosAsync(int clienteId) =>
        GetAsync<List<ContratoFila>>($"/api/clientes/{clienteId}/contratos");

    public async Task CrearContratoAsync(int clienteId, ContratoFila c)
    {
        var resp = await _http.PostAsJsonAsync($"/api/clientes/{clienteId}/contratos", c);
        await LanzarSiFallo(resp);
    }

    public async Task ActualizarContratoAsync(ContratoFila c)
    {
        var resp = await _http.PutAsJsonAsync($"/api/contratos/{c.ContratoID}", c);
        await LanzarSiFallo(resp);
    }

    public async Task GenerarPeriodosAsync(int clienteId, int anio)
    {
        // Empty POST body; the client and the year travel in the path only.
        var resp = await _http.PostAsync($"/api/clientes/{clienteId}/periodos/{anio}", null);
        await LanzarSiFallo(resp);
    }

    /// <summary>V20: TClientes PlantillaCodigo — cómo se llama la carpeta mensual.</summary>
    public async Task GuardarPlantillaAsync(int clienteId, string plantilla)
    {
        // The same partial-object pattern as the comment: only PlantillaCodigo carries a value.
        var resp = await _http.PutAsJsonAsync($"/api/clientes/{clienteId}/plantilla",
            new ClienteFila { PlantillaCodigo = plantilla });
        await LanzarSiFallo(resp);
    }

    private sealed class IdCliente { public int ClienteID { get; set; } }

    // ===== Archivos del caso =====

    public Task<List<ArchivoFila>?> ArchivosAsync(int casoId) =>
        GetAsync<List<ArchivoFila>>($"/api/casos/{casoId}/archivos");

    /// <summary>
    /// tipoArchivo and origen default to 1 when the caller omits them.
    /// </summary>
    public async Task AgregarArchivoAsync(int casoId, string rutaRelativa, byte tipoArchivo = 1, byte origen = 1)
    {
        var resp = await _http.PostAsJsonAsync($"/api/casos/{casoId}/archivos",
            new RegistrarArchivoRequest { RutaRelativa = rutaRelativa, TipoArchivo = tipoArchivo, Origen = origen });
        await LanzarSiFallo(resp);
    }

    public async Task QuitarArchivoAsync(int archivoId)
    {
        var resp = await _http.DeleteAsync($"/api/archivos/{archivoId}");
        await LanzarSiFallo(resp);
    }

    /// <summary>V20: TCasos CarpetaRuta — persiste la subruta relativa ya creada.</summary>
    public async Task FijarCarpetaCasoAsync(int casoId, string carpetaRuta)
    {
        // Only CarpetaRuta is set. CarpetaCasos.AsegurarAsync calls this after creating the folder
        // on disk, then stores the same relative path in its local CasoDetalle.
        var resp = await _http.PutAsJsonAsync($"/api/casos/{casoId}/carpeta",
            new CasoDetalle { CarpetaRuta = carpetaRuta });
        await LanzarSiFallo(resp);
    }

    // ===== Correos vinculados (V20: adjuntos[] del ControlGestion.json) =====

    public Task<List<CorreoFila>?> CorreosDeCasoAsync(int casoId) =>
        GetAsync<List<CorreoFila>>($"/api/casos/{casoId}/correos");

    /// <summary>V20 HabilitaRemoverAdjunto: el usuario de la cuenta o Administrador.</summary>
    public async Task DesvincularCorreoAsync(int correoId)
    {
        var resp = await _http.DeleteAsync($"/api/correos/{correoId}");
        await LanzarSiFallo(resp);
    }

    // ===== Actividades =====

    public async Task VincularCorreoAsync(int casoId, RegistrarCorreoRequest req)
    {
        var resp = await _http.PostAsJsonAsync($"/api/casos/{casoId}/correos", req);
        await LanzarSiFallo(resp);
    }

    public Task<List<VinculoCorreoFila>?> CorreosVinculadosAsync() =>
        GetAsync<List<VinculoCorreoFila>>("/api/correos/vinculados");

    public async Task RegistrarActividadAsync(RegistrarActividadRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/actividades", req);
        await LanzarSiFallo(resp);
    }

    public async Task EliminarActividadAsync(int actividadId)
    {
        var resp = await _http.DeleteAsync($"/api/actividades/{actividadId}");
        await LanzarSiFallo(resp);
    }

    // ===== Cierre Parte y facturación (V20: bbtnCerrarPartClick / bbtnFacturarClick) =====

    public Task<List<CierreFila>?> CierresAsync(int periodoId) =>
        GetAsync<List<CierreFila>>($"/api/periodos/{periodoId}/cierres");

    /// <summary>Cierra el Parte de un analista (está bloqueado con pendientes o activos).</summary>
    public async Task CerrarParteAsync(int periodoId, int deUsuarioId)
    {
        // deUsuarioId picks whose Parte is closed. A POST to this path closes it, and
        // ReabrirCierreAsync sends DELETE to the same path to reopen it.
        var resp = await _http.PostAsync($"/api/periodos/{periodoId}/cierres/{deUsuarioId}", null);
        await LanzarSiFallo(resp);
    }

    /// <summary>Reabre el Parte: permite corregir y el sistema lo registra al cierre.</summary>
    public async Task ReabrirCierreAsync(int periodoId, int deUsuarioId)
    {
        var resp = await _http.DeleteAsync($"/api/periodos/{periodoId}/cierres/{deUsuarioId}");
        await LanzarSiFallo(resp);
    }

    public Task<List<CambioPostCierreFila>?> CambiosAsync(int periodoId) =>
        GetAsync<List<CambioPostCierreFila>>($"/api/periodos/{periodoId}/cambios");

    /// <summary>Acepta un cambio posterior: se refleja en el cierre congelado pero sigue marcado.</summary>
    public async Task AceptarCambioAsync(int cierreDetalleId)
    {
        var resp = await _http.PostAsync($"/api/cambios/{cierreDetalleId}/aceptar", null);
        await LanzarSiFallo(resp);
    }

    /// <summary>V20 ButtonAceptarNuevoElementoClick: acepta y alinea toda la línea con el caso.</summary>
    public async Task AceptarCambioNuevoAsync(int periodoId, CambioPostCierreFila cambio)
    {
        // Posts the whole change row, not just its id as AceptarCambioAsync does.
        var resp = await _http.PostAsJsonAsync($"/api/periodos/{periodoId}/cambios/aceptar-nuevo", cambio);
        await LanzarSiFallo(resp);
    }

    public async Task ConsolidarAsync(int periodoId)
    {
        var resp = await _http.PostAsync($"/api/periodos/{periodoId}/consolidar", null);
        await LanzarSiFallo(resp);
    }

    public async Task FacturarAsync(int periodoId)
    {
        var resp = await _http.PostAsync($"/api/periodos/{periodoId}/facturar", null);
        await LanzarSiFallo(resp);
    }

    /// <summary>V20 HorassTE: totales por cliente y analista del mes.</summary>
    public Task<List<HorasGestionFila>?> HorasGestionAsync(int periodoId) =>
        GetAsync<List<HorasGestionFila>>($"/api/periodos/{periodoId}/horas-gestion");

    /// <summary>V20 HorassTECasos: atribuye tiempo de gestión a un caso del período.</summary>
    public async Task AgregarHorasGestionAsync(int periodoId, int casoId, decimal horas, string motivo)
    {
        // Every value is sent as a JSON string. horas is formatted with the invariant culture, so
        // 1.5m always becomes "1.5", never "1,5" under a culture that uses a decimal comma.
        var resp = await _http.PostAsJsonAsync($"/api/periodos/{periodoId}/horas-gestion",
            new Dictionary<string, string>
            {
                ["casoId"] = casoId.ToString(),
                ["horas"] = horas.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["motivo"] = motivo
            });
        await LanzarSiFallo(resp);
    }

    public async Task QuitarHorasGestionAsync(int horasGestionId)
    {
        var resp = await _http.DeleteAsync($"/api/horas-gestion/{horasGestionId}");
        await LanzarSiFallo(resp);
    }

    /// <summary>V20 MenuMoveTORefa: mover caso a otro período del mismo año.</summary>
    public async Task MoverCasoAsync(int casoId, int aPeriodoId)
    {
        // The target period travels in the path, and the request has no body.
        var resp = await _http.PostAsync($"/api/casos/{casoId}/mover/{aPeriodoId}", null);
        await LanzarSiFallo(resp);
    }

    /// <summary>V20 TabActividad: modificar una actividad existente.</summary>
    public async Task ActualizarActividadAsync(int actividadId, RegistrarActividadRequest req)
    {
        var resp = await _http.PutAsJsonAsync($"/api/actividades/{actividadId}", req);
        await LanzarSiFallo(resp);
    }

    // ===== Búsqueda de casos =====

    public Task<List<BusquedaFila>?> BuscarAsync(string texto, int? clienteId = null, bool visibles = false)
    {
        // A null texto becomes empty, and EscapeDataString keeps characters such as "&" from
        // splitting the query ("a&b" becomes "a%26b"). Optional filters are added only when set.
        // For example, "red", clienteId 4 and visibles true give
        // "/api/casos/buscar?texto=red&clienteId=4&visibles=true".
        var q = $"/api/casos/buscar?texto={Uri.EscapeDataString(texto ?? "")}"
                + (clienteId is null ? "" : $"&clienteId={clienteId}")
                + (visibles ? "&visibles=true" : "");
        return GetAsync<List<BusquedaFila>>(q);
    }

    // ===== Control de Horas =====

    public Task<List<CargaEquipoFila>?> CargaEquipoAsync(DateTime desde, DateTime hasta) =>
        GetAsync<List<CargaEquipoFila>>($"/api/equipo/carga?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}");

    public Task<List<CasoAnalistaFila>?> CasosDeAnalistaAsync(int secUserId) =>
        GetAsync<List<CasoAnalistaFila>>($"/api/equipo/{secUserId}/casos");

    /// <summary>
    /// Only the date part is sent, as yyyy-MM-dd; any time of day in desde or hasta is dropped.
    /// </summary>
    public Task<List<HorasDiaFila>?> MisHorasAsync(DateTime desde, DateTime hasta) =>
        GetAsync<List<HorasDiaFila>>($"/api/mis-horas?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}");

    // ===== Inicio — presupuesto vs consumo =====
    public Task<InicioResumen?> InicioAsync() => GetAsync<InicioResumen>("/api/inicio");

    // ===== Usuarios / Asignación de clientes =====
    public Task<List<UsuarioFila>?> UsuariosAsync() => GetAsync<List<UsuarioFila>>("/api/usuarios");

    public async Task CrearUsuarioAsync(CrearUsuarioRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/usuarios", req);
        await LanzarSiFallo(resp);
    }

    public async Task ActualizarUsuarioAsync(UsuarioFila u)
    {
        var resp = await _http.PutAsJsonAsync($"/api/usuarios/{u.SecUserID}", u);
        await LanzarSiFallo(resp);
    }

    public async Task CambiarClaveAsync(CambiarClaveRequest req)
    {
        // The URL has no user id, so the request names its target only through req and the session
        // cookie.
        var resp = await _http.PutAsJsonAsync("/api/usuarios/clave", req);
        await LanzarSiFallo(resp);
    }

    public Task<List<AsignacionFila>?> AsignacionesAsync(int secUserId) =>
        GetAsync<List<AsignacionFila>>($"/api/usuarios/{secUserId}/asignaciones");

    public async Task AgregarAsignacionAsync(int secUserId, int clienteId, int? sistemaId)
    {
        // The anonymous object serializes as {"clienteId":…,"sistemaId":…}. A null sistemaId is
        // written as JSON null, not left out.
        var resp = await _http.PostAsJsonAsync($"/api/usuarios/{secUserId}/asignaciones",
            new { clienteId, sistemaId });
        await LanzarSiFallo(resp);
    }

    public async Task QuitarAsignacionAsync(int asignacionId)
    {
        var resp = await _http.DeleteAsync($"/api/asignaciones/{asignacionId}");
        await LanzarSiFallo(resp);
    }

    // ===== Reportes =====

    /// <summary>Descarga un reporte en la extensión indicada: xlsx, pptx o pdf.</summary>
    public async Task<byte[]> ReporteAsync(int periodoId, string ext)
    {
        // ext becomes the file extension in the path. For example, 9 and "pdf" give
        // "/api/periodos/9/reporte.pdf".
        var resp = await _http.GetAsync($"/api/periodos/{periodoId}/reporte.{ext}");
        await LanzarSiFallo(resp);
        // The whole report is buffered in memory before it is returned.
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Shorthand for the Excel format.
    /// </summary>
    public Task<byte[]> ReporteXlsxAsync(int periodoId) => ReporteAsync(periodoId, "xlsx");

    /// <summary>
    /// The status is checked before the body is read. The result is null when the body is JSON
    /// null.
    /// </summary>
    private async Task<T?> GetAsync<T>(string url)
    {
        var resp = await _http.GetAsync(url);
        await LanzarSiFallo(resp);
        return await resp.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// A 2xx returns quietly. Otherwise the exception type tells the UI how to show the failure: a
    /// 409 rule rejection or a generic server error.
    /// </summary>
    private static async Task LanzarSiFallo(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        // A 409 body is read as {Error}. A missing body, or one without Error, falls back to the
        // fixed message.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            // Regla de negocio — debe mostrarse como diálogo modal
            var err = await resp.Content.ReadFromJsonAsync<ErrorNegocio>();
            throw new ReglaDeNegocioException(err?.Error ?? "La operación no está permitida.");
        }
        // Any other status, such as 404 or 500, gives a message with only the numeric code, for
        // example "El servidor respondió 500."; the body is not read.
        throw new HttpRequestException($"El servidor respondió {(int)resp.StatusCode}.");
    }

    /// <summary>
    /// Shape of the 409 body; only the Error text is used.
    /// </summary>
    private sealed class ErrorNegocio { public string? Error { get; set; } }
}

/// <summary>
/// Rechazo del servidor por una regla de negocio (HTTP 409). La UI lo muestra como
/// aviso modal.
/// </summary>
public sealed class ReglaDeNegocioException(string mensaje) : Exception(mensaje);
