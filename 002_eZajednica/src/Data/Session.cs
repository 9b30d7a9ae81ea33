/*
 * Process-wide static user name, full name and role; user name defaults to "system".
 */
namespace eZajednica.Data
{
    public static class Session
    {
        public static string UserName { get; set; } = "system";
        public static string FullName { get; set; } = "";
        public static string Role { get; set; } = "";
    }
}
