using GraphHelper;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using System;

namespace O365LicMgmt
{
    /// <summary>
    /// This class creates an Active Directory Client instance using App-Only authentication for Azure AD.
    /// </summary>
    public class ActiveDirectoryClientHelper
    {

        /// <summary>
        /// Creates the new Active Directory client.
        /// </summary>
        /// <returns>An Active Directory client object.</returns>
        public static ActiveDirectoryClient CreateActiveDirectoryClient()
        {
            ActiveDirectoryClient activeDirectoryClient = null;
            try
            {
                activeDirectoryClient = GraphHelper.AuthenticationHelper.GetActiveDirectoryClientAsApplication();
            }
            catch (AuthenticationException authEx)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Acquiring a token failed with the following error: {0}", authEx.Message);
                if (authEx.InnerException != null)
                {
                    Console.WriteLine("Error detail: {0}", authEx.InnerException.Message);
                }

                Console.ResetColor();
                // Waits for a key so the error stays visible. The method then returns null.
                Console.ReadKey();
            }

            return activeDirectoryClient;
        }
    }
}
