/*
 * Prints subscribed SKUs by creating a new directory client on each call and passing it to
 * Program.
 */
using GraphHelper;
using Microsoft.Azure.ActiveDirectory.GraphClient;

namespace O365LicMgmt
{
    public class LicenseManagement
    {

        public void PrintSubscribedSkus()
        {
            Program.PrintSubscribedSkus(ActiveDirectoryClientHelper.CreateActiveDirectoryClient());
        }
    }
}
