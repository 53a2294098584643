/*
 * Drives the scheduler. Initialize may first hold start-up back during an OOBE wait, then creates
 * the shared SchedulerTaskList. ScheduleTasks is a blocking loop that waits on one AutoResetEvent
 * per schdEvnt value and handles registry changes, logons, logouts and timer ticks until the exit
 * event fires. Stop, Resume, OnUserLogon and OnUserLogout only set events, so the loop does the
 * reacting on its own thread. Initialize must succeed before ScheduleTasks, and ScheduleTasks
 * tears the task list down again on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace SchedulerTasksHelper
{
    public class SchedulerMgr
    {
        /// <summary>
        /// Result of OOBEWait: EXIT makes Initialize return false, so nothing is scheduled.
        /// </summary>
        private enum OOBEWAIT_RET
        {
            CONTINUE = 0,
            EXIT = 1
        }

        private SchedulerTaskList _schedTaskList;
        Logger Log = LogManager.GetLogger("schedulerLog");

        // AutoResetEvents that wake up the scheduling loop
        AutoResetEvent registryChangeEvent = new AutoResetEvent(false);
        AutoResetEvent _logonSessionEvent = new AutoResetEvent(false);
        AutoResetEvent _logoutSessionEvent = new AutoResetEvent(false);
        AutoResetEvent timerElapsedEvent = new AutoResetEvent(false);
        AutoResetEvent processExitEvent = new AutoResetEvent(false);

        /// <summary>
        /// Indexed by the schdEvnt values, so those values must run from 0 to count-1, with every
        /// slot filled in the constructor. WaitAny then returns the matching value directly.
        /// </summary>
        AutoResetEvent[] _waitHandles = new AutoResetEvent[Enum.GetValues(typeof(schdEvnt)).Length];
        public SchedulerMgr()
        {
            _waitHandles[(int)schdEvnt.REGISTRY_CHANGED_EVENT] = registryChangeEvent;
            _waitHandles[(int)schdEvnt.LOGON_SESSION_EVENT] = _logonSessionEvent;
            _waitHandles[(int)schdEvnt.LOGOUT_SESSION_EVENT] = _logoutSessionEvent;
            _waitHandles[(int)schdEvnt.TIMER_EVENT] = timerElapsedEvent;
            _waitHandles[(int)schdEvnt.EXIT_EVENT] = processExitEvent;
        }
        /// <summary>
        /// Returns true only on the first successful call. It returns false if OOBEWait ended with
        /// exit or if a task list already exists. The OOBE wait can block for many minutes before
        /// the lock is taken.
        /// </summary>
        public bool Initialize()
        {
            if(OOBEWait() == OOBEWAIT_RET.EXIT)
            {
                return false;
            }

            lock (this)
            {
                if (!IsInitialized())
                {
                    _schedTaskList = new SchedulerTaskList(registryChangeEvent);
                    return true;
                }
            }
            return false;
        }
        private bool IsInitialized()
        {
            lock (this)
            {
                return _schedTaskList != null;
            }
        }

        public void ScheduleTasks()
        {
            if (!IsInitialized())
            {
                Log.Error("SchedulerMgr::ScheduleTimeBasedTasks manager not initialized");
                return;
            }
            Log.Info("------------[STARTING SCHEDULER PROCESS]------------");

            SchedulerTimer timeTasks = new SchedulerTimer(_schedTaskList, timerElapsedEvent);
            SchedulerActionLogon logonTasks = new SchedulerActionLogon(_schedTaskList);

            int eventIndex = -1;
            timeTasks.Start(0);// - start timer
            do
            {

                Log.Debug("keep waiting for signals (registry or exit)...");
                // wait to be signaled or be ask to correct time
                eventIndex = WaitHandle.WaitAny(_waitHandles);
                bool restartTimer = false;
                if (eventIndex != ((int)schdEvnt.EXIT_EVENT)) // not time to exit just yet
                {
                    if (eventIndex == ((int)schdEvnt.REGISTRY_CHANGED_EVENT)) // process registry change
                    {
                        Log.Debug("Registry has changed");
                        // Re-reads the tasks from the registry. The timer is restarted afterwards
                        // because the next due time may have moved.
                        _schedTaskList.Refresh();
                        restartTimer = true;
                    }
                    if (eventIndex == ((int)schdEvnt.LOGON_SESSION_EVENT)) // process session logon event
                    {
                        // ReStart does nothing while a previous logon run is still executing, so
                        // that run's tasks aren't started a second time.
                        logonTasks.ReStart(null);
                    }
                    if (eventIndex == ((int)schdEvnt.LOGOUT_SESSION_EVENT)) // process session logout event
                    {
                        logonTasks.OnLogout();
                    }
                    if (eventIndex == ((int)schdEvnt.TIMER_EVENT)) // process timer
                    {
                        Log.Debug("Timer has elapsed");
                        restartTimer = true;
                    }
                    if (restartTimer) // restart the timer
                    {
                        // Both registry changes and timer ticks recompute the delay from the
                        // current task list and restart the timer with it.
                        long nextRunWhen = _schedTaskList.getNextTimeToRunMs();
                        Log.Debug("trying to restart myTimer with new time:{0}ms", nextRunWhen);
                        timeTasks.ReStart(nextRunWhen);
                    }
                }
            } while (eventIndex != ((int)schdEvnt.EXIT_EVENT));

            // signalled, so exit
            Log.Info("EXIT event, so End process !!");
            // Clearing _schedTaskList after Exit makes IsInitialized false again, so Initialize
            // could set the manager up anew.
            timeTasks.Stop();
            logonTasks.Stop();
            _schedTaskList.Exit();
            _schedTaskList = null;
        }

        public void Stop()
        {
            Log.Trace("SchedulerMgr::Stop - stoping .....");
            // Ends ScheduleTasks, or an OOBEWait in progress. The loop's own cleanup runs on its
            // thread, not here.
            processExitEvent.Set();
            Thread.Sleep(300); // sleep for 300 milliseconds to give a chance for gui process to read the required data from persistence storage
            Log.Info("------------[SCHEDULER PROCESS STOPPPED]------------");
        }

        private OOBEWAIT_RET OOBEWait()
        {
            const string TK_SETTING_REGKEY = @"SOFTWARE\Truekey\Settings"; // used to check OOBE status
            const string TK_TASK_REGKEY = @"SOFTWARE\Truekey\Tasks"; // used to wait for password import from OOBE/GUI
            const string REMAINING_OOBEWAIT = "remainingoobewait"; // it indicates that how much time remaining to complete OOBE
            const string OOBE_SERVICE_RUN_COMPLETED = "OOBE_SERVICE_RUN_COMPLETED"; // 50= OOBE completed

            OOBEWAIT_RET exitRet = OOBEWAIT_RET.CONTINUE;
            // A missing key, or a value that isn't a DWORD, comes back as null or a non-int and
            // counts as 50, so no wait happens.
            int oobeRun = RegistryMonitor.Utils.GetRegistryValue(TK_SETTING_REGKEY, OOBE_SERVICE_RUN_COMPLETED, 50) as int? ?? 50;
            Log.Debug("OOBEWait - OOBERun:{0}", oobeRun);

            if (oobeRun < 50)   // 50 is OOBE_COMPLETED
            {
                Log.Debug("OOBERun < OOBELIMIT, so wait for OOBE");
                // REMAINING_OOBEWAIT exists only after an earlier wait was cut short by exit. A
                // result of -1 means it is absent, and the full oobewait minutes are read instead,
                // or 0 if that value is missing too.
                int oobeWaitMinutes = RegistryMonitor.Utils.GetRegistryValue(TK_TASK_REGKEY, REMAINING_OOBEWAIT, -1) as int? ?? -1;
                if (-1 == oobeWaitMinutes) // first time e.g. not doing OOBE resume, get the oobewait for first time
                {
                    oobeWaitMinutes = RegistryMonitor.Utils.GetRegistryValue(TK_TASK_REGKEY, "oobewait", 0) as int? ?? 0;
                }
                // For example, 30 minutes gives 30 * 60 * 1000 = 1,800,000 ms. With 0 minutes,
                // WaitOne returns at once and the timeout branch is taken.
                int oobeWaitMilliSec = oobeWaitMinutes * 60 * 1000;

                long oobeBeginTicks = DateTime.Now.Ticks;
                Log.Debug("OOBE wait for {0} ms", oobeWaitMilliSec);
                // True means Stop set the exit event during the wait; false means the full time
                // passed.
                if (processExitEvent.WaitOne(oobeWaitMilliSec))
                {
                    TimeSpan timePassed = TimeSpan.FromTicks(DateTime.Now.Ticks - oobeBeginTicks);
                    // Whole minutes waited. Example: a 30-minute wait stopped after 12 min 40 s
                    // saves 18.
                    int remOOBEWait = oobeWaitMinutes - (int)timePassed.TotalMinutes;
                    if (remOOBEWait < 0)
                    {
                        remOOBEWait = 0;
                    }
                    Log.Debug("OOBE signaled with exit while it was waiting. EXIT - waited for:{0} - remaining to write:{1}", (int)timePassed.TotalMinutes, remOOBEWait);
                    RegistryMonitor.Utils.SetRegistryValue(TK_TASK_REGKEY, REMAINING_OOBEWAIT, remOOBEWait, Microsoft.Win32.RegistryValueKind.DWord);
                    exitRet = OOBEWAIT_RET.EXIT;
                }
                else
                {
                    Log.Debug("OOBE timeout . Write registry to not wait again");
                    // Marking completion here makes later starts skip the wait entirely.
                    RegistryMonitor.Utils.SetRegistryValue(TK_SETTING_REGKEY, OOBE_SERVICE_RUN_COMPLETED, 50, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            return exitRet;
        }

        public void Resume()
        {
            // wake it up from sleep, to check for any time based task to run again after system has resumed
            Log.Trace("SchedulerMgr::Resume.. sending a time event");
            // Goes through the TIMER_EVENT branch, so the next run time is recomputed from the
            // clock after the resume.
            timerElapsedEvent.Set();
        }

        private List<SchedulerTask> LogonSessionTaskFilter(List<SchedulerTask> logonTasks)
        {
            return logonTasks;
        }

        public void OnUserLogon()
        {
            Log.Trace("SchedulerMgr::OnUserLogon.. sending logon event");
            if (!IsInitialized())
            {
                Log.Info("SchedulerMgr::OnUserLogon manager not initialized");
            }
            // Set even when the manager isn't initialized. The event stays signalled until
            // ScheduleTasks runs and consumes it.
            _logonSessionEvent.Set();
        }

        public void OnUserLogout()
        {
            Log.Trace("SchedulerMgr::OnUserLogon.. sending logout event");
            if (!IsInitialized())
            {
                Log.Error("SchedulerMgr::OnUserLogon manager not initialized");
                // Unlike OnUserLogon, this drops a logout that arrives before initialization.
                return;
            }
            _logoutSessionEvent.Set();
        }

    }
}
