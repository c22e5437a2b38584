using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using System.Configuration;

namespace O365LicMgmt
{
    class Program
    {

        // For appOnly authentication, we need the client Id and tenantId from the application registered in Azure AD.
        // Note: The Tenant Id can be in guid or domain name format.

        private static ActiveDirectoryClient adClient;
        /// <summary>
        /// This cache is filled on first use by the Get methods below, from the first page of
        /// results only.
        /// </summary>
        private static List<ISubscribedSku> _subscribedSkus;

        /// <summary>
        /// The settings are copied into GraphHelper.Constants before the client is created, so they
        /// are set when it is.
        /// </summary>
        static void Main(string[] args)
        {
            // bootstrap the Tenant name, Client ID and SecretKey too
            GraphHelper.Constants.TenantName = ConfigurationManager.AppSettings.Get("tenant");
            GraphHelper.Constants.ClientId = ConfigurationManager.AppSettings.Get("clientId");
            GraphHelper.Constants.ClientSecret = ConfigurationManager.AppSettings.Get("clientSecret");
            GraphHelper.Constants.AuthorityUrl = ConfigurationManager.AppSettings.Get("authorityUrl");
            GraphHelper.Constants.ResourceUrl = ConfigurationManager.AppSettings.Get("resourceUrl");


            // Login to Azure AD and create Active Directory client.
            adClient = O365LicMgmt.ActiveDirectoryClientHelper.CreateActiveDirectoryClient();

            // print subscribed SKU partnumbers and assigned service plans
            PrintSubscribedSkus(adClient);

            // Update/show user licenses
            Process();


            Console.WriteLine("\nProgram Completed - Press any key to exit");
            Console.ReadKey();
        }


        /// <summary>
        /// Process load data and perform updates grouped by SKU
        /// </summary>
        private static void Process()
        {
            var mtp = new ProcessFile.MultiThreadedProcessor();
            // With 2, the reader pauses once more than 4 lines are waiting.
            mtp.LineCountToReportUpdate = 2;

            // how many threads to use
            mtp.ThreadCount = int.Parse(ConfigurationManager.AppSettings.Get("threadCount")); // tunning parameter

            // input file containing instructions by line strucutred as follows
            // upn;skupartnumber;comma,delimited,service,plan
            mtp.InputFilename = ConfigurationManager.AppSettings.Get("inputFile"); 

            // Show best progress update by only sending one character at a time to the approprate output
            //  . - Read database line
            //  - - Web service call updating database with new information
            mtp.ShowProcessingUpdates = false;

            // call funciton with all lines to be processed
            mtp.Process((line) =>
            {

                // skip empty lines
                if (string.IsNullOrWhiteSpace(line)) return;
                // Formats: "upn;location;value" sets the location, "upn;location" prints it,
                // "upn;sku;plans" updates the license, and "upn" alone prints the licenses.
                // ShowProcessingUpdates is shared, so changing it affects all workers.
                var recs = line.Split(';');

                // is this a location update
                if(recs.Length > 1 && recs[1].ToLower() == "location" && recs.Length == 3)
                {
                    mtp.ShowProcessingUpdates = true;
                    var location = recs[2];
                    UpdateUserLocation(recs[0], location);
                    return;
                }

                if (recs.Length > 1 && recs[1].ToLower() == "location" && recs.Length == 2)
                {
                    mtp.ShowProcessingUpdates = false;
                    PrintUserLocation(recs[0]);
                    return;
                }

                // is this an update
                if (recs.Length > 1)
                {
                    mtp.ShowProcessingUpdates = true;
                    string userUpn = recs[0];
                    string sku = recs[1].ToLower();
                    // A SKU line with no third field throws here, and the processor records it as
                    // an error line. An empty plan list disables no plans.
                    string[] servicePlansToEnable = recs[2].ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries);
                    UpdateUserLicense(userUpn, sku, servicePlansToEnable);
                    return;
                }

                // FOTR TESTING only -- no changes are neccesary
                mtp.ShowProcessingUpdates = false;
                PrintUserLicense(recs[0]);
                return;
            });  // process lines

        }   // process

