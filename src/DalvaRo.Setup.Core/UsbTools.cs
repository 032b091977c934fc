/*
 * Defines the contract for a service that makes sure USB tools are present for an install layout.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace DalvaRo.Setup;

public interface IUsbToolsInstaller
{
    Task<UsbToolsResult> EnsureAsync(InstallLayout layout, IProgress<InstallProgress> progress, CancellationToken ct);
}
