/*
 * Windows service shell that hands its work to a Scheduler built with the AutoResetEvent given at
 * construction. Start and continue each create and start a new Scheduler, while stop and pause
 * stop the current one.
 */
using System.DirectoryServices;
using System.ServiceProcess;
using System.Threading;

namespace GalriVik
{
    public class GalriVik : ServiceBase
    {
        private Scheduler scheduler;
        AutoResetEvent _waiter;
        public GalriVik(AutoResetEvent waiter)
        {
            _waiter = waiter;
        }


        #region Service creation and destruction

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            this.scheduler = new Scheduler(_waiter);
            this.scheduler.Start();
        }

        protected override void OnStop()
        {
            base.OnStop();

            this.scheduler.Stop();
        }
        protected override void OnPause()
        {
            base.OnPause();

            this.scheduler.Stop();
        }
        /// <summary>
        /// Resuming builds a fresh Scheduler instead of restarting the one stopped on pause.
        /// </summary>
        protected override void OnContinue()
        {
            base.OnContinue();

            this.scheduler = new Scheduler(_waiter);
            this.scheduler.Start();
        }

        #endregion
    }
}
