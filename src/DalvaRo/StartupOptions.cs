namespace DalvaRo.Desktop;

/// <summary>
/// DalvaRo.exe arguments: --render &lt;png&gt;, --view &lt;name&gt;, --report &lt;manifest.json&gt;,
/// --export-brand &lt;folder&gt; (--mtp-worker is taken before these are parsed).
/// </summary>
public sealed record StartupOptions(string? RenderPath, string? View, string? ReportPath, string? ExportBrandPath)
{
    /// <summary>Devices are connected only when neither a render nor a brand export is asked.</summary>
    public bool ConnectToDevices => RenderPath is null && ExportBrandPath is null;

    /// <summary>Reads the arguments; an unknown or incomplete one throws ArgumentException.</summary>
    public static StartupOptions Parse(string[] args)
    {
        string? render = null, view = null, report = null, brand = null;
        for (var i = 0; i < args.Length; i += 2)
        {
            var name = args[i];
            if (name is not ("--render" or "--view" or "--report" or "--export-brand"))
                throw new ArgumentException($"Unknown argument: {name}");
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(args[i + 1]))
                throw new ArgumentException($"{name} needs a value.");
            var value = args[i + 1];
            switch (name)
            {
                case "--render": render = value; break;
                case "--view": view = value; break;
                case "--report": report = value; break;
                default: brand = value; break;
            }
        }
        return new(render, view, report, brand);
    }
}
