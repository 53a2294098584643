/*
 * Starts a program inside the interactive user's session from a process running outside it, such
 * as a service. GetSessionUserToken picks an active session, or else the console session, and
 * duplicates that session's token into a primary token. Both LaunchUserProcess overloads build
 * that user's environment block and call CreateProcessAsUser on the default desktop. The bool
 * overload returns once the process starts, while the int overload waits up to a timeout and
 * returns the exit code. Handles and the environment block are released in finally blocks, and
 * failures before the start are thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NLog;

namespace SchedulerTasksHelper
{
    public class CreateProcessUser
    {
        static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        private static Logger Log = LogManager.GetLogger("schedulerLog");

        /// <summary>
        /// Returns true only when DuplicateTokenEx succeeds; the caller then owns phUserToken and
        /// must close it.
        /// </summary>
        static bool GetSessionUserToken(ref IntPtr phUserToken)
        {
            var bResult = false;
            var hImpersonationToken = IntPtr.Zero;
            uint ActiveSessionId = 0xFFFFFFFF;
            IntPtr pSessionInfo = IntPtr.Zero;
            Int32 iCount = 0;

            // 0 is the reserved argument and 1 the version. On success pSessionInfo points to
            // iCount WTS_SESSION_INFO records laid out back to back.
            if (Win32Native.WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref pSessionInfo, ref iCount) != 0)
            {
                var sessionInfoSize = Marshal.SizeOf(typeof(Win32Native.WTS_SESSION_INFO));

                // The address is stepped as a 64-bit integer by the marshaled record size, so
                // record i sits at pSessionInfo + i * sessionInfoSize.
                var current = (Int64)pSessionInfo;
                for (int i = 0; i < iCount; i++)
                {
                    Win32Native.WTS_SESSION_INFO sessionInfo = (Win32Native.WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(Win32Native.WTS_SESSION_INFO));
                    current += sessionInfoSize;
                    if (sessionInfo.State == Win32Native.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        // There is no break, so when several sessions are active the last one in
                        // the list wins.
                        ActiveSessionId = sessionInfo.SessionID;
                    }
                }
                Win32Native.WTSFreeMemory(pSessionInfo);
            }

            if (ActiveSessionId == 0xFFFFFFFF)
            {
                // Falls back to the session attached to the physical console, which may have no
                // user logged on; WTSQueryUserToken then fails and the method returns false.
                ActiveSessionId = Win32Native.WTSGetActiveConsoleSessionId();
            }

            // WTSQueryUserToken succeeds only for a caller holding the TCB privilege, as
            // LocalSystem services do, and only for a session with a logged-on user.
            if (Win32Native.WTSQueryUserToken(ActiveSessionId, ref hImpersonationToken) != 0)
            {
                // Convert the impersonation token to a primary token
                bResult = Win32Native.DuplicateTokenEx(hImpersonationToken, 0, IntPtr.Zero,
                Win32Native.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, Win32Native.TOKEN_TYPE.Primary, ref phUserToken);

                // Only the intermediate token is closed here; the duplicate goes back to the
                // caller through phUserToken.
                Win32Native.CloseHandle(hImpersonationToken);
            }

            return bResult;
        }

        /// <summary>
        /// Returns true once the process has started and never returns false, because each failure
        /// throws. Its process and thread handles are closed straight away without waiting, which
        /// leaves the program running.
        /// </summary>
        public static bool LaunchUserProcess(string appPath, string cmdLine, string workDir, bool visible)
        {
            var hUserToken = IntPtr.Zero;
            var startInfo = new Win32Native.STARTUPINFO();
            var procInfo = new Win32Native.PROCESS_INFORMATION();
            var pEnv = IntPtr.Zero;

            startInfo.cb = Marshal.SizeOf(typeof(Win32Native.STARTUPINFO));

            try
            {
                Log.Debug("LaunchUserProcess");
                if (!GetSessionUserToken(ref hUserToken))
                {
                    Log.Debug("LaunchUserProcess - no session users!");
                    throw new Exception("LaunchUserProcess: GetSessionUserToken failed.");
                }

                // CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock builds a
                // Unicode block. visible chooses between a new console window and no window at
                // all.
                uint dwCreationFlags = Win32Native.CREATE_UNICODE_ENVIRONMENT | (visible ? Win32Native.CREATE_NEW_CONSOLE : Win32Native.CREATE_NO_WINDOW);
                startInfo.wShowWindow = (short)(visible ? Win32Native.SW_SHOW : Win32Native.SW_HIDE);
                // Names the interactive window station and desktop, so any window appears on the
                // user's screen rather than on the caller's desktop.
                startInfo.lpDesktop = "winsta0\\default";

                // false builds the block from the user's profile alone, without inheriting this
                // process's variables.
                if (!Win32Native.CreateEnvironmentBlock(ref pEnv, hUserToken, false))
                {
                    Log.Debug("LaunchUserProcess - no environment block!!");
                    throw new Exception("LaunchUserProcess: CreateEnvironmentBlock failed.");
                }

                if (!Win32Native.CreateProcessAsUser(hUserToken,
                    appPath, // Application Name
                    cmdLine, // Command Line
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    dwCreationFlags,
                    pEnv,
                    workDir, // Working directory
                    ref startInfo,
                    out procInfo))
                {
                    Log.Debug("LaunchUserProcess - no create process as user!!");
                    throw new Exception("LaunchUserProcess: CreateProcessAsUser failed.\n");
                }
            }
            finally
            {
                Win32Native.CloseHandle(hUserToken);
                if (pEnv != IntPtr.Zero)
                {
                    Win32Native.DestroyEnvironmentBlock(pEnv);
                }
                Win32Native.CloseHandle(procInfo.hThread);
                Win32Native.CloseHandle(procInfo.hProcess);
            }
            return true;
        }

        /// <summary>
        /// Starts the program like the bool overload but always hidden, waits up to timeout
        /// milliseconds and returns the exit code cast to int. Example: an exit code of 0xFFFFFFFF
        /// comes back as -1.
        /// </summary>
        public static int LaunchUserProcess(string appPath,
                                            string cmdLine,
                                            string workDir,
                                            int timeout)
        {
            uint exitCode = 0;
            var hUserToken = IntPtr.Zero;
            var startInfo = new Win32Native.STARTUPINFO();
            var procInfo = new Win32Native.PROCESS_INFORMATION();
            var envBlock = IntPtr.Zero;
            startInfo.cb = Marshal.SizeOf(typeof(Win32Native.STARTUPINFO));

            try
            {
                Log.Debug("LaunchUserProcess | starting with cmdLine: " + cmdLine);
                if (!GetSessionUserToken(ref hUserToken))
                {
                    Log.Error("LaunchUserProcess | ERROR no session users!");
                    throw new Exception("LaunchUserProcess: GetSessionUserToken failed.");
                }

                uint dwCreationFlags = Win32Native.CREATE_UNICODE_ENVIRONMENT | Win32Native.CREATE_NO_WINDOW;
                startInfo.wShowWindow = Win32Native.SW_HIDE;
                startInfo.lpDesktop = "winsta0\\default";

                if (!Win32Native.CreateEnvironmentBlock(ref envBlock, hUserToken, false))
                {
                    Log.Debug("LaunchUserProcess | ERROR no environment block!!");
                    throw new Exception("LaunchUserProcess: CreateEnvironmentBlock failed.");
                }

                if (!Win32Native.CreateProcessAsUser(hUserToken,
                    appPath, // Application Name
                    cmdLine, // Command Line
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    dwCreationFlags,
                    envBlock,
                    workDir, // Working directory
                    ref startInfo,
                    out procInfo))
                {
                    // Read straight after the failing call so that no later API call replaces the
                    // Win32 error code.
                    var result = Marshal.GetLastWin32Error();
                    Log.Error("LaunchUserProcess | ERROR no create process as user!! Win32 error: " + result);
                    throw new Exception("LaunchUserProcess: CreateProcessAsUser failed. Win32 error: " + result + "\n");
                }
                try
                {
                    var tempProc = Process.GetProcessById((int)procInfo.dwProcessId);
                    Log.Debug("LaunchUserProcess | before WaitForExit()");
                    // WaitForExit treats -1 as an infinite wait. Its outcome is only logged, and
                    // reaching the timeout does not stop the process.
                    if (tempProc.WaitForExit(timeout))
                    {
                        Log.Debug("LaunchUserProcess | process exited before timeout");
                    }
                    else
                    {
                        Log.Warn("LaunchUserProcess | process did not finish, timeout reached");
                    }
                    tempProc.Close();
                }
                catch (Exception ex)
                {
                    // Errors while waiting, such as GetProcessById failing for a process that
                    // already exited, are only logged, and the exit code is still read below
                    // through the native handle.
                    Log.Error("LaunchUserProcess | Exception waiting for the process to finish: " + ex.Message);
                }
                // If the process is still running after a timeout, the code read is STILL_ACTIVE
                // (259), and it is returned as is.
                if (!Win32Native.GetExitCodeProcess(procInfo.hProcess, out exitCode))
                {
                    var result = Marshal.GetLastWin32Error();
                    Log.Error("LaunchUserProcess | ERROR GetExitCodeProcess failed. Win32 error: " + result + "\n");
                }
            }
            finally
            {
                Win32Native.CloseHandle(hUserToken);
                if (envBlock != IntPtr.Zero)
                {
                    Win32Native.DestroyEnvironmentBlock(envBlock);
                }
                Win32Native.CloseHandle(procInfo.hThread);
                Win32Native.CloseHandle(procInfo.hProcess);
            }
            Log.Debug("LaunchUserProcess | leaving with exiCode: " + exitCode);
            return (int)exitCode;
        }
        /// <summary>
        /// True when a primary token for the chosen session can be obtained, which needs a user
        /// logged on to it; the token is only probed and then closed.
        /// </summary>
        public static bool IsUserSessionActive()
        {
            var result = false;
            var hUserToken = IntPtr.Zero;
            if (GetSessionUserToken(ref hUserToken))
            {
                result = true;
            }
            if (hUserToken != IntPtr.Zero)
            {
                Win32Native.CloseHandle(hUserToken);
            }
            return result;
        }
    }
}
