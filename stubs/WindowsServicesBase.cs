// Stand-in for Fenlalio.CommonLibrary's service base: a timed job that runs as a service or in the tester
// window, and writes what a timed round threw to its event log. Written from its callers; not the real library.
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;

namespace Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob
{
    /// <summary>
    /// A job that can be driven by hand.
    /// </summary>
    public interface IDebugableJob
    {
        void Start();
        void Pause();
        void Stop();

        /// <summary>
        /// Runs one round now; what it throws reaches the caller.
        /// </summary>
        void Execute();
    }
}

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Jobs
{
    /// <summary>
    /// Runs ExecuteInternal every JobIntervalSeconds (appSettings) while started.
    /// </summary>
    public abstract class TimedSelfMonitoringJob : ServiceBase, IDebugableJob
    {
        private readonly Timer _timer = new Timer();

        protected TimedSelfMonitoringJob()
        {
            CanPauseAndContinue = true;
            _timer.Elapsed += OnTimerElapsed;
        }

        protected abstract void ExecuteInternal();

        protected virtual void StartJob()
        {
            _timer.Interval = double.Parse(ConfigurationManager.AppSettings["JobIntervalSeconds"]) * 1000;
            _timer.Start();
        }

        protected virtual void StopJob()
        {
            _timer.Stop();
        }

        protected virtual void PauseJob()
        {
            _timer.Stop();
        }

        protected override void OnStart(string[] args)
        {
            StartJob();
        }

        protected override void OnStop()
        {
            StopJob();
        }

        protected override void OnPause()
        {
            PauseJob();
        }

        protected override void OnContinue()
        {
            StartJob();
        }

        void IDebugableJob.Start()
        {
            StartJob();
        }

        void IDebugableJob.Pause()
        {
            PauseJob();
        }

        void IDebugableJob.Stop()
        {
            StopJob();
        }

        void IDebugableJob.Execute()
        {
            ExecuteInternal();
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ExecuteInternal();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
