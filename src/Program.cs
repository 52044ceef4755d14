/*
 * Runs the credit agent as a Windows service, or, when the first argument is "/debug" in any
 * letter case, inside a JobTester window for running it by hand.
 */
using System;
using System.ServiceProcess;
using Fenlalio.CommonLibrary.WindowsServicesBase.Tester;
using System.Windows.Forms;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;

namespace Fenlalio.Practices.LatePersisterService
{
    public class Program
    {


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].ToLower().Equals("/debug"))
            {
                Application.Run(new JobTester(new CreditAgentService()));
            }
            else
            {
                ServiceBase[] ServicesToRun;
                // The service runs a single CreditAgentService instance.
                ServicesToRun = new ServiceBase[] 
			    { 
					new CreditAgentService()
			    };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
