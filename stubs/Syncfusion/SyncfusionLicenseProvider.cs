// Stand-in de Syncfusion.Licensing: registrar una clave no desbloquea nada; aquí ninguna es válida.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey) { }
}
