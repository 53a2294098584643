/*
 * Lists the event kinds: registry change, logon, logout, timer and exit.
 */
using RegistryMonitor;
using NLog;
using SchedulerTasksHelperLib;

namespace SchedulerTasksHelper
{
	public enum schdEvnt{
		REGISTRY_CHANGED_EVENT,
		LOGON_SESSION_EVENT,
		LOGOUT_SESSION_EVENT,
		TIMER_EVENT,
		EXIT_EVENT
	};
}
