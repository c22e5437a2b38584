namespace GraphHelper
{
    /// <summary>
    /// The tenant, the application registered in it, and the addresses of Azure AD, set from App.config by Program.Main.
    /// </summary>
    public static class Constants
    {
        public static string TenantName;
        public static string ClientId;
        public static string ClientSecret;

        // sign-in address, e.g. https://login.microsoftonline.com
        public static string AuthorityUrl;

        // directory address, e.g. https://graph.windows.net
        public static string ResourceUrl;
    }
}
