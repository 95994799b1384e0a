/*
 * Reads the signed-in user's mailbox through the Microsoft Graph REST API. Every request goes
 * through PedirAsync, which asks TokenAsync for a token from MSAL and sends it as a Bearer header;
 * LeerAsync then fails on any non-success status and parses the JSON, and DescargarAsync writes
 * the raw bytes to a file. The inbox comes in pages: BandejaAsync returns the first page and the
 * next-page link, and the caller passes that link back to PaginaAsync. Conectado turns true on the
 * first token this code obtains and nothing here sets it back to false.
 */
using System.Net.Http.Headers;
using Microsoft.Identity.Client;

namespace Lanbedex.Desktop.Services;

/// <summary>
/// El buzón del usuario por Microsoft Graph: la bandeja, la búsqueda, el cuerpo, el .eml y los
/// adjuntos de un mensaje, y su enlace de Outlook. Conectado es estado; ConectarAsync, la acción.
/// </summary>
public sealed class GraphService
{
    /// <summary>
    /// The default instance is built without a client id, so each mailbox call on it throws
    /// InvalidOperationException until a configured instance replaces it.
    /// </summary>
    public static GraphService Instancia { get; set; } = new(null, null);

    /// <summary>
    /// The only scope requested is read access to mail, so every call here is a GET.
    /// </summary>
    private static readonly string[] Permisos = ["Mail.Read"];
    /// <summary>
    /// The selected fields are the ones MensajeBandeja maps, which keeps inbox and search responses
    /// small.
    /// </summary>
    private const string Campos = "$select=id,conversationId,subject,from,receivedDateTime,hasAttachments";
    private readonly HttpClient _http = new() { BaseAddress = new Uri("https://graph.microsoft.com/v1.0/") };
    private readonly IPublicClientApplication? _msal;

