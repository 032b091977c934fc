/*
 * Holds the product-wide settings shared by the setup code; IsAdmin is fixed to false here, so
 * UpdateProduct resolves to the desktop product.
 */
using DalvaRo.Updates;
namespace DalvaRo.Setup;
internal static class SetupProduct
{
    public const string DisplayName = "ZALDEREN Phone Sync";
    public const string MutexName = "Local\\CymeDex.SamsungSync.Setup";
    public static UpdateProduct UpdateProduct => IsAdmin ? UpdateProduct.Admin : UpdateProduct.Desktop;
    public static string Version => typeof(SetupProduct).Assembly.GetName().Version!.ToString(3);
    public static bool IsAdmin => false;
    public static InstallLayout Layout => InstallLayout.Current;
    /// <summary>
    /// Each read constructs a new registration object.
    /// </summary>
    public static WindowsRegistration Registration => new(DisplayName, "DalvaRo", "Local\\CymeDex.SamsungSync");
    public static IUsbToolsInstaller Tools => new OfficialUsbToolsInstaller();
    private sealed class NoUsbTools : IUsbToolsInstaller
    {
        public Task<UsbToolsResult> EnsureAsync(InstallLayout layout, IProgress<InstallProgress>? progress, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new UsbToolsResult(string.Empty, "not-required", null));
        }
    }
}
