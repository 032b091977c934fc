using System.Runtime.InteropServices;

namespace DalvaRo.Desktop;

/// <summary>Asks Windows whether a portable device is still plugged in, without opening WPD.</summary>
public static class SamsungUsbPresence
{
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);

    /// <summary>True while the device behind this connection (its WPD device path) is present.</summary>
    public static bool IsPresent(string connectionId)
    {
        var id = connectionId;
        if (id.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            id = id[4..];
            var marker = id.LastIndexOf("#{", StringComparison.Ordinal);
            if (marker >= 0) id = id[..marker];
            id = id.Replace('#', '\\');
        }
        // CM_LOCATE_DEVNODE_NORMAL (0) finds only devices that are present now.
        return CM_Locate_DevNodeW(out _, id, 0) == 0;
    }
}
