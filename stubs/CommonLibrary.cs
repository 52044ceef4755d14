// Stand-in for the parts of Fenlalio.CommonLibrary that the service calls: settings, lists, the base
// entity and the business transaction it opens. Written from its callers; not the real library.
using System;
using System.Collections.Generic;
using System.Configuration;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.AppProfiles;
using Fenlalio.CommonLibrary.Entities.Common;

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// What every entity shares.
    /// </summary>
    public abstract class BaseEntity
    {
        public long Id { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.AppProfiles
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string CultureCode { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public class ProcessInfo
    {
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class EntityList<T> : List<T> where T : BaseEntity
    {
    }

    public class CustomList<T> : List<T>
    {
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// The settings of the same names in appSettings.
    /// </summary>
    public static class CommonSettings
    {
        public static string ApplicationName { get { return ConfigurationManager.AppSettings["ApplicationName"]; } }
        public static string SystemUserCode { get { return ConfigurationManager.AppSettings["SystemUserCode"]; } }
        public static string SystemCompanyCode { get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; } }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// The context a piece of work runs in: who does it, for which company, from which application.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo application, SessionInfo session, ProcessInfo process, bool shouldCreateLog)
        {
            _session = session;
            ShouldCreateLog = shouldCreateLog;
        }

        private readonly SessionInfo _session;

        public bool ShouldCreateLog { get; set; }

        public string GetCompanyCode()
        {
            return _session.LoggedCompanyCode;
        }

        public string GetUserCode()
        {
            return _session.ResponsibleUser;
        }

        public void Dispose()
        {
        }
    }
}
