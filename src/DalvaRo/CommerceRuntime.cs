/*
 * Builds the license client from a JSON configuration embedded in the assembly, failing with
 * IOException if it is absent, and passes the data directory and the assembly version cut to three
 * parts, such as 1.4.2.
 */
using System.IO;
using System.Reflection;
using DalvaRo.Licensing;

namespace DalvaRo.Desktop;

internal static class CommerceRuntime
{
    public static LicenseClient Create()
    {
        using var resource = typeof(CommerceRuntime).Assembly.GetManifestResourceStream("SamsungSync.LicenseService.json")
            ?? throw new IOException("The account service configuration is missing.");
        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        var configuration = CommerceJson.Read<LicenseConfiguration>(buffer.ToArray());
        return WindowsInstallation.Create(AppSettings.DataDirectory, typeof(CommerceRuntime).Assembly.GetName().Version!.ToString(3), configuration);
    }
}
