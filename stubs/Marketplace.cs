// Stand-in for NextWay.Entities.Marketplace: its entities and helpers over one XML file, the
// MarketplaceDataFile setting, in place of the marketplace database. Written from its callers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace NextWay.Entities.Marketplace
{
    public class CreditQueueEntry : BaseEntity
    {
        public string CompanyCode { get; set; }
        public decimal Credits { get; set; }
    }

    /// <summary>
    /// A credit row: credits bought by a company, spendable until the expiration date.
    /// </summary>
    public class ExpiringCredits : BaseEntity
    {
        public string CompanyCode { get; set; }
        public long CreditQueueId { get; set; }
        public decimal Credits { get; set; }
        public DateTime ExpirationDate { get; set; }
    }

    public class CompanyPlatformResource : BaseEntity
    {
        public string CompanyCode { get; set; }
        public string ResourceName { get; set; }
    }

    public enum ServiceActionEnum
    {
        DisableResource
    }

    public class ServiceProvisionItem : BaseEntity
    {
        public ServiceActionEnum Action { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
        public string ResponsibleCompanyCode { get; set; }
        public string ResponsibleUserCode { get; set; }
        public EntityList<ServiceProvisionOfferItem> ServiceItems { get; set; }
    }

    public class ServiceProvisionOfferItem : BaseEntity
    {
        public string ResourceName { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// The marketplace database: Credit, Resource and Notification elements under one root. An absent
    /// file reads as empty.
    /// </summary>
    internal static class MarketplaceDatabase
    {
        public static XDocument Load()
        {
            var path = ConfigurationManager.AppSettings["MarketplaceDataFile"];
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Marketplace"));
        }

        public static void Save(XDocument database)
        {
            database.Save(ConfigurationManager.AppSettings["MarketplaceDataFile"]);
        }

        /// <summary>
        /// The company's unexpired credit rows that have credits left, soonest expiring first.
        /// </summary>
        public static List<XElement> SpendableCredits(XDocument database, string companyCode)
        {
            return database.Root.Elements("Credit")
                .Where(c => (string)c.Attribute("CompanyCode") == companyCode && (decimal)c.Attribute("Credits") > 0 && (DateTime)c.Attribute("ExpirationDate") > DateTime.Now)
                .OrderBy(c => (DateTime)c.Attribute("ExpirationDate"))
                .ToList();
        }
    }

    public static class EventCreditManagementHelper
    {
        /// <summary>
        /// Takes each entry's credits from its company's spendable rows, soonest expiring first; what
        /// they can't cover is dropped. Returns the entries whose company has no spendable row.
        /// </summary>
        public static EntityList<CreditQueueEntry> EnterPointActivityDetails(bool validateOnly, EntityList<CreditQueueEntry> entries)
        {
            var database = MarketplaceDatabase.Load();
            var notApplied = new EntityList<CreditQueueEntry>();
            foreach (var entry in entries)
            {
                var rows = MarketplaceDatabase.SpendableCredits(database, entry.CompanyCode);
                if (rows.Count == 0)
                {
                    notApplied.Add(entry);
                }
                var remaining = entry.Credits;
                foreach (var row in rows)
                {
                    var taken = Math.Min((decimal)row.Attribute("Credits"), remaining);
                    row.SetAttributeValue("Credits", (decimal)row.Attribute("Credits") - taken);
                    remaining -= taken;
                }
            }
            if (!validateOnly && notApplied.Count < entries.Count)
            {
                MarketplaceDatabase.Save(database);
            }
            return notApplied;
        }
    }

    public static class CompanyPlatformResourceHelper
    {
        /// <summary>
        /// The enabled resources of the companies that have no spendable credit row.
        /// </summary>
        public static EntityList<CompanyPlatformResource> GetResourcesForDeactivation()
        {
            var database = MarketplaceDatabase.Load();
            var resources = new EntityList<CompanyPlatformResource>();
            resources.AddRange(database.Root.Elements("Resource")
                .Where(r => (bool)r.Attribute("Enabled") && MarketplaceDatabase.SpendableCredits(database, (string)r.Attribute("CompanyCode")).Count == 0)
                .Select(r => new CompanyPlatformResource { CompanyCode = (string)r.Attribute("CompanyCode"), ResourceName = (string)r.Attribute("ResourceName") }));
            return resources;
        }
    }
}

namespace NextWay.Entities.Marketplace.Helpers
{
    public static class ServiceProvisioningHelper
    {
        public static void ProvisionServices(BusinessTransaction trans, ServiceProvisionItem item)
        {
            if (item.Action == ServiceActionEnum.DisableResource)
            {
                var database = MarketplaceDatabase.Load();
                var names = item.ServiceItems.Select(i => i.ResourceName).ToList();
                foreach (var resource in database.Root.Elements("Resource").Where(r => (string)r.Attribute("CompanyCode") == item.CompanyCode && names.Contains((string)r.Attribute("ResourceName"))))
                {
                    resource.SetAttributeValue("Enabled", false);
                }
                MarketplaceDatabase.Save(database);
            }
        }
    }
}
