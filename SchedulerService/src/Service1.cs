/*
 * Runs a Windows service whose scheduling work is done by a SchedulerMgr on a background thread;
 * OnStart only creates and starts that thread. OnStop and OnShutdown signal a shared
 * ManualResetEvent, then call Stop on the manager. Session logon and logoff, plus resume from
 * suspend, are passed on to the same manager.
 */
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using NLog;
using SchedulerTasksHelper;

namespace SchedulerService
{
    public partial class Service1 : ServiceBase
    {
        Logger Log = NLog.LogManager.GetLogger("schedulerLog");
        private SchedulerMgr taskSchedulerMgr = new SchedulerMgr();

        public Service1()
        {
            InitializeComponent();
        }

        private Thread SchedulerServiceThread;
        /// <summary>
        /// Starts unsignaled; once OnStop or OnShutdown sets it, it stays set, so the startup wait
        /// returns true at once.
        /// </summary>
        private ManualResetEvent stopRequested = new ManualResetEvent(false);

        protected override void OnStart(string[] args)
        {
            SchedulerServiceThread = new Thread(new ThreadStart(SchedulerThreadWork));
            SchedulerServiceThread.Start();
        }

        protected override void OnStop()
        {
            Log.Trace("TaskScheduler::OnStop");
            // Setting the event before Stop lets a thread still in its startup wait return without
            // calling Initialize.
            stopRequested.Set();
            taskSchedulerMgr.Stop();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Only logon and logoff are acted on; other session change reasons fall through both
            // checks.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                Log.Trace("SchedulerService::OnSessionChange Session logon.....");
                taskSchedulerMgr.OnUserLogon();
            }
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                Log.Trace("SchedulerService::OnSessionChange Session logoff.....");
                taskSchedulerMgr.OnUserLogout();
            }
        }

        public void SchedulerThreadWork()
        {
            // Fixed 12 second pause before setup; a stop request arriving during this wait ends the
            // thread before Initialize has run.
            if (stopRequested.WaitOne(12000))   // Wait to initialize other procgrams
            {
                return;
            }
            Log.Trace("TaskScheduler::SchedulerThreadWork starting thread.....");
            taskSchedulerMgr.Initialize();
            taskSchedulerMgr.ScheduleTasks();
            // This trace is written only after ScheduleTasks returns on this thread.
            Log.Trace("TaskScheduler::SchedulerThreadWork . Exit from Thread.....");
        }

        protected override void OnShutdown()
        {
            Log.Trace("TaskScheduler::OnShutdown, so stopping...");
            stopRequested.Set();
            taskSchedulerMgr.Stop();
            base.OnShutdown();
        }

        protected override bool OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus powerStatus)
        {
            Log.Trace("TaskScheduler::OnPowerEvent: {0}", powerStatus);
            if (powerStatus == System.ServiceProcess.PowerBroadcastStatus.ResumeSuspend)
            {
                Log.Trace("TaskScheduler::OnPowerEvent, resume Suspend ");
                taskSchedulerMgr.Resume();
            }
            // The base result is returned whether or not the status was a resume.
            return base.OnPowerEvent(powerStatus);
        }
    }
}
