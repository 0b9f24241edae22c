/*
 * Holds login, license and mobile-pairing values as process-wide static properties; any code can
 * set or read them, and each keeps its value until overwritten.
 */
namespace UltraHUD
{
    public static class Session
    {
        public static string Token { get; set; }
        public static int License { get; set; }
        public static int UserId { get; set; }
        public static string Email { get; set; }
        public static string LicenseValidUntil { get; set; }
        public static string MobileToken { get; set; }
        public static string MobileUrl { get; set; }
        public static string MobilePin { get; set; }
    }
}