    public GraphService(string? clientId, string? tenant)
    {
        // A blank client id leaves _msal null. A blank tenant falls back to the "organizations"
        // authority, which accepts any work or school account.
        if (!string.IsNullOrWhiteSpace(clientId))
            _msal = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, string.IsNullOrWhiteSpace(tenant) ? "organizations" : tenant)
                .WithRedirectUri("http://localhost")
                .Build();
    }

    public bool Conectado { get; private set; }

    /// <summary>Inicia sesión (interactiva la primera vez, silenciosa después) y devuelve el nombre de la cuenta.</summary>
    public async Task<string> ConectarAsync() => (await TokenAsync()).Account.Username;

    private async Task<AuthenticationResult> TokenAsync()
    {
        if (_msal is null)
            throw new InvalidOperationException("Falta Graph:ClientId en appsettings.json: sin él no hay conexión con el buzón.");
        AuthenticationResult r;
        // With no cached account, FirstOrDefault gives null and the silent call throws
        // MsalUiRequiredException, so the first call opens the interactive sign-in. Other MSAL
        // errors propagate to the caller.
        try { r = await _msal.AcquireTokenSilent(Permisos, (await _msal.GetAccountsAsync()).FirstOrDefault()).ExecuteAsync(); }
        catch (MsalUiRequiredException) { r = await _msal.AcquireTokenInteractive(Permisos).ExecuteAsync(); }
        // TokenAsync runs before every request, so the token cache is checked each time and
        // Conectado is set only after a token was actually obtained.
        Conectado = true;
        return r;
    }

    private async Task<HttpResponseMessage> PedirAsync(string url, string? preferencia = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await TokenAsync()).AccessToken);
        if (preferencia is not null) req.Headers.Add("Prefer", preferencia);
        return await _http.SendAsync(req);
    }

    private async Task<T> LeerAsync<T>(string url, string? preferencia = null)
    {
        var resp = await PedirAsync(url, preferencia);
        resp.EnsureSuccessStatusCode();
        // A JSON body of literal null would pass through as null despite the '!'.
        return (await resp.Content.ReadFromJsonAsync<T>())!;
    }

    private async Task DescargarAsync(string url, string ruta)
    {
        var resp = await PedirAsync(url);
        resp.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(ruta, await resp.Content.ReadAsByteArrayAsync());
    }

    /// <summary>La bandeja de entrada, el más nuevo primero, con el enlace de la página siguiente.</summary>
    public Task<(List<MensajeBandeja>, string?)> BandejaAsync(int n) =>
        PaginaAsync($"me/mailFolders/inbox/messages?$top={n}&$orderby=receivedDateTime desc&{Campos}");

    public async Task<(List<MensajeBandeja>, string?)> PaginaAsync(string siguiente)
    {
        var p = await LeerAsync<Pagina<MensajeBandeja>>(siguiente);
        return (p.Value, p.Siguiente);
    }

    /// <summary>
    /// Embedded double quotes are removed and the text is wrapped in quotes so that Graph searches
    /// it as one phrase. For example, factura "marzo" is sent as "factura marzo", escaped. Only the
    /// first page, of at most n messages, is returned.
    /// </summary>
    public async Task<List<MensajeBandeja>> BuscarAsync(string texto, int n) =>
        (await LeerAsync<Pagina<MensajeBandeja>>(
            $"me/messages?$search={Uri.EscapeDataString("\"" + texto.Replace("\"", "") + "\"")}&$top={n}&{Campos}")).Value;

    /// <summary>
    /// The Prefer header asks Graph to return the body as plain text instead of HTML. A missing
    /// body gives "".
    /// </summary>
    public async Task<string> CuerpoTextoAsync(string id) =>
        (await LeerAsync<CuerpoGraph>($"me/messages/{id}?$select=body", "outlook.body-content-type=\"text\"")).Body?.Content ?? "";

    /// <summary>El mensaje completo en MIME, tal cual, como .eml.</summary>
    public Task GuardarEmlAsync(string id, string ruta) => DescargarAsync($"me/messages/{id}/$value", ruta);

    public async Task<List<AdjuntoCorreo>> AdjuntosAsync(string id) =>
        (await LeerAsync<Pagina<AdjuntoCorreo>>($"me/messages/{id}/attachments?$select=id,name,isInline")).Value;

    public Task DescargarAdjuntoAsync(string id, string adjuntoId, string ruta) =>
        DescargarAsync($"me/messages/{id}/attachments/{adjuntoId}/$value", ruta);

    /// <summary>
    /// El enlace de Outlook al mensaje; si ya no está (se movió o se borró), el de su conversación.
    /// Devuelve también el estado que respondió Graph.
    /// </summary>
    public async Task<(string?, string)> EnlaceOutlookAsync(string messageId, string? conversationId)
    {
        var resp = await PedirAsync($"me/messages/{messageId}?$select=webLink");
        if (resp.IsSuccessStatusCode)
            return ((await resp.Content.ReadFromJsonAsync<MensajeEnlace>())?.WebLink, $"{(int)resp.StatusCode}");
        if (conversationId is null) return (null, $"{(int)resp.StatusCode} {resp.StatusCode}");
        // Single quotes are doubled to escape them inside the OData string literal. The fallback
        // link points to the first message found in the same conversation.
        resp = await PedirAsync($"me/messages?$filter=conversationId eq '{conversationId.Replace("'", "''")}'&$select=webLink&$top=1");
        if (!resp.IsSuccessStatusCode) return (null, $"{(int)resp.StatusCode} {resp.StatusCode}");
        // If the conversation has no messages left, this gives a null link with a successful
        // status.
        var hallado = (await resp.Content.ReadFromJsonAsync<Pagina<MensajeEnlace>>())?.Value.FirstOrDefault();
        return (hallado?.WebLink, $"{(int)resp.StatusCode}");
    }

    private sealed class Pagina<T>
    {
        [JsonPropertyName("value")] public List<T> Value { get; set; } = [];
        /// <summary>
        /// This is null on the last page, which is how callers know to stop paging.
        /// </summary>
        [JsonPropertyName("@odata.nextLink")] public string? Siguiente { get; set; }
    }

    private sealed class CuerpoGraph
    {
        [JsonPropertyName("body")] public TextoGraph? Body { get; set; }
    }

    private sealed class TextoGraph
    {
        [JsonPropertyName("content")] public string? Content { get; set; }
    }
}
