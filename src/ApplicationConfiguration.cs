internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Applies before any window exists, so controls use GDI text rendering rather than the
        // older GDI+ default.
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor DPI awareness (PerMonitorV2) is set in App.config, the net48 way.
    }
}
