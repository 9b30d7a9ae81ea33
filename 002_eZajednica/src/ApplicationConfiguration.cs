namespace eZajednica;

// .NET Framework 4.8 nema generisani ApplicationConfiguration (.NET 6+): isto podešavanje, ručno.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
