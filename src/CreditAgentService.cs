/*
 * Runs as a timed job that turns queued credit files into one batch for a helper, then disables
 * resources flagged for deactivation, one request per company. GetFiles maps each file in the
 * configured folder to a placeholder 0, and GetEntries replaces that with a 1-based Id for every
 * file it can deserialize. ExecuteInternal passes the entries to the helper and uses the returned
 * unprocessed entries to decide which files to delete. Both phases, StopJob and PauseJob take one
 * shared lock, so a stop or pause waits for a running phase. A separate public method collects
 * credits expiring in a date range and notifies each company of only its own entries.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.AppProfiles;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.EntitiesBase.Helpers;
using Fenlalio.CommonLibrary.WindowsServicesBase.Jobs;
using NextWay.Entities.Marketplace;
using NextWay.Entities.Marketplace.AppProfiles.BusinessTransactions;
using EventLog = System.Diagnostics.EventLog;
using EventLogEntryType = System.Diagnostics.EventLogEntryType;

namespace Fenlalio.Practices.LatePersisterService
{
    public class CreditAgentService : TimedSelfMonitoringJob
    {
        /// <summary>
        /// Read once from app settings when the type is first used; GetFiles creates the folder if
        /// it does not exist.
        /// </summary>
        private static string _latePersistFolder = ConfigurationManager.AppSettings["CreditQueueFolder"];
        /// <summary>
        /// GetFiles matches files with the pattern "*" plus this value, so only names ending in it
        /// are queued.
        /// </summary>
        public static string EXTENSION = ".CREDITQUEUE";

        private EventLog log;
        /// <summary>
        /// Guards both phases of ExecuteInternal as well as StopJob and PauseJob, which therefore
        /// block until the current phase releases it.
        /// </summary>
        private object _executionLock = new object();
        private static DateTime? _expiringCreditsNotification = null;

        public CreditAgentService()
        {
            this.ServiceName = "CreditAgentService";
            log = this.EventLog;
        }

        protected override void ExecuteInternal()
        {
            lock (_executionLock)
            {
                var files = this.GetFiles();
                if (files != null)
                {
                    // Each file is opened and deserialized here. An unreadable file keeps the Id 0,
                    // so it is kept and listed below.
                    var queueEntries = GetEntries(files);

                    using (var trans = new BusinessTransaction(typeof(CreditAgentService).FullName,
                        new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow },
                        new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                    {
                        trans.ShouldCreateLog = false;
                        // Entries are matched back to files by Id. Example: files A, B, C with B
                        // unreadable give A→1, B→0, C→3. If the helper returns the entry with Id
                        // 3, A is deleted while B and C are listed.
                        var notProcessed = EventCreditManagementHelper.EnterPointActivityDetails(false, queueEntries);
                        var notProcessedFiles = new StringBuilder();
                        foreach (var file in files.Keys)
                        {
                            // A file is kept when it was unreadable or its entry's Id is among those
                            // that were not processed. Every other file is deleted, and so is every
                            // read file when the helper returns null.
                            if (files[file] == 0 || notProcessed != null && notProcessed.Exists(inList => inList.Id == files[file]))
                            {
                                notProcessedFiles.AppendLine(file.Name);
                                continue;
                            }
                            file.Delete();
                        }
                        // Kept files stay in the folder, and GetFiles lists them again on the next
                        // run, so they are retried then.
                        if (notProcessedFiles.Length > 0)
                        {
                            log.WriteEntry(string.Format("The following files weren't processed:\n\r{0}", notProcessedFiles.ToString()), EventLogEntryType.Error);
                        }

                    }

                }

            }
            // The lock is released between phases, so a stop or pause can get in after the file
            // phase and before deactivation starts.
            lock (_executionLock)
            {
                //deactivate resources that ran out of credits
                using (var trans = new BusinessTransaction(typeof(CreditAgentService).FullName,
                        new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                {
                    trans.ShouldCreateLog = false;
                    // Grouping by CompanyCode gives each company a single disable request that
                    // lists all of its resources, each with quantity 1.
                    var resources = CompanyPlatformResourceHelper.GetResourcesForDeactivation();
                    var companies = resources.GroupBy(t => t.CompanyCode);
                    foreach (var group in companies)
                    {
                        //now call disable                        
                        ServiceProvisionItem disableService = new ServiceProvisionItem
                        {
                            Action = ServiceActionEnum.DisableResource,
                            CompanyCode = group.Key,
                            UserCode = CommonSettings.SystemUserCode,
                            ResponsibleCompanyCode = trans.GetCompanyCode(),
                            ResponsibleUserCode = trans.GetUserCode(),
                            ServiceItems = new EntityList<ServiceProvisionOfferItem>()
                        };
                        var sb = new StringBuilder();
                        foreach (var resource in group)
                        {
                            var item = new ServiceProvisionOfferItem { ResourceName = resource.ResourceName, Quantity = 1 };
                            disableService.ServiceItems.Add(item);
                            sb.AppendLine(resource.ResourceName);
                        }
                        // The provisioning call runs before the log entry is written, so the entry
                        // is only written if that call returns.
                        NextWay.Entities.Marketplace.Helpers.ServiceProvisioningHelper.ProvisionServices(trans, disableService);
                        if (sb.Length > 0)
                        {
                            log.WriteEntry(string.Format("Disabling the following Resources for company {0}:\n\r{1}", group.Key, sb.ToString()), EventLogEntryType.Information);
                        }
                    }
                }
            }
        }

        protected override void StartJob()
        {
            //load required types           
            BaseEntityDeserializer.AddAssemblyTypes(typeof(CreditQueueEntry).Assembly);
            base.StartJob();
        }

        protected override void StopJob()
        {
            // Waits until any running phase of ExecuteInternal has finished before the base stop
            // runs.
            lock (_executionLock)
            {
                base.StopJob();
            }
        }

        protected override void PauseJob()
        {
            lock (_executionLock)
            {
                base.PauseJob();
            }
        }


        /// <summary>
        /// Creating a missing folder makes an empty folder yield an empty map instead of an
        /// exception. Every value starts at 0, meaning not yet read.
        /// </summary>
        private Dictionary<FileInfo, long> GetFiles()
        {
            var files = new Dictionary<FileInfo, long>();

            if (!Directory.Exists(_latePersistFolder))
            {
                Directory.CreateDirectory(_latePersistFolder);
            }
            DirectoryInfo di = new DirectoryInfo(_latePersistFolder);
            // Only the top folder is searched; subfolders are not scanned.
            var list = di.GetFiles("*" + EXTENSION);
            foreach (var file in list)
            {
                files.Add(file, 0);
            }
            return files;
        }

        /// <summary>
        /// Ids come from each file's position plus one, so files that fail leave gaps. Example:
        /// with three files where the second fails, the entries get Ids 1 and 3 and the second file
        /// keeps 0.
        /// </summary>
        private static EntityList<CreditQueueEntry> GetEntries(Dictionary<FileInfo, long> files)
        {
            EntityList<CreditQueueEntry> entityList = new EntityList<CreditQueueEntry>();
            if (files != null && files.Count > 0)
            {
                for (int i = 0; i < files.Keys.Count; i++)
                {
                    // ElementAt enumerates the keys again on each pass, so no enumerator stays
                    // open while values are reassigned further down.
                    var file = files.Keys.ElementAt(i);
                    CreditQueueEntry cqe = null;
                    try
                    {
                        // The stream is closed when this block ends, before ExecuteInternal may
                        // delete the file; FileShare.Read still lets other readers open it
                        // meanwhile.
                        using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            cqe = (CreditQueueEntry)BaseEntityDeserializer.DeserializeFromBinary(fs);
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception skips the file. It then adds no entry and keeps its value
                        // 0.
                        continue;
                    }
                    cqe.Id = i + 1;//1 based so that no Id is the placeholder 0
                    // This overwrites the placeholder 0 set by GetFiles, so after this loop every
                    // file that was read is mapped to the Id of its entry.
                    files[file] = cqe.Id;
                    entityList.Add(cqe);
                }

            }
            return entityList;
        }

        /// <summary>
        /// Queries all companies, because CompanyCode is left null, for credits expiring between
        /// the two dates. Each company then gets its own transaction and notification.
        /// </summary>
        public void SendExpiringCreditsInformationToCompanies(DateTime expiringStartDate, DateTime expiringEndDate)
        {
            CustomList<ExpiringCredits> listExpiringCredits = new CustomList<ExpiringCredits>();
            IEnumerable<string> companiesWithExpiringCredits = null;

            using (BusinessTransaction trans = new BusinessTransaction(typeof(CreditAgentService).FullName,
                        new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
            {
                trans.ShouldCreateLog = false;
                using (var btGetExpiringCredits = new GetExpiringCreditsBusinessTransaction(trans))
                {
                    btGetExpiringCredits.Input = new GetExpiringCreditsBusinessTransactionInput();
                    btGetExpiringCredits.Input.CompanyCode = null;
                    btGetExpiringCredits.Input.CreditQueueId = null;
                    btGetExpiringCredits.Input.ExpirationStartDate = expiringStartDate;
                    btGetExpiringCredits.Input.ExpirationEndDate = expiringEndDate;
                    btGetExpiringCredits.Execute();
                    // On a null or empty result the list stays empty and the company sequence
                    // stays null; the Count check below then skips the loop.
                    if (btGetExpiringCredits.Output.Result != null && btGetExpiringCredits.Output.Result.Count > 0)
                    {
                        listExpiringCredits = btGetExpiringCredits.Output.Result;
                        // Distinct is lazy and is evaluated only when the loop below enumerates
                        // it.
                        companiesWithExpiringCredits = listExpiringCredits.Select(o => o.CompanyCode).Distinct();
                    }
                }

                if (listExpiringCredits.Count > 0)
                {
                    foreach (var companiesWithExpiringCreditsItem in companiesWithExpiringCredits)
                    {
                        // This transaction names the notified company as the logged company, while
                        // the responsible user remains the system user.
                        using (BusinessTransaction transForCompany = new BusinessTransaction(typeof(CreditAgentService).FullName,
                        new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = companiesWithExpiringCreditsItem }, new ProcessInfo(), false))
                        using (var btNotifyCompanyOfCreditsToExpire = new NotifyCompanyOfCreditsToExpireBusinessTransaction(transForCompany))
                        {
                            btNotifyCompanyOfCreditsToExpire.Input = new NotifyCompanyOfCreditsToExpireBusinessTransactionInput();
                            btNotifyCompanyOfCreditsToExpire.Input.CompanyCode = companiesWithExpiringCreditsItem;
                            btNotifyCompanyOfCreditsToExpire.Input.CompanyExpiringCredits = new CustomList<ExpiringCredits>();
                            // Passes only this company's entries. Example: entries for X, X and Y
                            // give X two entries and Y one.
                            btNotifyCompanyOfCreditsToExpire.Input.CompanyExpiringCredits.AddRange(listExpiringCredits.Where(o => o.CompanyCode.Equals(companiesWithExpiringCreditsItem)));
                            btNotifyCompanyOfCreditsToExpire.Execute();
                        }
                    }
                }
            }
        }
    }
}
