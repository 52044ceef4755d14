using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;
using NextWay.Entities.Marketplace;
using Xunit;

namespace Fenlalio.Practices.LatePersisterService.Tests
{
    /// <summary>
    /// Each test lays out its own marketplace file and queue folder, then drives the service as the
    /// program does. The tests share those files, so they run one after another in this class.
    /// </summary>
    public class CreditAgentServiceTests
    {
        private const string Queue = "TestQueue";
        private const string DataFile = "TestMarketplace.xml";
        /// <summary>
        /// Ten days ahead, so this row is still unexpired and falls inside the 30-day window used
        /// below.
        /// </summary>
        private readonly string _future = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd");

        public CreditAgentServiceTests()
        {
            // Emptied first so queue files left by an earlier test are never read by this one.
            if (Directory.Exists(Queue))
            {
                Directory.Delete(Queue, true);
            }
            Directory.CreateDirectory(Queue);
            File.WriteAllText(DataFile, string.Format(@"<Marketplace>
  <Credit CompanyCode=""ACME"" CreditQueueId=""1"" Credits=""100"" ExpirationDate=""{0}"" />
  <Credit CompanyCode=""ACME"" CreditQueueId=""2"" Credits=""50"" ExpirationDate=""2099-01-01"" />
  <Credit CompanyCode=""GLOBEX"" CreditQueueId=""3"" Credits=""0"" ExpirationDate=""{0}"" />
  <Credit CompanyCode=""INITECH"" CreditQueueId=""4"" Credits=""20"" ExpirationDate=""2000-01-01"" />
  <Resource CompanyCode=""ACME"" ResourceName=""acme-vm"" Enabled=""true"" />
  <Resource CompanyCode=""GLOBEX"" ResourceName=""globex-vm"" Enabled=""true"" />
  <Resource CompanyCode=""INITECH"" ResourceName=""initech-db"" Enabled=""true"" />
</Marketplace>", _future));
        }

        /// <summary>
        /// The job is started and stopped as the service would be, so the test's rounds come from
        /// its own Execute calls.
        /// </summary>
        private static IDebugableJob StartedAndStopped()
        {
            IDebugableJob job = new CreditAgentService();
            job.Start();
            job.Stop();
            return job;
        }

        /// <summary>
        /// This writes binary XML with DataContractSerializer, the form the queue reader expects.
        /// </summary>
        private static void Enqueue(string name, string companyCode, decimal credits)
        {
            using (var stream = File.Create(Path.Combine(Queue, name + CreditAgentService.EXTENSION)))
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            {
                new DataContractSerializer(typeof(CreditQueueEntry)).WriteObject(writer, new CreditQueueEntry { CompanyCode = companyCode, Credits = credits });
            }
        }

        private static string[] Values(string element, string companyCode, string name)
        {
            return XDocument.Load(DataFile).Root.Elements(element).Where(e => (string)e.Attribute("CompanyCode") == companyCode).Select(e => (string)e.Attribute(name)).ToArray();
        }

        [Fact]
        public void RoundAppliesQueueFilesAndKeepsTheOnesNotApplied()
        {
            var job = StartedAndStopped();
            Enqueue("acme", "ACME", 130);
            Enqueue("globex", "GLOBEX", 5);
            // This file is not binary XML, so no registered type can read it, and it must stay in
            // the queue.
            File.WriteAllText(Path.Combine(Queue, "broken" + CreditAgentService.EXTENSION), "not a queue entry");

            job.Execute();

            Assert.Equal(new[] { "broken.CREDITQUEUE", "globex.CREDITQUEUE" }, Directory.GetFiles(Queue).Select(Path.GetFileName).OrderBy(n => n));
            // 130 for ACME takes the soonest-expiring row first: 100 becomes 0, and the other 30
            // leave 50 − 30 = 20 on the 2099 row.
            Assert.Equal(new[] { "0", "20" }, Values("Credit", "ACME", "Credits"));
        }

        [Fact]
        public void RoundDisablesResourcesOfCompaniesWithoutCredits()
        {
            StartedAndStopped().Execute();

            // ACME keeps a spendable row, GLOBEX has only a zero row, and INITECH has only an
            // expired one.
            Assert.Equal(new[] { "true" }, Values("Resource", "ACME", "Enabled"));
            Assert.Equal(new[] { "false" }, Values("Resource", "GLOBEX", "Enabled"));
            Assert.Equal(new[] { "false" }, Values("Resource", "INITECH", "Enabled"));
        }

        [Fact]
        public void ExpiringCreditsAreSentToEachCompanyWithItsOwnRows()
        {
            // Only ACME's ten-day row is inside the window; the 2099, zero and expired rows are
            // not.
            new CreditAgentService().SendExpiringCreditsInformationToCompanies(DateTime.Today, DateTime.Today.AddDays(30));

            var notifications = XDocument.Load(DataFile).Root.Elements("Notification").ToList();
            Assert.Equal(new[] { "ACME" }, notifications.Select(n => (string)n.Attribute("CompanyCode")));
            // Trim drops the line break that AppendLine leaves after the row.
            Assert.Equal(string.Format("100 credits expire on {0}", _future), notifications[0].Value.Trim());
        }

        [Fact]
        public void StartedJobRunsRoundsOnItsTimer()
        {
            IDebugableJob job = new CreditAgentService();
            job.Start();
            // A timer round has to finish within 2.5 seconds, so JobIntervalSeconds must be
            // shorter than that.
            Thread.Sleep(2500);
            job.Stop();

            Assert.Equal(new[] { "false" }, Values("Resource", "GLOBEX", "Enabled"));
        }
    }
}
