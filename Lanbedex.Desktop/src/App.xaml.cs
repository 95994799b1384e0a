/*
 * Starts the desktop client: runs the Velopack hook, tunes text rendering, reads appsettings.json
 * and fills the static Api client, data folder and GraphService instance that other code reads.
 * Unhandled UI exceptions become dialogs instead of a crash, then the login window opens while an
 * unawaited update check runs.
 */
using System.Configuration;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Syncfusion.Licensing;
using Lanbedex.Desktop.Services;
using Lanbedex.Desktop.Views;

namespace Lanbedex.Desktop;

public partial class App : Application {
    /// <summary>
    /// Null until OnStartup assigns it, so nothing may use it before startup runs.
    /// </summary>
    public static ApiClient Api { get; private set; } = null!;
    public static string CarpetaDatos { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanbedex.Datos");

    protected override void OnStartup(StartupEventArgs e) {
        // Runs first so Velopack can handle its install and update hooks before any window opens.
        Velopack.VelopackApp.Build().Run();
        base.OnStartup(e);

        // Interfaz limpia: crisp en cualquier pantalla Windows
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        TextOptions.TextFormattingModeProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(TextFormattingMode.Display, FrameworkPropertyMetadataOptions.Inherits));
        FrameworkElement.UseLayoutRoundingProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(true));

        // The file is required: a missing appsettings.json throws here and startup stops.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();

        // Licencia de Syncfusion: el SfDataGrid no corre sin ella
        var licencia = config["Syncfusion:LicenseKey"];
        if (!string.IsNullOrWhiteSpace(licencia))
            SyncfusionLicenseProvider.RegisterLicense(licencia);

        // The configured name sits under LocalApplicationData; an absolute path in config would
        // replace that root, since Path.Combine drops the earlier parts.
        CarpetaDatos = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            config["CarpetaDatos"] ?? "Lanbedex.Datos");
        Directory.CreateDirectory(CarpetaDatos);

        Api = new ApiClient(config["ApiUrl"] ?? "http://localhost:5180");
        GraphService.Instancia = new GraphService(config["Graph:ClientId"], config["Graph:TenantId"]);

        // Último recurso: ningún fallo inesperado se queda mudo
        DispatcherUnhandledException += (_, args) => {
            // Business-rule exceptions show their message as is in a warning; anything else gets a
            // prefix and an error dialog.
            var msg = args.Exception is ReglaDeNegocioException
                ? args.Exception.Message
                : "Error inesperado:\n" + args.Exception.Message;
            if (args.Exception is ReglaDeNegocioException)
                Dialogo.Advertir(msg, "Un momento");
            else
                Dialogo.Fallo(msg, "Algo salió mal");
            // Marking it handled keeps the app running after the dialog closes.
            args.Handled = true;
        };

        new LoginWindow().Show();

        // Revisa si hay versión nueva
        _ = Actualizador.RevisarAsync(config["ActualizacionesUrl"]);
    }
}
