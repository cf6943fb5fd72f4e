using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using Microsoft.Win32;
using SYSKIND = System.Runtime.InteropServices.ComTypes.SYSKIND;

namespace TotalByClr.Server.Win32
{
    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets callers read the failure reason with Marshal.GetLastWin32Error after a
        /// false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeConsole();
    }

    internal static class RegistrationHelper
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Throws Win32Exception with the last error when the token can't be opened or queried.
        /// Once opened, the token is closed in every case. TokenElevation yields nonzero for an
        /// elevated token.
        /// </summary>
        internal static bool IsProcessElevated()
        {
            IntPtr token;
            int elevation, size;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0008 /* TOKEN_QUERY */, out token))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            try
            {
                if (!GetTokenInformation(token, 20 /* TokenElevation */, out elevation, sizeof(int), out size))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                return elevation != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        internal static bool IsRunAsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        internal static bool IsVistaSp1OrMore()
        {
            // 6.0.6001 is the Vista SP1 build; any later version passes.
            return Environment.OSVersion.Version >= new Version(6, 0, 6001);
        }
    }

    internal static class TypeLibraryRegistrar
    {
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        static extern int LoadTypeLibEx(string szFile, int regKind, out ITypeLib typeLib);

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterTypeLib(ITypeLib typeLib, string szFullPath, string szHelpDir);

        [DllImport("oleaut32.dll")]
        static extern int UnRegisterTypeLib(ref Guid libId, short wVerMajor, short wVerMinor, int lcid, SYSKIND syskind);

        // the CLSIDs RegisterAssembly wrote as InprocServer32 (mscoree) are served by this exe: LocalServer32
        internal static void RegisterInprocServer32AsLocalServer32InClassInterface()
        {
            foreach (Type type in new RegistrationServices().GetRegistrableTypesInAssembly(Assembly.GetExecutingAssembly()))
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + type.GUID.ToString("B") + @"\InprocServer32"))
                {
                    // Only types that already have an InprocServer32 key are re-registered; others
                    // are skipped.
                    if (key != null)
                    {
                        ComRegistrar.Register(type);
                    }
                }
            }
        }

        internal static int TryLoadTypeLibEx(string file, out ITypeLib typeLib)
        {
            // REGKIND_NONE loads the library without registering it. These three wrappers return
            // the HRESULT instead of throwing.
            return LoadTypeLibEx(file, 2 /* REGKIND_NONE */, out typeLib);
        }

        internal static int TryRegisterTypeLib(ITypeLib typeLib, string fullPath, string helpDir)
        {
            return RegisterTypeLib(typeLib, fullPath, helpDir);
        }

        internal static int TryUnRegisterTypeLib(ref Guid libId, short wVerMajor, short wVerMinor, int lcid, SYSKIND syskind)
        {
            return UnRegisterTypeLib(ref libId, wVerMajor, wVerMinor, lcid, syskind);
        }
    }
}