        /// <summary>
        /// Gets the user by UPN and update the licenses.
        /// </summary>
        private static void UpdateUserLicense(string userUpn, string skuName, string[] enableServicePlans )
        {

            User user = null;
            IList<IUser> targetUser = adClient.Users.Where(u => u.UserPrincipalName.Equals(userUpn)).ExecuteAsync().Result.CurrentPage.ToList();


            if (targetUser.Count == 0)
            {
                throw new Exception(string.Format("UPN {0} could not be found", userUpn));
            }

            user = (User)targetUser.First();


            // start out userUpn allowing all plans
            var skuId = GetSkuId(skuName);
            // This disables the SKU's plans that are not listed. Example: plans A, B, C with "a"
            // enabled disables B and C.
            List<Guid> disabledPlans = GetServicePlans(skuName).Where(sp => !enableServicePlans.Contains(sp.ServicePlanName.ToLower()) && enableServicePlans.Length > 0 && sp.ServicePlanId != null).Select(sp => sp.ServicePlanId.Value).ToList();

            // swap out disabled plans to include what was already disabled
            if (user.AssignedLicenses.Count(l => l.SkuId == skuId) > 0)
            {

                // start with what should be disabled and keep only what is already disabled
                // so we don't try and do extra work, and also to make it go faster

                disabledPlans = GetServicePlans(skuName).Where(sp => !enableServicePlans.Contains(sp.ServicePlanName.ToLower()) && enableServicePlans.Length > 0 && sp.ServicePlanId != null).Select(sp => sp.ServicePlanId.Value)
                .Intersect(user.AssignedLicenses.Where(l => l.SkuId == skuId).SelectMany(l => l.DisabledPlans)).ToList();
            }

            AssignedLicense licenseSpec = new AssignedLicense { SkuId = GetSkuId(skuName) };
            licenseSpec.DisabledPlans = disabledPlans;

            IList<AssignedLicense> assignedLicenses = new AssignedLicense[] { licenseSpec };
            // No license is removed.
            IList<Guid> licensesToRemove = new Guid[] { };

            try
            {
                user.AssignLicenseAsync(assignedLicenses, licensesToRemove).Wait();
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("User License not updated successfully, {0}", userUpn), e);
            }



        }
        private static Guid? GetSkuId(string skuPartNumber)
        {
            if (_subscribedSkus == null)
            {
                _subscribedSkus = adClient.SubscribedSkus.ExecuteAsync().Result.CurrentPage.ToList();
            }

            // The part number is lowercased only on the stored side, so callers must pass it
            // lowercase. First throws when nothing matches.
            var sku = _subscribedSkus.First(s => s.SkuPartNumber.ToLower() == skuPartNumber);
            return sku.SkuId;

        }
        private static string GetSkuPartNumber(Guid skuId)
        {
            if (_subscribedSkus == null)
            {
                _subscribedSkus = adClient.SubscribedSkus.ExecuteAsync().Result.CurrentPage.ToList();
            }

            var sku = _subscribedSkus.First(s => s.SkuId == skuId);
            return sku.SkuPartNumber;

        }
        private static IEnumerable<ServicePlanInfo> GetServicePlans(string skupartnumber)
        {
            if (_subscribedSkus == null)
            {
                _subscribedSkus = adClient.SubscribedSkus.ExecuteAsync().Result.CurrentPage.ToList();
            }

            var sku = _subscribedSkus.First(s => s.SkuPartNumber.ToLower() == skupartnumber);
            return sku.ServicePlans;

        }

        /// <summary>
        /// Displays user assigned plans.
        /// </summary>
        /// <param name="upn">User UPN.</param>
        private static User PrintUserLicense(string upn)
        {

            // PART 1 - get the user object and verify no data errors
            User user = null;
            IList<IUser> targetUser = adClient.Users.Where(u => u.UserPrincipalName.Equals(upn)).ExecuteAsync().Result.CurrentPage.ToList();
            if (targetUser.Count == 0)
            {
                // An unknown UPN prints nothing and returns null.
                return user;
            }

            user = (User)targetUser.First();






            // PART 2 - print out what licenses the user has
            List<String> disabledIds = new List<string>();
            Console.WriteLine("User: {0}", upn);
            foreach (AssignedLicense al in user.AssignedLicenses)
            {
                Console.WriteLine(" AssignedLicense: {0} {1}", al.SkuId, GetSkuPartNumber(al.SkuId.Value));
                foreach (Guid item in al.DisabledPlans)
                {
                    disabledIds.Add(item.ToString());
                }
            }

            foreach (AssignedPlan ap in user.AssignedPlans)
            {
                // Plans disabled under any of the user's licenses, and deleted plans, are left
                // out.
                if (!disabledIds.Contains(ap.ServicePlanId.ToString()) && ap.CapabilityStatus != "Deleted")
                {
                    Console.WriteLine(" AssignedPlan: {0} {1}", ap.ServicePlanId, ap.Service);
                }
            }
            return user;

        }


        internal static void PrintSubscribedSkus(ActiveDirectoryClient client)
        {
            // Only the first page of SKUs is listed.
            IPagedCollection<ISubscribedSku> subscribedSkus = client.SubscribedSkus.ExecuteAsync().Result;
            foreach (ISubscribedSku subscribedSku in subscribedSkus.CurrentPage.ToList())
            {
                Console.WriteLine(" SkuId: {0}", subscribedSku.SkuId);
                Console.WriteLine(" SkuPartNumber: {0}", subscribedSku.SkuPartNumber);
                Console.WriteLine(" ConsumedUnits: {0}", subscribedSku.ConsumedUnits);
                Console.WriteLine(" CapabilityStatus: {0}", subscribedSku.CapabilityStatus);
                Console.WriteLine(" PrepaidUnits.Enabled: {0}", subscribedSku.PrepaidUnits.Enabled);
                Console.WriteLine(" PrepaidUnits.Suspended: {0}", subscribedSku.PrepaidUnits.Suspended);
                Console.WriteLine(" PrepaidUnits.Warning: {0}", subscribedSku.PrepaidUnits.Warning);
                foreach (ServicePlanInfo servicePlan in subscribedSku.ServicePlans)
                {
                    Console.WriteLine("  ServicePlan: {0} {1}", servicePlan.ServicePlanId, servicePlan.ServicePlanName);
                }

                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Gets the user by UPN and update the usage location.
        /// </summary>
        private static void UpdateUserLocation(string userUpn, string location)
        {

            User user = null;
            IList<IUser> targetUser = adClient.Users.Where(u => u.UserPrincipalName.Equals(userUpn)).ExecuteAsync().Result.CurrentPage.ToList();


            if (targetUser.Count == 0)
            {
                throw new Exception(string.Format("UPN {0} could not be found", userUpn));
            }

            user = (User)targetUser.First();
            // This changes the local object only. UpdateAsync then sends the change.
            user.UsageLocation = location;

            try
            {
                user.UpdateAsync().Wait();
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("User License not updated successfully, {0}", userUpn), e);
            }



        }

        private static User PrintUserLocation(string userUpn)
        {

            // PART 1 - get the user object and verify no data errors
            User user = null;
            IList<IUser> targetUser = adClient.Users.Where(u => u.UserPrincipalName.Equals(userUpn)).ExecuteAsync().Result.CurrentPage.ToList();
            if (targetUser.Count == 0)
            {
                Console.WriteLine("User: {0} could not be found", userUpn);
                return user;
            }

            user = (User)targetUser.First();





            Console.WriteLine("User: {0}", userUpn);
            Console.WriteLine(" UsageLocation: {0}", user.UsageLocation);

            return user;
        }
    }
}
