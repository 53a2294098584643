/*
 * Loads scheduled tasks from the subkeys of one HKLM registry path, keeps each task's next run
 * time in the registry, and launches the due tasks from a one-shot thread-pool wait.
 * SchedulerTaskList builds a SchedulerTask for each subkey that passes valuesArePresent. The list
 * and every task watch the registry and set one AutoResetEvent supplied by the caller. A caller
 * passes the delay from getNextTimeToRunMs to SchedulerTimer.Start. When it elapses,
 * PeriodicProcess takes the elapsed tasks by descending priority, verifies and launches each,
 * moves its next time forward by its interval, and then sets the done event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using RegistryMonitor;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.IO;
using NLog;
using System.Threading;


namespace SchedulerTasksHelper
{
	/// <summary>
	/// Plain data for one task. The write-only int setters RunOnce, UserMode and ActiveTask map 0
	/// to false and any other value to true, and the is* getters read the results back.
	/// </summary>
	public class TaskStruct {
		public string regKeyName { get; set; }
        public string Name { get; set; }
		public string Parameters { get; set; }
		public int Interval { get; set; }
		public int Priority { get; set; }
		public int RunOnce {
			set {
				if (0 == value)
					runOnce = false;
				else
					runOnce = true;
			} 
		}
		private bool runOnce;
		public bool isRunOnce { get { return runOnce; } }
		public int UserMode {
			set
			{
				if (0 == value)
					userMode = false;
				else
					userMode = true;
			}
		}
		private bool userMode;
		public bool isUserMode { get { return userMode; } }
		public int ActiveTask {
			set
			{
				if (0 == value)
					activeTask = false;
				else
					activeTask = true;
			}
		}
		private bool activeTask;
		public bool isActiveTask { get { return activeTask; } }

		/// <summary>
		/// This is changed only through SetNextUTCTime, which SchedulerTask's NextUTCTimeTicks
		/// setter calls on every assignment.
		/// </summary>
		private DateTime nextUTCTime;

		public DateTime NextUTCTime { get { return nextUTCTime; } }
		public void SetNextUTCTime(DateTime t) { nextUTCTime = t; }
	};
    /// <summary>
    /// Wraps a TaskStruct behind pass-through properties and watches its own registry key. Any
    /// change there sets the AutoResetEvent given to the constructor. Dispose stops that monitor.
    /// </summary>
    public class SchedulerTask : IDisposable
    {
		/// <summary>
		/// A RunOnLogon value equal to this makes a task logon-only. Any other value, including 2,
		/// leaves it in the timed list.
		/// </summary>
		const int RUN_ONLY_ON_LOGON = 1;

		private NLog.Logger Log = LogManager.GetLogger("schedulerLog");

		TaskStruct _taskStruct = new TaskStruct();
		public TaskStruct TaskStruct { get { return _taskStruct; } }

		/// <summary>
		/// Next run time in UTC ticks. A value of 0 means no time is set, and the list methods skip
		/// such a task when they compare times.
		/// </summary>
		private long nextUTCTimeTicks = 0;

		private int _runOnLogon = 0;

		RegistryMonitor.RegistryMonitor regMonitor;
		AutoResetEvent mRegChangeTaskEvent = null;

		public string regKeyName { get { return _taskStruct.regKeyName; } set { _taskStruct.regKeyName = value; } }
		public string Name { get { return _taskStruct.Name; } set { _taskStruct.Name = value; } }
		public string Parameters { get { return _taskStruct.Parameters; } set { _taskStruct.Parameters = value; } }
		public int Interval { get { return _taskStruct.Interval; } set { _taskStruct.Interval = value; } }
		public int Priority { get { return _taskStruct.Priority; } set { _taskStruct.Priority = value; } }
		public int RunOnce { set { _taskStruct.RunOnce = value; } }
		public bool isRunOnce { get { return _taskStruct.isRunOnce; } }
		public int UserMode { set { _taskStruct.UserMode = value; } }
		public bool isUserMode { get { return _taskStruct.isUserMode; } }
		public int ActiveTask { set { _taskStruct.ActiveTask = value; } }
		public bool isActiveTask { get { return _taskStruct.isActiveTask; } }
		public DateTime NextUTCTime { get { return _taskStruct.NextUTCTime; } }
		/// <summary>
		/// Assigning 0 schedules from now: UtcNow plus Interval minutes is stored and written to
		/// the NextTime registry value as a QWord. Any other value is taken as it is and not
		/// written to NextTime. Both cases update the TaskStruct and write a readable copy to
		/// FormatNextTime. Example: with Interval 720 at 10:00 UTC, the next run is 22:00 UTC.
		/// </summary>
		public long NextUTCTimeTicks
		{
			get { return nextUTCTimeTicks; }
			set
			{
				if (0 == value)
				{
					DateTime ctime = DateTime.UtcNow;
					Log.Debug("UpdateUTCNextTime - newtime:{0}", ctime.Ticks);
					// With Interval 0 the next time equals now, so the task already counts as
					// elapsed at the next check.
					ctime = ctime.AddMinutes(Interval);
					nextUTCTimeTicks = ctime.Ticks;
					Log.Debug("UpdateUTCNextTime - Name:{0} - newtime with interval{1}::{2}", regKeyName, Interval, nextUTCTimeTicks);
					Utils.SetRegistryValue(regKeyName, "NextTime", nextUTCTimeTicks, Microsoft.Win32.RegistryValueKind.QWord);
				}
				else
					nextUTCTimeTicks = value;

				_taskStruct.SetNextUTCTime(new DateTime(nextUTCTimeTicks));
				String sf = "UTC:" + _taskStruct.NextUTCTime;
				Utils.SetRegistryValue(regKeyName, "FormatNextTime", sf, Microsoft.Win32.RegistryValueKind.String);
			}
		}

		public bool RunOnlyOnLogon { get { return (_runOnLogon == RUN_ONLY_ON_LOGON); } }
		public int SetRunOnLogon { set { _runOnLogon = value; } }

		/// <summary>
		/// Monitoring starts at once, before the caller fills in regKeyName and the other
		/// properties.
		/// </summary>
		public SchedulerTask(string registryPath, AutoResetEvent are)
		{
			Log.Debug("creating task with monitor:{0}", registryPath);
			mRegChangeTaskEvent = are;
			regMonitor = new RegistryMonitor.RegistryMonitor(RegistryHive.LocalMachine, registryPath);
			regMonitor.RegChanged += new EventHandler(this.OnRegChanged);
			regMonitor.Start();
		}

		/// <summary>
		/// The handler is removed with a new delegate, which works because delegates to the same
		/// method on the same instance compare equal.
		/// </summary>
		public virtual void Dispose(bool disposing)
		{
			if (disposing) {
				Log.Debug("disposing {0}", regKeyName);
				regMonitor.RegChanged -= new EventHandler(this.OnRegChanged);
				regMonitor.Dispose();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The list and all its tasks share one event, so a waiter can't tell which key changed.
		/// </summary>
		void OnRegChanged(object sender, EventArgs e)
		{
			Log.Debug("RegChanged callback, set event:" + regKeyName);
			mRegChangeTaskEvent.Set();
		}

		/// <summary>
		/// Uses the 0 case of NextUTCTimeTicks to move the next run to now plus Interval and
		/// persist it.
		/// </summary>
		public void RecalculateUTCTime()
		{
			NextUTCTimeTicks = 0;
		}
	}

	/// <summary>
	/// Holds the tasks read from the subkeys of TASK_KEY_PATH in HKLM and monitors that key. Its
	/// AutoResetEvent is also handed to every task's monitor.
	/// </summary>
	public class SchedulerTaskList 
	{
		private NLog.Logger Log = LogManager.GetLogger("schedulerLog");
		
		const string TASK_NAME_KEY = "TaskName";
		const string PARAMETER_KEY = "Parameters";
		const string INTERVAL_KEY = "Interval";
		const string PRIORITY_KEY = "Priority";
		const string NEXT_TIME_KEY = "NextTime";
		const string ACTIVE_KEY = "Active";
		const string RUN_ON_LOGON = "RunOnLogon";
		const string sHKLM = "HKEY_LOCAL_MACHINE";
		const string TASK_KEY_PATH = @"SOFTWARE\TrueKey\Tasks";

		/* Updater task fields */
		const string UPDATE_TASK = "TaskUpdMgr";
		const string UPDATE_TASK_NAME = @"ZenleRen.Yap.TkUpdMgr.exe";
		const string UPDATE_TASK_PARAM = @"TaskUpdMgr";
		/// <summary>
		/// Intervals are in minutes, so 720 is 12 hours.
		/// </summary>
		const int UPDATE_TASK_INTERVAL = 720;

		List<SchedulerTask> TasksList = new List<SchedulerTask>();

		AutoResetEvent mRegistryChangeEvent = null;

		RegistryMonitor.RegistryMonitor regMonitor;
		private int processWaitTime;
		/// <summary>
		/// processWaitTime is in minutes. The default and maximum of 15 give 15 * 60 * 1000 =
		/// 900000 ms.
		/// </summary>
		public int ProcessWaitTimeMs { get { return this.processWaitTime * 60 * 1000; } }

		/// <summary>
		/// The wait time and tasks are read before the key monitor starts. The updater key is
		/// written last, on a background task, so it is created while the monitor is already
		/// watching.
		/// </summary>
		public SchedulerTaskList(AutoResetEvent are) 
		{
			mRegistryChangeEvent = are;
			ReadProcessWaitTime();
			readRegistryTasks();

			regMonitor = new RegistryMonitor.RegistryMonitor(RegistryHive.LocalMachine, TASK_KEY_PATH);
			regMonitor.RegChanged += new EventHandler(this.OnKeyRegChanged);
			regMonitor.Start();

			AddUpdaterTaskIfMissing();
		}

		/* This methods verifies if the keys needed to create a SchedulerTask are present */
		private bool valuesArePresent(string fullKeyName) 
		{
			// A key qualifies only if all of these hold: it has TaskName and Parameters, it is not
			// marked Active = 0, and it has an Interval or a nonzero RunOnLogon. An exception
			// while checking the first two rejects the key. An exception while reading Active is
			// ignored, so the key stays qualified. Example: TaskName, Parameters and RunOnLogon =
			// 1 with no Interval passes.
			bool status = true;
			
			/* SchedulerTask that are present but doesn't have values shouldn't checked */
			try
			{
				if (!Utils.RegistryValueExist(fullKeyName, TASK_NAME_KEY))
					return false;

				if (!Utils.RegistryValueExist(fullKeyName, PARAMETER_KEY))
					return false;
			}
			catch (Exception) { status = false; }

			if (status) 
			{
				try
				{
					if (Utils.RegistryValueExist(fullKeyName, ACTIVE_KEY)) 
					{
						int active = (int)Utils.GetRegistryValue(fullKeyName, ACTIVE_KEY, 1);
						if (0 == active)
							status = false;
					}
				}
				catch (Exception) { }
			}

			/* SchedulerTask must have Interval or must be run on logon */
			if (status)
			{
				if (!Utils.RegistryValueExist(fullKeyName, INTERVAL_KEY)) 
				{
					// Without Interval the key needs a RunOnLogon other than 0, and 0 is also the
					// default passed for it.
					int on_logon = (int)Utils.GetRegistryValue(fullKeyName, RUN_ON_LOGON, 0);
					if (0 == on_logon)
						status = false;
				}
			}

			return status;
		}

		/// <summary>
		/// Appends one task per qualifying subkey without clearing TasksList, so Refresh disposes
		/// and clears it first. A task that throws while being filled is disposed and skipped while
		/// the rest still load. The result is false if any task, or listing the subkeys, failed.
		/// </summary>
		private bool readRegistryTasks() 
		{
			bool status = true;

			try 
			{
				string[] taskKeyNames = Utils.GetRegistrySubKeys(TASK_KEY_PATH, RegistryHive.LocalMachine);
				foreach (var taskKeyName in taskKeyNames) 
				{
					string fullKeyName = TASK_KEY_PATH + @"\" + taskKeyName;
					if (valuesArePresent(fullKeyName)) 
					{
						SchedulerTask task = new SchedulerTask(fullKeyName, mRegistryChangeEvent);
						try 
						{
							// This must be set before NextUTCTimeTicks below, whose setter writes
							// NextTime and FormatNextTime under this key.
							task.regKeyName = fullKeyName;
							// A value stored with a different registry type makes its cast throw,
							// which lands in the catch below.
							task.Name = (string)Utils.GetRegistryValue(fullKeyName, TASK_NAME_KEY, "");
							task.Parameters = (string)Utils.GetRegistryValue(fullKeyName, PARAMETER_KEY, "");
							task.Interval = (int)Utils.GetRegistryValue(fullKeyName, INTERVAL_KEY, 0);
							task.Priority = (int)Utils.GetRegistryValue(fullKeyName, PRIORITY_KEY, 0);
							// Interval is assigned first because a NextTime of 0 is turned into
							// now plus Interval and written back. A new task therefore first runs
							// one interval after it is loaded.
							task.NextUTCTimeTicks = (long)Utils.GetRegistryValue(fullKeyName, NEXT_TIME_KEY, 0L);
							task.RunOnce = (int)Utils.GetRegistryValue(fullKeyName, "RunOnce", 0);
							task.UserMode = (int)Utils.GetRegistryValue(fullKeyName, "UserMode", 0);
							task.ActiveTask = (int)Utils.GetRegistryValue(fullKeyName, ACTIVE_KEY, 1);
							task.SetRunOnLogon = (int)Utils.GetRegistryValue(fullKeyName, RUN_ON_LOGON, 0);
							
							TasksList.Add(task);
						}
						catch (Exception ex)
						{
							task.Dispose();
							Log.Error("ERROR on readRegistryTasks - task:{0} - {1}", fullKeyName, ex.Message);
							status = false;
						}
					}
				}
			}
			catch(Exception e)
			{
				Log.Error("ERROR on readRegistryTasks:" + e.Message);
				status = false;
			}
			return status;
		}
		/// <summary>
		/// Returns the smallest delay in ms over the timed tasks. A task with a next time
		/// contributes max(0, next − now), and one without contributes its Interval. With no timed
		/// tasks the result is Int64.MaxValue. Example: tasks due in 5 and 2 minutes give 120000,
		/// and an overdue task gives 0.
		/// </summary>
		public long getNextTimeToRunMs() 
		{
			long timeToRunMs = Int64.MaxValue;

			long nowTicks = DateTime.UtcNow.Ticks;
			Log.Trace("getNextTimeToRunMs - now:{0} - {1}", nowTicks, DateTime.UtcNow);

			List<SchedulerTask> runOnTimerTasks = getRunOnScheduledTimeTasksList();
			foreach (SchedulerTask stask in runOnTimerTasks) {
				Log.Debug("getNextTimeToRunMs - task:{0} - isActive:{1}", stask.regKeyName, stask.isActiveTask);

				if (stask.NextUTCTimeTicks > 0 ) {
					Log.Debug("getNextTimeToRunMs - UTC:{0} - {1}", stask.NextUTCTimeTicks, stask.NextUTCTime);
					long deltaTicks = stask.NextUTCTimeTicks - nowTicks;

					Log.Debug("getNextTimeToRunMs - deltaTicks:{0}", deltaTicks);
					if (deltaTicks < 0) {
						deltaTicks = 0;
					}
					if (deltaTicks >= 0) {
						TimeSpan tdelta = new TimeSpan(deltaTicks);
						long deltatms = (long)tdelta.TotalMilliseconds;
						Log.Debug("getNextTimeToRunMs - deltaTms:{0}", deltatms);
						if (deltatms < timeToRunMs)
							timeToRunMs = deltatms;
					}
				} else {
					// Interval minutes in ms: 720 gives 43200000.
					int timeInterval = stask.Interval * 60 * 1000;
					if (timeInterval < timeToRunMs)
						timeToRunMs = timeInterval;
				}
			}

			Log.Debug("getNextTimeToRunMs - returning:{0}ms", timeToRunMs);

			OnTaskListChanged();
			return timeToRunMs;
		}

		/// <summary>
		/// Rereads ProcessWaitTime so the next launch uses the new limit, then signals the shared
		/// event.
		/// </summary>
		void OnKeyRegChanged(object sender, EventArgs e)
		{
			Log.Debug("Registry callback for:" + TASK_KEY_PATH);

			ReadProcessWaitTime();
			mRegistryChangeEvent.Set();
		}

		/// <summary>
		/// Example: a stored 30 becomes 15, and a stored 5 stays 5.
		/// </summary>
		private void ReadProcessWaitTime()
		{
			int defaultProcessWaitTime = 15;
			object value = Utils.GetRegistryValue(TASK_KEY_PATH, "ProcessWaitTime", defaultProcessWaitTime);
			if (value != null)
				this.processWaitTime = (int)value;
			else
				this.processWaitTime = defaultProcessWaitTime;
			if (this.processWaitTime > defaultProcessWaitTime)
				this.processWaitTime = defaultProcessWaitTime;
		}

		/// <summary>
		/// Replaces every SchedulerTask object with a new one reread from the registry, so
		/// references taken from earlier lists point at disposed tasks. Next times survive the
		/// reload through NextTime.
		/// </summary>
		public void Refresh() 
		{
			DisposeTasks();
			readRegistryTasks();
		}
		/// <summary>
		/// Returns the timed tasks whose next time is set and not in the future, ordered by highest
		/// Priority first. LINQ orderby is stable, so ties keep list order. Example: due priorities
		/// 0, 5 and 2 come back as 5, 2, 0. An exception leaves a partial list.
		/// </summary>
		public List<SchedulerTask> getElapsedTasksList() 
		{
			List<SchedulerTask> elapsedList = new List<SchedulerTask> ();

			long utcNowTicks = DateTime.UtcNow.Ticks;
			Log.Debug("getElapsedTasksList - utcNowTicks:{0} - {1}", utcNowTicks, DateTime.UtcNow);

			try {
				List<SchedulerTask> timeTaskList = getRunOnScheduledTimeTasksList();
				foreach (SchedulerTask task in timeTaskList) {
					Log.Debug("getElapsedTasksList - task:{0} - NextUTCTimeTicks:{1} - NextUTCTime:{2} - isActive:{3}", task.Name, task.NextUTCTimeTicks, task.NextUTCTime, task.isActiveTask);
					if (task.NextUTCTimeTicks > 0 && utcNowTicks >= task.NextUTCTimeTicks) {
						Log.Debug("getElapsedTasksList - adding task:{0}", task.Name);
						elapsedList.Add(task);
					}
				}
			} catch (Exception E) {
				Log.Error("ERROR creating the elapsed List - {0}", E.Message);
			}

			return (from o in elapsedList orderby o.Priority descending select o).ToList();
		}

		/// <summary>
		/// Only tasks whose RunOnLogon equals 1 are returned.
		/// </summary>
		public List<SchedulerTask> getRunOnLogonTasksList() 
		{
			Log.Debug("SchedulerTaskList::getRunOnLogonTasksList - enter");
			List<SchedulerTask> logonTaskList = new List<SchedulerTask>();
			try
			{
				logonTaskList = (from x in TasksList where x.RunOnlyOnLogon select x).ToList();
			}
			catch(Exception e)
			{
				Log.Error("ERROR creating the logon task List - {0}", e);
			}
			Log.Debug("SchedulerTaskList::getRunOnLogonTasksList - exit");
			return logonTaskList;
		}

		/// <summary>
		/// The complement of getRunOnLogonTasksList. Every task lands in exactly one of the two
		/// lists.
		/// </summary>
		private List<SchedulerTask> getRunOnScheduledTimeTasksList()
		{
			Log.Debug("SchedulerTaskList::getRunOnTimerTasksList - enter");
			List<SchedulerTask> timeTaskList = new List<SchedulerTask>();
			try
			{
				timeTaskList = (from x in TasksList where !x.RunOnlyOnLogon select x).ToList();
			}
			catch (Exception e)
			{
				Log.Error("ERROR creating time based task List - {0}", e);
			}
			Log.Debug("SchedulerTaskList::getRunOnTimerTasksList - exit");
			return timeTaskList;
		}

		/// <summary>
		/// Key paths are compared case-insensitively. If the updater key is missing, a thread-pool
		/// task writes the executable under the Utils.GetTKInstallPath path, its parameter,
		/// priority 0 and a 720-minute interval. TasksList isn't changed here, so the task appears
		/// only after a reload. An empty install path writes nothing, and errors are only logged.
		/// </summary>
		private void AddUpdaterTaskIfMissing() 
		{
			string keyPath = TASK_KEY_PATH + @"\" + UPDATE_TASK;

			if (!TasksList.Any(x => string.Compare(x.regKeyName, keyPath, true) == 0))
			{
				/* add update task (this will cause a new delayed task to be added) */
				Task.Factory.StartNew(() =>
				{
				/* obtain TrueKey installation path */
				try
					{
						string tkPath = Utils.GetTKInstallPath();
						if (!string.IsNullOrEmpty(tkPath))
						{
							string tkUpdateTask = Path.Combine(tkPath, UPDATE_TASK_NAME);

							Utils.CreateRegistryKey(keyPath);
							Utils.SetRegistryValue(keyPath, TASK_NAME_KEY, tkUpdateTask, RegistryValueKind.String);
							Utils.SetRegistryValue(keyPath, PARAMETER_KEY, UPDATE_TASK_PARAM, RegistryValueKind.String);
							Utils.SetRegistryValue(keyPath, PRIORITY_KEY, 0, RegistryValueKind.DWord);
							Utils.SetRegistryValue(keyPath, "Added", 1, RegistryValueKind.DWord);
							Utils.SetRegistryValue(keyPath, INTERVAL_KEY, UPDATE_TASK_INTERVAL, RegistryValueKind.DWord);
						}
					}
				catch(Exception e)
					{
						Log.Error("ERROR while adding missing update task - {0}", e);
					}
				});
			}
		}

		/// <summary>
		/// Disposes every task and then the list's own monitor.
		/// </summary>
		public void Exit() 
		{
			DisposeTasks();
			regMonitor.Dispose();
		}

		private void DisposeTasks() 
		{
			/* dispose all tasks - releasing the registry monitoring of each task */
			foreach (SchedulerTask task in TasksList) 
			{
				task.Dispose();
			}
			TasksList.Clear();
		}

		private void OnTaskListChanged()
		{
		}

		/// <summary>
		/// The task is disposed even if it wasn't in the list.
		/// </summary>
		public void remove(SchedulerTask st)
		{
			TasksList.Remove(st);
			st.Dispose();
		}
	}

	/// <summary>
	/// Runs one pass over the elapsed tasks after a delay, using a one-shot thread-pool wait on
	/// signalToTimer. Timerhandle is static, so all instances share one registered wait.
	/// </summary>
	public class SchedulerTimer 
	{
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		private static extern int GetShortPathNameW(
				[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pathName,
				[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]StringBuilder shortName,
				int cbShortName);

		/// <summary>
		/// processParameter must be a SchedulerTaskList, since PeriodicProcess casts it.
		/// processDoneEvent is set after each pass.
		/// </summary>
		public SchedulerTimer(object processParameter, AutoResetEvent processDoneEvent) 
		{
			mProcessParameter = processParameter;
			mProcessDoneEvent = processDoneEvent;
		}

		private SchedulerTasksHelperLib.SchedulerLogger Log = new SchedulerTasksHelperLib.SchedulerLogger();

		ManualResetEvent signalToTimer = new ManualResetEvent(false);
		static RegisteredWaitHandle Timerhandle;

		object mProcessParameter = null;
		AutoResetEvent mProcessDoneEvent = null;
		/// <summary>
		/// True during a pass. Start, ReStart and Stop do nothing while it is set.
		/// </summary>
		bool processing = false;

		/// <summary>
		/// A signal (timeout false) only unregisters; Stop unregisters the wait before it signals,
		/// so none comes from there. A timeout means the period elapsed, and the due tasks are run.
		/// </summary>
		private void PeriodicProcess(object processParameter, bool timeout)
		{
			if (false == timeout) {
				Log.Debug("TriggerTask SIGNALED !! - Timerhandle:{0}", Timerhandle.GetHashCode());
				Timerhandle.Unregister(null);
				return;
			} 
			Log.Trace("Scheduler Timer TriggerTask");

			/* lock processing */
			processing = true;
			SchedulerTaskList taskList = (SchedulerTaskList)processParameter;
			List<SchedulerTask> taskElapsedToProcessList = taskList.getElapsedTasksList();

			foreach (SchedulerTask task in taskElapsedToProcessList) 
			{
				// The first call, with a null buffer, returns the required size including the
				// terminator. The second call fills the buffer. The short path is then stored back
				// into task.Name, unless the path can't be resolved (0).
				int sizeOfShortPath = GetShortPathNameW(task.Name, null, 0);
				StringBuilder shortPath = new StringBuilder(sizeOfShortPath);
				GetShortPathNameW(task.Name, shortPath, sizeOfShortPath);
				Log.Trace("longPathName:" + task.Name);
				// Only the in-memory Name changes. The registry TaskName isn't rewritten.
				if (sizeOfShortPath > 0)
					task.Name = shortPath.ToString();
				Log.Trace("ShortPathName:" + task.Name);

				// A task is launched only if its path passes cv.Verify.
				CertsVerifier cv = new CertsVerifier(Log);

				if (cv.Verify(task.Name))
				{
					ProcessStartInfo startInfo = new ProcessStartInfo(task.Name);
					Process proc = null;
					try 
					{
						// The task is rescheduled before launch, so a failed launch waits a full
						// interval rather than retrying at once. A user-mode task with no active
						// session is skipped here but still rescheduled.
						task.RecalculateUTCTime();
						Log.Debug("     TriggerTask task:{0} - paramters:{1}", task.Name, task.Parameters);
						Log.Debug("     TriggerTask - timeToWaitMs:{0} - Priority:{1} - UserMode:{2} - RunOnce:{3}", taskList.ProcessWaitTimeMs, task.Priority, task.isUserMode, task.isRunOnce);

						/* verify if this is a user space task and if a user session is active */
						if ((task.isUserMode && CreateProcessUser.IsUserSessionActive())
							|| (task.isUserMode == false)) {
							/* remove one shot tasks */
							if (task.isRunOnce) {
								// The key is deleted before the launch, so the task won't be read
								// back on a later reload even if the launch fails.
								Log.Debug("     running once, so delete the task from registry {0}", task.regKeyName);
								Utils.RemoveRegistrySubKey(task.regKeyName);
							}
							if (task.isUserMode) {
								// User-mode launches are not waited on here. Their errors are
								// logged, and the pass goes on to the next task.
								string cmd_line = task.Name + " " + task.Parameters;
								Log.Debug("     calling in user space:{0}", cmd_line);
                                try
                                {
                                    CreateProcessUser.LaunchUserProcess(null, cmd_line, null, true);
                                }
                                catch(Exception ex)
                                {
                                    Log.Error("ERROR Launching User Process:" + ex.Message);
                                }
							} else {
								startInfo.Arguments = task.Parameters;
								proc = Process.Start(startInfo);

								// Waits up to ProcessWaitTimeMs, at most 15 minutes, for each
								// service-mode process, so the tasks in one pass run one after
								// another. On timeout the process is left running.
								if (proc.WaitForExit(taskList.ProcessWaitTimeMs))
								{
									Log.Debug("     TriggerTask - Process exit code: {0}", proc.ExitCode);
								}
								else
								{
									Log.Debug("     TriggerTask - Process exit with timeout!!");
								}
							}
						}
					}
					catch(Exception e)
					{
						Log.Error("ERROR - while executing {0} with parameter {1} - {2}", task.Name, task.Parameters, e.Message);
					}
					finally	{
						if (null != proc) {
							Log.Debug("     TriggerTask - closing task");
							// Close releases the Process object's resources without ending the
							// process.
							proc.Close();
						}
					}
				}
				else 
				{
					Log.Error("ERROR - something went wrong:{0}", task.Name);
					Log.Error("ERROR - keeping:{0}", task.regKeyName);
					// The registry key is kept, and the task is tried again one interval later.
					task.RecalculateUTCTime();
				}
			}
			// The one-shot wait has already fired, so this only releases its registration.
			Timerhandle.Unregister(null);

			Log.Debug("     TriggerTask - setting mProcessDoneEvent");
			mProcessDoneEvent.Set();
			processing = false;
		}

		/// <summary>
		/// Ignored while tasks are being processed. Any previous wait is unregistered and replaced
		/// first.
		/// </summary>
		public void Start(long tPeriod)
		{
			if (false == processing)
			{
				Stop();
				// Stop has just set the event, so it is reset here, or the new wait would end at
				// once without running the pass.
				signalToTimer.Reset();
				Log.Debug("Timer Start:{0}", tPeriod);
				// executeOnlyOnce is true, so PeriodicProcess runs once: either after tPeriod ms
				// with timeout true, or earlier with timeout false if signalToTimer is set.
				Timerhandle = ThreadPool.RegisterWaitForSingleObject(signalToTimer,
																		new WaitOrTimerCallback(PeriodicProcess), mProcessParameter,
																		tPeriod, true);
				Log.Debug("Timer Start:{0} - Timerhandle:{1}", tPeriod, Timerhandle.GetHashCode());
			}
		}
		/// <summary>
		/// Start already calls Stop first, so this behaves like Start(tPeriod).
		/// </summary>
		public void ReStart(long tPeriod)
		{
			if (false == processing)
			{
				Stop();
				Start(tPeriod);
			}
		}

		public void Stop()
		{
			if (false == processing)
			{
				// Unregistering cancels the pending wait, so its callback can neither run later nor
				// unregister the wait that Start registers next.
				if (null != Timerhandle)
					Timerhandle.Unregister(null);
				// After the unregister, setting the event reaches no wait. Start resets it before
				// registering the next one.
				signalToTimer.Set();
				Thread.Sleep(30);
			}
		}
	}
}
