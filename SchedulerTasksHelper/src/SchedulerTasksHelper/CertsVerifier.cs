/*
 * Decides whether a file passes code-signature verification. Verify first calls an exported native
 * function from a library loaded by name. It falls back to the managed chain-and-thumbprint check
 * in SecurityCertificate.WinTrust only when the library itself cannot be loaded. Logging is
 * skipped whenever no logger was given.
 */
using ZenleRen.YAP.Security;
using System;
using System.Runtime.InteropServices;

namespace SchedulerTasksHelper
{
    class CertsVerifier
    {
        const string VAULT_DLL_NAME = "TrueKeyVault.dll";
        ISecurityLogger _logger;
        public CertsVerifier(ISecurityLogger logger)
        {
            _logger = logger;
        }
        public bool Verify(string path)
        {
            IntPtr dllHandle = Win32Native.LoadLibrary(VAULT_DLL_NAME);
            // A load failure is the only case that reaches the managed path; a library that loads
            // but lacks the export yields false.
            if (IntPtr.Zero == dllHandle)
            {
                LogInfo("unable to load vault dll");
                return VerifyManaged(path);
            }
            IntPtr functionHandle = Win32Native.GetProcAddress(dllHandle, "Callvfy");
            bool retValue = false;
            if (IntPtr.Zero != functionHandle)
            {
                // The delegate points into the loaded library, so it is called before FreeLibrary
                // below and must not outlive it.
                Callvfy fn = (Callvfy)Marshal.GetDelegateForFunctionPointer(functionHandle, typeof(Callvfy));
                if (fn != null)
                {
                    retValue = fn(path);
                    LogInfo("Verification status for " + path + " - " + retValue);
                }
                else
                {
                    LogError("Unable to cast function pointer for verification");
                }
            }
            else
            {
                LogError("Unable to get function pointer for verification");
            }

            Win32Native.FreeLibrary(dllHandle);
            return retValue;
        }

        private bool VerifyManaged(string filePath)
        {
            bool retValue = false;
            try
            {
                SecurityCertificate.WinTrust winTrust = new SecurityCertificate.WinTrust(_logger);
                retValue = winTrust.CheckCertificates(filePath);
                LogInfo("VerifyManaged: Verification status for " + filePath + " - " + retValue);
            }
            catch(Exception ex)
            {
                // Any exception from the managed check is logged here and reported as false.
                LogError("VerifyManaged " + ex.ToString());
            }
   
            return retValue;
        }

        private void LogError(string errMsg)
        {
            if (_logger != null)
            {
                _logger.Error(errMsg);
            }
        }

        private void LogInfo(string infoMsg)
        {
            if (_logger != null)
            {
                _logger.Info(infoMsg);
            }
        }
        /// <summary>
        /// Cdecl must match the export; by default the string is marshaled as ANSI and the bool as
        /// a 4-byte BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool Callvfy(
          string filePath);
    }
}
