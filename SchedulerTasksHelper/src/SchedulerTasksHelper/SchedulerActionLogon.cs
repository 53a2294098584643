/*
 * Runs the run-on-logon tasks on a background Task each time a logon is signalled. It keeps the
 * handles of the non-user-mode processes it started, so a task isn't launched again while its
 * earlier process is still running. Start, ReStart and Stop act only when the base class's
 * IsRunningTasks is false; the run itself is the base RunTasks, which reads TaskList and calls
 * AfterExecuteTask after each launch. That background run adds to the handle list, and Start and
 * OnLogout prune the processes that have exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace SchedulerTasksHelper
{
    class SchedulerActionLogon : SchedulerActionBase
    {
        private const int MAX_WAIT_TIME = 2000; // wait up to 2 seconds for the running tasks thread
        /// <summary>
        /// GetExitCodeProcess reports this status for a process that hasn't exited yet.
        /// </summary>
        private const uint STILL_ACTIVE = 259;

        private SchedulerTaskList _list;
        private Task _tasksStartThread;
        /// <summary>
        /// Holds the handles and task entries of processes launched outside the user session. An
        /// entry stays until CleanUpDormantProcessList finds its process gone.
        /// </summary>
        private List<TaskProcess> _taskNoUserProcess = new List<TaskProcess>();

        public SchedulerActionLogon(SchedulerTaskList taskList)
        {
            if (taskList == null) { throw new ArgumentNullException("taskList"); }
            _list = taskList;
        }
        public override void Start(object param)
        {
            Log.Trace("SchedulerActionLogon::Start Enter");
            try
            {
                if (!IsRunningTasks)
                {
                    // Waits up to MAX_WAIT_TIME for the previous run's Task to finish and drops it
                    // before a new one is started.
                    Stop();
                    // clean up the exited process handle/tasks info
                    CleanUpDormantProcessList();
                    //  Start task thread
                    _tasksStartThread = Task.Factory.StartNew(() => RunTasks());
                    Log.Trace("SchedulerActionLogon::Start initiated RunTasks");
                }
                else
                {
                    Log.Trace("SchedulerActionLogon::Start old tasks are running");
                }
            }
            catch (Exception ex)
            {
                Log.Error("SchedulerActionLogon::Start Error " + ex.Message);
            }
            Log.Trace("SchedulerActionLogon::Start exit");
        }

        public override void ReStart(object param)
        {
            Log.Trace("SchedulerActionLogon::ReStart Enter");
            if (!IsRunningTasks)
            {
                Stop();
                Start(param);
                Log.Trace("SchedulerActionLogon::ReStart restarted");
            }
            else
            {
                Log.Trace("SchedulerActionLogon::ReStart old tasks are running");
            }
            Log.Trace("SchedulerActionLogon::ReStart exit");
        }
        /// <summary>
        /// Only prunes finished processes. Tasks still running survive the logout and keep blocking
        /// their own relaunch at the next logon.
        /// </summary>
        public void OnLogout()
        {
            try
            {
                // clean up the exited process handle/tasks info 
                CleanUpDormantProcessList();
            }
            catch (Exception ex)
            {
                Log.Error("SchedulerActionLogon::OnLogout Error " + ex.Message);
            }
        }

        public override void Stop()
        {
            Log.Trace("SchedulerActionLogon::Stop Enter");
            try
            {
                // While a run is in progress nothing is awaited or cleared, so _tasksStartThread
                // stays set until a later call finds IsRunningTasks false.
                if (!IsRunningTasks)
                {
                    if (_tasksStartThread != null)
                    {
                        // wait for a while
                        _tasksStartThread.Wait(MAX_WAIT_TIME);
                        Log.Trace("SchedulerActionLogon::Stop status " + _tasksStartThread.Status);
                        _tasksStartThread = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("SchedulerActionLogon::Stop Error " + ex.Message);
                _tasksStartThread = null;
            }


            Log.Trace("SchedulerActionLogon::Stop exit");
        }

        protected override List<SchedulerTask> TaskList
        {
            // Computed when RunTasks reads it on the background thread, so the filter sees the
            // processes that are alive at that moment.
            get { return FilterTasks(_list.getRunOnLogonTasksList()); }
        }

        protected override void BeforeExecuteTask(SchedulerTask scheduletask)
        {
        }

        protected override void AfterExecuteTask(SchedulerTask scheduletask, Process process)
        {

            // store the process handle and the task info for later use
            if (process != null && scheduletask != null && !scheduletask.isUserMode)
            {
                _taskNoUserProcess.Add(new TaskProcess(process.Handle, scheduletask.TaskStruct));
            }
        }

        protected override bool ShouldWaitForTask(SchedulerTask task)
        {
            // Logon tasks are started and left running; RunTasks never blocks on them.
            return false;
        }

        protected override int ProcessWaitTime
        {
            get { return _list.ProcessWaitTimeMs; }
        }

        private List<SchedulerTask> FilterTasks(List<SchedulerTask> tasks)
        {
            List<SchedulerTask> filteredTasklist = new List<SchedulerTask>();
            foreach (var task in tasks)
            {
                
                    var previousProcess = _taskNoUserProcess.Where(
                        (TaskProcess x) => String.Compare(x.AssociatedSchedulerEntry.Name, task.Name, true) == 0);
                    var match = previousProcess.FirstOrDefault();
                    // If the process running the same task is still alive, then NOT add task to list
                    bool processAlive = match != null && !IsProcessExited(match.ProcessHandle);
                    if (!processAlive)
                    {
                        filteredTasklist.Add(task);
                    }
                
            }
            Log.Trace("SchedulerActionLogon::FilterTasks task size =" + filteredTasklist.Count());
            return filteredTasklist;
        }

        private void CleanUpDormantProcessList()
        {
            _taskNoUserProcess.RemoveAll(tp => IsProcessExited(tp.ProcessHandle));
        }

        /// <summary>
        /// A zero handle, or a GetExitCodeProcess call that fails, counts as exited. Such entries
        /// are therefore pruned and never block a relaunch.
        /// </summary>
        private static bool IsProcessExited(IntPtr handle)
        {
            bool exited = true;
            if (handle != IntPtr.Zero)
            {
                UInt32 status = 0;
                if (Win32Native.GetExitCodeProcess(handle, out status))
                {
                    exited = status != STILL_ACTIVE;
                }
            }
            return exited;
        }
    }
}
