// Stands in for the Azure AD Graph client library (Microsoft.Azure.ActiveDirectory.GraphClient), which NuGet does not serve:
// the directory's objects, with only the members that O365LicMgmt calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    /// <summary>
    /// A user of the directory.
    /// </summary>
    public interface IUser
    {
        string UserPrincipalName { get; }
    }

    /// <summary>
    /// A user as read from the directory, with its licences and the calls that change it.
    /// </summary>
    public class User : IUser
    {
        internal ActiveDirectoryClient Client;

        public string ObjectId { get; set; }

        public string UserPrincipalName { get; set; }

        public string UsageLocation { get; set; }

        public IList<AssignedLicense> AssignedLicenses { get; set; }

        public IList<AssignedPlan> AssignedPlans { get; set; }

        /// <summary>
        /// Adds the licences (replacing one of the same SKU) and removes the SKUs given.
        /// </summary>
        public Task AssignLicenseAsync(IList<AssignedLicense> addLicenses, IList<Guid> removeLicenses)
        {
            return Client.SendAsync(HttpMethod.Post, "users/" + ObjectId + "/assignLicense", new { addLicenses, removeLicenses });
        }

        /// <summary>
        /// Saves the user's usage location in the directory.
        /// </summary>
        public Task UpdateAsync()
        {
            // Only the usage location is sent, whatever else was changed. The library saves every
            // changed property.
            return Client.SendAsync(HttpMethod.Patch, "users/" + ObjectId, new { usageLocation = UsageLocation });
        }
    }

    /// <summary>
    /// A SKU that the tenant subscribes to.
    /// </summary>
    public interface ISubscribedSku
    {
        Guid? SkuId { get; }

        string SkuPartNumber { get; }

        int? ConsumedUnits { get; }

        string CapabilityStatus { get; }

        LicenseUnitsDetail PrepaidUnits { get; }

        IList<ServicePlanInfo> ServicePlans { get; }
    }

    internal class SubscribedSku : ISubscribedSku
    {
        public Guid? SkuId { get; set; }

        public string SkuPartNumber { get; set; }

        public int? ConsumedUnits { get; set; }

        public string CapabilityStatus { get; set; }

        public LicenseUnitsDetail PrepaidUnits { get; set; }

        public IList<ServicePlanInfo> ServicePlans { get; set; }
    }

    /// <summary>
    /// The units of a SKU that the tenant has bought.
    /// </summary>
    public class LicenseUnitsDetail
    {
        public int? Enabled { get; set; }

        public int? Suspended { get; set; }

        public int? Warning { get; set; }
    }

    /// <summary>
    /// A service plan of a SKU.
    /// </summary>
    public class ServicePlanInfo
    {
        public Guid? ServicePlanId { get; set; }

        public string ServicePlanName { get; set; }
    }

    /// <summary>
    /// A SKU that a user holds, with the plans of it that are off.
    /// </summary>
    public class AssignedLicense
    {
        public Guid? SkuId { get; set; }

        public IList<Guid> DisabledPlans { get; set; }
    }

    /// <summary>
    /// A service plan that a user has through a licence.
    /// </summary>
    public class AssignedPlan
    {
        public Guid? ServicePlanId { get; set; }

        public string Service { get; set; }

        public string CapabilityStatus { get; set; }
    }
}
