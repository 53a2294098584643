/*
 * Checks file signatures with the Windows WinVerifyTrust API. It then requires that a target file
 * and the assembly holding this code are signed by certificates whose chains and subject names
 * match fixed allow-lists. CheckCertificates runs the sequence: WinVerifyTrust on the file,
 * reading the signer certificate from the file and from this assembly, then CompareCertificates,
 * which builds both chains offline, looks for allowed thumbprints and compares the signers' DNS
 * names. The private enums and the two sequential-layout classes mirror the native WINTRUST_DATA
 * and WINTRUST_FILE_INFO structures passed to WinVerifyTrust. Failures are logged and returned as
 * false rather than thrown.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ZenleRen.YAP.Security
{
    /// <summary>
    /// Receives messages from the verification code; WinTrust calls only Error and Info.
    /// </summary>
    public interface ISecurityLogger
    {
        void Error(string _message);
        void Info(string _message);
        void Warning(string _message);
        void Debug(string _message);
    }

    public class SecurityCertificate
    {
        private ISecurityLogger _logger;

        public SecurityCertificate(ISecurityLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Holds no state but the logger, so one instance can check several files in turn.
        /// </summary>
        public class WinTrust
        {
            /// <summary>
            /// -1 as the window handle tells WinVerifyTrust there is no interactive user, so it
            /// shows no dialog.
            /// </summary>
            static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            public static readonly Guid DRIVER_ACTION_VERIFY = new Guid("{F750E6C3-38EE-11d1-85E5-00C04FC295EE}");
            public static readonly Guid HTTPSPROV_ACTION = new Guid("{573E31F8-AABA-11d0-8CCB-00C04FC295EE}");
            public static readonly Guid OFFICESIGN_ACTION_VERIFY = new Guid("{5555C2CD-17FB-11d1-85C4-00C04FC295EE}");
            public static readonly Guid WINTRUST_ACTION_GENERIC_CERT_VERIFY = new Guid("{189A3842-3041-11d1-85E1-00C04FC295EE}");
            public static readonly Guid WINTRUST_ACTION_GENERIC_CHAIN_VERIFY = new Guid("{fc451c16-ac75-11d1-b4b8-00c04fb66ea0}");
            public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            public static readonly Guid WINTRUST_ACTION_TRUSTPROVIDER_TEST = new Guid("{573E31F8-DDBA-11d0-8CCB-00C04FC295EE}");

            /// <summary>
            /// Allow-listed thumbprints, written in the uppercase hex form that
            /// X509Certificate2.Thumbprint returns, since they are compared with case-sensitive
            /// Equals.
            /// </summary>
            private static readonly string VERISIGN_CERT_THUMBPRINT = "4EB6D578499B1CCF5F581EAD56BE3D9B6744A5E5";
            private static readonly string ADDTRUST_CERT_THUMBPRINT = "02FAF3E291435468607857694DF5E45B68851868";
            private static readonly string INTEL_SHA2_CERT_THUMBPRINT = "30A1A6C9BC920E601A44A3054E77F40BD31BE639";

            private const string sWINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

            /// <summary>
            /// It is used without null checks, so every WinTrust method that logs needs a logger.
            /// </summary>
            private readonly ISecurityLogger _logger;

            public WinTrust(ISecurityLogger logger)
            {
                _logger = logger;
            }
            /// <summary>
            /// The Guid is marshaled as a pointer to a GUID, and WinTrustData, being a class, as a
            /// pointer to its sequential layout.
            /// </summary>
            [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
            private static extern WinVerifyTrustResult WinVerifyTrust([In] IntPtr hwnd, [In()][MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

            /// <summary>
            /// Uses the generic verify action with the default WinTrustData: chain revocation
            /// checks that exclude the root and, on newer Windows, no MD2 or MD4 hashes. Only
            /// Success counts, so any other result, such as an unsigned file, gives false.
            /// </summary>
            public bool VerifyEmbeddedSignature(string fileName)
            {
                WinTrustData wTData = new WinTrustData(fileName);
                Guid ActionGUID = new Guid(sWINTRUST_ACTION_GENERIC_VERIFY_V2);
                WinVerifyTrustResult lStatus = WinVerifyTrust(INVALID_HANDLE_VALUE, ActionGUID, wTData);
                _logger.Info("VerifyEmbeddedSignature of " + fileName + " - Guid: " + ActionGUID + "- result: " + lStatus);
                bool retResult = (lStatus == WinVerifyTrustResult.Success);
                return retResult;
            }

            /// <summary>
            /// Unlike the one-argument form, this WinTrustData never adds the MD2/MD4 restriction,
            /// and the result is not logged.
            /// </summary>
            public bool VerifyEmbeddedSignature(string fileName, Guid guidAction, WinTrustDataRevocationChecks revocationChecks)
            {
                WinTrustData wTData = new WinTrustData(fileName, revocationChecks);
                WinVerifyTrustResult lStatus = WinVerifyTrust(INVALID_HANDLE_VALUE, guidAction, wTData);
                return (lStatus == WinVerifyTrustResult.Success);
            }

            /// <summary>
            /// Returns every element of the built chain, from cert itself up to its root, or an
            /// empty list when Build fails. Revocation is checked offline only, from cached data,
            /// and the root is skipped.
            /// </summary>
            public List<X509Certificate2> GetRootCAfromCertChain(X509Certificate2 cert)
            {
                X509Certificate2 rootCert = new X509Certificate2();

                List<X509Certificate2> ret = new List<X509Certificate2>();

                X509Chain x509Chain = new X509Chain();
                x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                bool buildResult = x509Chain.Build(cert);

                if (buildResult)
                {
                    foreach (X509ChainElement x509ChainElement in x509Chain.ChainElements)
                    {
                        rootCert = x509ChainElement.Certificate;
                        ret.Add(rootCert);
                    }
                }
                return ret;
            }

            /// <summary>
            /// Accepts only when all of these hold: both chains build, some certificate in the
            /// server chain matches one of two thumbprints, some certificate in the client chain
            /// matches one of three, and both leaf subjects carry allowed DNS names. Each rejection
            /// appends a reason to returnString, which is logged once at the end.
            /// </summary>
            private bool CompareCertificates(X509Certificate clientCert, X509Certificate serverCert)
            {
                bool retVal = false;               

                X509Certificate2 x509ClientCert = null;
                X509Certificate2 x509ServerCert = null;

                try
                {
                    //create the  X509Certificate objects
                    x509ServerCert = new X509Certificate2(serverCert);
                    // Copies into X509Certificate2 for chain building and name lookups; a failure
                    // here rejects at once.
                    x509ClientCert = new X509Certificate2(clientCert);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error getting certificates: " + ex.Message);
                    return false;
                }
                                
                // Checking conditions
                X509Chain clientChain = new X509Chain();
                clientChain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                clientChain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                clientChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                // Both builds share one X509Chain and only their bool results are kept; the chains
                // are built again inside GetRootCAfromCertChain.
                bool buildClientResult = clientChain.Build(x509ClientCert);
                bool buildServerResult = clientChain.Build(x509ServerCert);

                if (buildClientResult && buildServerResult != false)
                {
                    string serverThumbPrint = x509ServerCert.Thumbprint;
                    string clientThumbprint = x509ClientCert.Thumbprint;

                    bool isValidRootServerCert = false;
                    string rootCertServerThumbprint = string.Empty;
                    string rootCertClientThumbprint = string.Empty;

                    // Any chain element can match, leaf and intermediates included, not only the
                    // root; the first match ends the search.
                    foreach (X509Certificate2 x509Cert in GetRootCAfromCertChain(x509ServerCert))
                    {
                        rootCertServerThumbprint = x509Cert.Thumbprint;
                        if( rootCertServerThumbprint.Equals(VERISIGN_CERT_THUMBPRINT) || rootCertServerThumbprint.Equals(INTEL_SHA2_CERT_THUMBPRINT))
                        {
                            isValidRootServerCert = true;
                            break;
                        }
                    }

                    string returnString = string.Empty;

                    if (isValidRootServerCert)
                    {
                        // The client check accepts one thumbprint constant more than the server
                        // check does.
                        foreach (X509Certificate2 x509Cert in GetRootCAfromCertChain(x509ClientCert))
                        {
                            rootCertClientThumbprint = x509Cert.Thumbprint;
                            if (rootCertClientThumbprint.Equals(VERISIGN_CERT_THUMBPRINT) || rootCertClientThumbprint.Equals(ADDTRUST_CERT_THUMBPRINT) || rootCertClientThumbprint.Equals(INTEL_SHA2_CERT_THUMBPRINT))
                            {
                                _logger.Info("ALLOWED THUMBPRINT");
                                // With false, GetNameInfo reads the subject rather than the
                                // issuer, so these hold the signers' own DNS names, which stay the
                                // same on every loop pass.
                                string serverIssuer = x509ServerCert.GetNameInfo(X509NameType.DnsName, false);
                                string clientIssuer = x509ClientCert.GetNameInfo(X509NameType.DnsName, false);
                                // Example: a server subject in its two-name list and a client
                                // subject in its three-name list set retVal and end the loop.
                                // Otherwise the loop goes on, and each later allowed element
                                // appends the same issuer error again.
                                if ( serverIssuer.Equals("ZenleRen, Inc.") || serverIssuer.Equals("Intel Corporation"))
                                {
                                    if (clientIssuer.Equals("ZenleRen, Inc.") || clientIssuer.Equals("Intel(R) Technology Access") || 
                                        clientIssuer.Equals("Intel Corporation"))
                                    {
                                        _logger.Info("ALLOWED ISSUER");
                                        retVal = true;
                                        break;
                                    }
                                }
                                returnString += "Error comparing issuers: server: " + serverIssuer + "- client: " + clientIssuer + ".";
                            }
                            else
                            {
                                returnString += "Error comparing thumbprints: client: " + rootCertClientThumbprint + ".";
                            }
                        }
                    }
                    else
                    {
                        returnString += "Error comparing thumbprints: server: " + rootCertServerThumbprint + ".";
                    }

                    if (!retVal)
                    {
                        _logger.Error(returnString);
                    }
                }
                else
                {
                    _logger.Error("Error verifying certificates - verify server: " + buildServerResult + " - client: " + buildClientResult);
                }

                return retVal;
            }

            /// <summary>
            /// Passes only if WinVerifyTrust accepts the file and the signers of both the file and
            /// this assembly satisfy CompareCertificates' lists.
            /// </summary>
            public bool CheckCertificates(string fileName)
            {
                bool retVal = false;
                if (!VerifyEmbeddedSignature(fileName))
                {
                    _logger.Error("Error verifying embedded signature of client: " + fileName);
                    return false;
                }
                X509Certificate clientX509 = null;
                try
                {
                    // CreateFromSignedFile returns the file's signer certificate and throws when
                    // the file carries no signature.
                    clientX509 = X509Certificate.CreateFromSignedFile(fileName);

                }
                catch (Exception ex)
                {
                    _logger.Error("Error getting certificates from client: " + ex.Message);
                    return false;
                }

                Type type = typeof(WinTrust);
                Assembly assembly = type.Assembly;
                // Location is the file this assembly was loaded from. If the assembly is unsigned,
                // or was loaded without a file so that Location is empty, the next call throws and
                // the check returns false.
                string assemblyLocation = assembly.Location;
                X509Certificate serverX509 = null;
                try
                {
                    serverX509 = X509Certificate.CreateFromSignedFile(assemblyLocation);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error getting certificates from self server: " + ex.Message);
                    return false;
                }

                retVal = CompareCertificates(clientX509, serverX509);

                return retVal;
            }
        }

        /// <summary>
        /// Values for dwProvFlags in WINTRUST_DATA; the default WinTrustData sets
        /// RevocationCheckChainExcludeRoot and may add DisableMD2andMD4.
        /// </summary>
        [Flags]
        private enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag = 0x00000001,
            NoIe4ChainFlag = 0x00000002,
            NoPolicyUsageFlag = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            SaferFlag = 0x00000100,
            HashOnlyFlag = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigningFlag = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMD2andMD4 = 0x00002000
        }

        private enum WinTrustDataUIChoice : uint
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }

        /// <summary>
        /// None leaves revocation to the provider flags; WholeChain asks WinVerifyTrust to check
        /// every certificate in the chain.
        /// </summary>
        public enum WinTrustDataRevocationChecks : uint
        {
            None = 0x00000000,
            WholeChain = 0x00000001
        }

        private enum WinTrustDataStateAction : uint
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004
        }

        private enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        private enum WinTrustDataChoice : uint
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Certificate = 5
        }

        /// <summary>
        /// Only Success is tested; the other codes show up only in log text, where an undefined
        /// value prints as a number.
        /// </summary>
        private enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800b0001,           // Trust provider is not recognized on this system
            ActionUnknown = 0x800b0002,             // Trust provider does not support the specified action
            SubjectFormUnknown = 0x800b0003,        // Trust provider does not support the form specified for the subject
            SubjectNotTrusted = 0x800B0004,
            FileNotSigned = 0x800B0100,             // File was not signed
            SubjectExplicitlyDistrusted = 0x800B0111, // Signer's certificate is in the Untrusted Publishers store
            SignatureOrFileCorrupt = 0x80096010,    // File is present but the Signature is not found, or is corrupt.
            SubjectCertExpired = 0x800B0101,         //Certificate chain and thus the certificate is valid but it has expired.
            SubjectCertificateRevoked = 0x0800B010,  //Certificate for the signer on the file is present but revoked.
            RootNotTrusted = 0x800B010A             //The root certificate chain is not trusted.
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO: field order and types set the native layout, so reordering
        /// them breaks WinVerifyTrust.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// Filled from the marshaled size of this class itself, which differs between 32-bit
            /// and 64-bit processes.
            /// </summary>
            uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(String _filePath)
            {
                // Copies the path into unmanaged memory in the platform's native character set;
                // this object owns it until its finalizer runs or is suppressed.
                pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
            }
            ~WinTrustFileInfo()
            {
                if (pszFilePath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pszFilePath);
                    pszFilePath = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA, so it must keep exactly this field order. StateAction defaults to
        /// Ignore, which leaves no state handle to close afterwards.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr PolicyCallbackData = IntPtr.Zero;
            IntPtr SIPClientData = IntPtr.Zero;

            WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            WinTrustDataRevocationChecks RevocationChecks;
            /// <summary>
            /// File tells WinVerifyTrust to read FileInfoPtr as a pointer to a WINTRUST_FILE_INFO.
            /// </summary>
            WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            IntPtr FileInfoPtr;
            WinTrustDataStateAction StateAction;
            IntPtr StateData = IntPtr.Zero;
            String URLReference;
            WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            WinTrustDataUIContext UIContext;

            /// <summary>
            /// Leaves RevocationChecks at None and may add DisableMD2andMD4. Example: version 6.1
            /// reporting a service pack adds the flag, 6.1 with an empty service pack string does
            /// not, and any 6.2 or 10.0 does.
            /// </summary>
            public WinTrustData(String _fileName)
            {
                // On Win7SP1+, don't allow MD2 or MD4 signatures
                if ((Environment.OSVersion.Version.Major > 6) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor > 1)) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor == 1)
                    && (!string.IsNullOrEmpty(Environment.OSVersion.ServicePack))))
                {
                    ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }

                var wtfiData = new WinTrustFileInfo(_fileName);
                // The unmanaged block is sized and filled from the managed WinTrustFileInfo.
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release. The block now holds the path string, so the temporary's finalizer must
                // not free it; the finalizer below does.
                this.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(wtfiData, this.FileInfoPtr, false);
                GC.SuppressFinalize(wtfiData);
            }

            /// <summary>
            /// Takes RevocationChecks from the caller and leaves ProvFlags at its default, without
            /// the MD2/MD4 test.
            /// </summary>
            public WinTrustData(String _fileName, WinTrustDataRevocationChecks revocationChecks)
            {
                this.RevocationChecks = revocationChecks;
                var wtfiData = new WinTrustFileInfo(_fileName);
                this.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(wtfiData, this.FileInfoPtr, false);
                GC.SuppressFinalize(wtfiData);
            }
            /// <summary>
            /// Frees the path string first, read back from the unmanaged copy at the field's offset
            /// (4 in a 32-bit process, 8 in a 64-bit one after padding), and then the block itself.
            /// </summary>
            ~WinTrustData()
            {
                if (this.FileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(this.FileInfoPtr, (int)Marshal.OffsetOf(typeof(WinTrustFileInfo), "pszFilePath")));
                    Marshal.FreeCoTaskMem(this.FileInfoPtr);
                    this.FileInfoPtr = IntPtr.Zero;
                }
            }
        }
    }
}
