/*
 * Pairs a process handle with the TaskStruct of the scheduler entry it belongs to; both are fixed
 * at construction.
 */
using System;
using RegistryMonitor;
using Microsoft.Win32;

namespace SchedulerTasksHelper
{
	class TaskProcess 
	{
		public TaskProcess(IntPtr processHandle, TaskStruct task)
		{
			ProcessHandle = processHandle;
			AssociatedSchedulerEntry = task;
		}

		public IntPtr ProcessHandle { get; private set; }
		public TaskStruct AssociatedSchedulerEntry { get; private set; }
	}
}
