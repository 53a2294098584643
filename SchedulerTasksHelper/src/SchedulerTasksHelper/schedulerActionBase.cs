/*
 * Holds the launch loop shared by scheduler actions. RunTasks takes a subclass's TaskList,
 * converts each task path to its short form, checks it with CertsVerifier, and starts it either in
 * the user session or as a direct child process. Subclasses supply the task list, the before and
 * after hooks, whether to wait for each process and for how long. IsRunningTasks is set at the
 * start of a run and cleared at its end, and subclasses use it to refuse a second concurrent run.
 */
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using SchedulerTasksHelperLib;

namespace SchedulerTasksHelper
{
    public abstract class SchedulerActionBase
    {
        public abstract void Start(object param);
        public abstract void ReStart(object param);
        public abstract void Stop();
        protected bool IsRunningTasks { get; set; }
        /// <summary>
        /// Every CertsVerifier created in RunTasks shares this logger.
        /// </summary>
        protected internal SchedulerLogger Log = new SchedulerLogger();

        protected void RunTasks()
        {
            Log.Trace("Scheduler Timer TriggerTask");
            IsRunningTasks = true;

            // Read once, so the list stays fixed for the whole run.
            var tasks = TaskList;

            foreach (var task in tasks)
            {
                // The first call with a null buffer returns the size needed, including the
                // terminator. The second call fills the buffer. The short form overwrites
                // task.Name on the entry itself, so the check, the launch and the logs all use it.
                // A path that can't be resolved gives 0, and the name is then kept.
                int length = GetShortPathNameW(task.Name, null, 0);
                StringBuilder shortFileName = new StringBuilder(length);
                GetShortPathNameW(task.Name, shortFileName, length);
                Log.Trace("longPathName:" + task.Name);
                if (length > 0)
                {
                    task.Name = shortFileName.ToString();
                }
                Log.Trace("ShortPathName:" + task.Name);

                ProcessStartInfo exeInfo = new ProcessStartInfo(task.Name);
                Process p = null;

                CertsVerifier verify = new CertsVerifier(Log);
                // A task that fails verification is skipped without any hook call, and its
                // registry entry is kept even when it is run-once.
                if (verify.Verify(task.Name)) 
                {
                    try
                    {
                        BeforeExecuteTask(task);
                        Log.Debug("     TriggerTask task:{0} - paramters:{1}", task.Name, task.Parameters);
                        Log.Debug("     TriggerTask - timeToWaitMs:{0} - Priority:{1} - UserMode:{2} - RunOnce:{3}",
                            ProcessWaitTime, task.Priority, task.isUserMode, task.isRunOnce);

                        // && binds tighter than ||, so this reads as (user mode and a user session
                        // is active) or not user mode. A user-mode task with no active session is
                        // skipped, but AfterExecuteTask still runs with a null process.
                        if (task.isUserMode && CreateProcessUser.IsUserSessionActive() || !task.isUserMode)
                        {
                            if (task.isRunOnce)
                            {
                                Log.Debug("     running once, so delete the task from registry {0}", task.regKeyName);
                                // The entry is deleted before the launch, so a run-once task whose
                                // launch fails is not retried.
                                RegistryMonitor.Utils.RemoveRegistrySubKey(task.regKeyName);
                            }

                            if (task.isUserMode)
                            {
                                // Name and parameters are joined by one space into a single
                                // command line. With empty parameters the line ends in a trailing
                                // space.
                                var executeCommand = task.Name + " " + task.Parameters;
                                Log.Debug("     calling in user space:{0}", executeCommand);
                                try
                                {
                                    CreateProcessUser.LaunchUserProcess(null, executeCommand, null, true);
                                }
                                catch (Exception exception)
                                {
                                    Log.Error("ERROR Launching User Process:" + exception.Message);
                                }
                            }
                            else
                            {
                                exeInfo.Arguments = task.Parameters;
                                // Waits only when the subclass asks. On a timeout the process
                                // keeps running and only a log line is written.
                                p = Process.Start(exeInfo);
                                if (ShouldWaitForTask(task))
                                {
                                    if (p.WaitForExit(ProcessWaitTime))
                                    {
                                        Log.Debug("     TriggerTask - Process exit code: {0}", p.ExitCode);
                                    }
                                    else
                                    {
                                        Log.Debug("     TriggerTask - Process exit with timeout!!");
                                    }
                                }
                            }
                        }
                        
                        // p is null here for user-mode and skipped tasks.
                        AfterExecuteTask(task,p);
                        
                    }
                    catch (Exception ex)
                    {
                        Log.Error("ERROR - while executing {0} with parameter {1} - {2}",
                            task.Name, task.Parameters, ex.Message);
                    }
                    finally
                    {
                        if (p != null)
                        {
                            Log.Debug("     TriggerTask - closing task");
                            // Close releases this Process object's resources; it doesn't end the
                            // process.
                            p.Close();
                        }
                    }

                }
                else
                {
                    Log.Error("ERROR - something went wrong:{0}", task.Name);
                    Log.Error("ERROR - keeping:{0}", task.regKeyName);
                }
            }//foreach

            IsRunningTasks = false;

        }
        /// <summary>
        /// The last argument is the buffer size in characters. The return value is the length
        /// written, the size needed when the buffer is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetShortPathNameW(
            [MarshalAs(UnmanagedType.LPWStr)]
        string pathName,
            [MarshalAs(UnmanagedType.LPWStr)]
        StringBuilder shortName,
            int cbShortName);


        /// <summary>
        /// RunTasks reads this on whatever thread calls it. The hooks below run once per verified
        /// task, before and after its launch.
        /// </summary>
        protected abstract List<SchedulerTask> TaskList { get; }
        protected abstract void BeforeExecuteTask(SchedulerTask task);
        protected abstract void AfterExecuteTask(SchedulerTask task, Process process);
        /// <summary>
        /// When true, the launch blocks for up to ProcessWaitTime milliseconds waiting for a direct
        /// child process.
        /// </summary>
        protected abstract bool ShouldWaitForTask(SchedulerTask task);
        protected abstract int ProcessWaitTime { get; }
    }

}
