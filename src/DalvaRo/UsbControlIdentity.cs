/*
 * Maps a device interface path to the serial of the USB device behind it. The path is turned into
 * a device instance ID, located in the configuration manager tree, and the node and its ancestors
 * are checked in turn. The first ID of the form USB\VID_xxxx&PID_xxxx\serial supplies the result.
 * Any lookup failure returns null.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvaRo.Desktop;

public static class UsbControlIdentity
{
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll")]
    static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_IDW(uint node, StringBuilder buffer, uint length,
        uint flags);

    public static string? HardwareSerial(string deviceInterface)
    {
        var id = deviceInterface;
        // For example, \\?\USB#VID_18D1&PID_4EE7#ABC123#{guid} loses its prefix and "#{" suffix,
        // and becomes USB\VID_18D1&PID_4EE7\ABC123.
        if (id.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            id = id[4..];
            var marker = id.LastIndexOf("#{", StringComparison.Ordinal);
            if (marker >= 0) id = id[..marker];
            id = id.Replace('#', '\\');
        }
        if (CM_Locate_DevNodeW(out var node, id, 0) != 0) return null;
        // The climb is capped at twelve levels, so a tree with no match ends with null.
        for (var depth = 0; depth < 12; depth++)
        {
            var buffer = new StringBuilder(1024);
            if (CM_Get_Device_IDW(node, buffer, 1024, 0) != 0) return null;
            var parts = buffer.ToString().Split('\\');
            // A last segment containing '&' is a Windows-generated instance ID rather than a
            // hardware serial, so it is skipped.
            if (parts.Length == 3 && parts[0].Equals("USB", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(parts[1], "^VID_[0-9A-F]{4}&PID_[0-9A-F]{4}$",
                    RegexOptions.IgnoreCase)
                && parts[2].Length > 0 && !parts[2].Contains('&')) return parts[2];
            if (CM_Get_Parent(out var parent, node, 0) != 0) return null;
            node = parent;
        }
        return null;
    }
}
