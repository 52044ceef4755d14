// Stand-in for NextWay.Entities.Marketplace's business transactions on expiring credits, over the same
// XML file as Marketplace.cs. Written from their callers.
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;

namespace NextWay.Entities.Marketplace.AppProfiles.BusinessTransactions
{
    public class GetExpiringCreditsBusinessTransactionInput
    {
        public string CompanyCode { get; set; }
        public long? CreditQueueId { get; set; }
        public DateTime ExpirationStartDate { get; set; }
        public DateTime ExpirationEndDate { get; set; }
    }

    public class GetExpiringCreditsBusinessTransactionOutput
    {
        public CustomList<ExpiringCredits> Result { get; set; }
    }

    /// <summary>
    /// Finds the credit rows with credits left that expire within the input's range.
    /// </summary>
    public class GetExpiringCreditsBusinessTransaction : IDisposable
    {
        public GetExpiringCreditsBusinessTransaction(BusinessTransaction parent)
        {
        }

        public GetExpiringCreditsBusinessTransactionInput Input { get; set; }
        public GetExpiringCreditsBusinessTransactionOutput Output { get; private set; }

        public void Execute()
        {
            Output = new GetExpiringCreditsBusinessTransactionOutput { Result = new CustomList<ExpiringCredits>() };
            Output.Result.AddRange(MarketplaceDatabase.Load().Root.Elements("Credit")
                .Select(c => new ExpiringCredits
                {
                    CompanyCode = (string)c.Attribute("CompanyCode"),
                    CreditQueueId = (long)c.Attribute("CreditQueueId"),
                    Credits = (decimal)c.Attribute("Credits"),
                    ExpirationDate = (DateTime)c.Attribute("ExpirationDate")
                })
                .Where(c => c.Credits > 0 && c.ExpirationDate >= Input.ExpirationStartDate && c.ExpirationDate <= Input.ExpirationEndDate
                    && (Input.CompanyCode == null || c.CompanyCode == Input.CompanyCode)
                    && (Input.CreditQueueId == null || c.CreditQueueId == Input.CreditQueueId)));
        }

        public void Dispose()
        {
        }
    }

    public class NotifyCompanyOfCreditsToExpireBusinessTransactionInput
    {
        public string CompanyCode { get; set; }
        public CustomList<ExpiringCredits> CompanyExpiringCredits { get; set; }
    }

    /// <summary>
    /// Adds one notification for the company that lists its expiring credit rows.
    /// </summary>
    public class NotifyCompanyOfCreditsToExpireBusinessTransaction : IDisposable
    {
        public NotifyCompanyOfCreditsToExpireBusinessTransaction(BusinessTransaction parent)
        {
        }

        public NotifyCompanyOfCreditsToExpireBusinessTransactionInput Input { get; set; }

        public void Execute()
        {
            var text = new StringBuilder();
            foreach (var credits in Input.CompanyExpiringCredits)
            {
                text.AppendLine(string.Format("{0} credits expire on {1:yyyy-MM-dd}", credits.Credits, credits.ExpirationDate));
            }
            var database = MarketplaceDatabase.Load();
            database.Root.Add(new XElement("Notification", new XAttribute("CompanyCode", Input.CompanyCode), text.ToString()));
            MarketplaceDatabase.Save(database);
        }

        public void Dispose()
        {
        }
    }
}
