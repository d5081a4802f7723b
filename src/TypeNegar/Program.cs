namespace TypeNegar;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Installer.MigrateOldNames();
        if (Installer.HandleStartup(args)) return;
        Application.Run(new TrayContext());
    }
}
