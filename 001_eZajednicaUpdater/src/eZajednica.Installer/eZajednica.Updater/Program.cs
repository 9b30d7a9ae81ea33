namespace eZajednica.Updater; internal static class Program { static void Main(string[] a){} }
