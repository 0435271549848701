using SollaLin.Core;
using System.Drawing;

namespace SollaLin.UI;

public static class AppIcon
{
    private static Icon? _icon;

    /// <summary>The app icon. The .ico lives beside the executable; failing that, the exe's
    /// own icon, then the system shield.</summary>
    public static Icon Load()
    {
        // Cached for the process; every caller shares one Icon instance, so none should dispose
        // it.
        if (_icon is not null) return _icon;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "sollalin.ico");
            _icon = File.Exists(path) ? new Icon(path) : Icon.ExtractAssociatedIcon(AppInfo.ExePath) ?? SystemIcons.Shield;
        }
        catch { _icon = SystemIcons.Shield; }
        return _icon;
    }
}
