/*
 * Runs as an out-of-process COM server for TotalFileSystemService, and can also register or
 * unregister that server from the command line. Main checks the arguments: one set of flags
 * registers, another unregisters, and each mode ends the process with Environment.Exit, so server
 * mode runs only when neither matches. If the process is not elevated, the mode relaunches the
 * same executable elevated and hands back the child's exit code. In server mode, the class object
 * is published and the main thread blocks on SingleInstanceGuard handles. RegisterProcessId can
 * set the first handle when a watched parent process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Threading;

using TotalByClr.Server.Win32;

[assembly: TypeLibVersion(4, 71)]
[assembly: ComVisible(true)]
[assembly: AssemblyTitle("Total.Server")]
[assembly: AssemblyDescription("COM Out-Process Server .NET")]
[assembly: AssemblyDefaultAlias("Total")]
namespace TotalByClr.Server
{
    public class Program
    {
        /// <summary>
        /// Set by SetServerLocation and read by CurrentDomain_AssemblyResolve; it is null until
        /// SetServerLocation runs.
        /// </summary>
        static string assemblyPath;
        /// <summary>
        /// Holds the first process passed to RegisterProcessId; once set, later calls do nothing.
        /// </summary>
        static Process parentProcess;

        /// <summary>
        /// The main thread joins the multithreaded apartment, so it can block in WaitAny while COM
        /// still calls into the registered class.
        /// </summary>
        [MTAThread]
        public static void Main(string[] args)
        {
            // Hooked before anything else, so an exception thrown anywhere below is written to the
            // temp file.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            RegistrationServices regServices = new RegistrationServices();

            // The match uses Contains, so any argument holding one of these four table strings
            // anywhere inside it selects registration.
            if (args.Any(a => a.Contains(StringTable.GetString(557331215)) || a.Contains(StringTable.GetString(557331206)) || a.Contains(StringTable.GetString(557331241)) || a.Contains(StringTable.GetString(557331417))))
            {
                // In Win32, -1 attaches to the parent process's console, so output reaches the
                // window that launched this process.
                NativeMethods.AttachConsole(-1);
                int result = 0;
                try
                {
                    if (!RegistrationHelper.IsProcessElevated())
                    {
                        // The return still runs the finally below, which prints, frees the console
                        // and exits with the elevated child's result.
                        result = StartElevatedProcess(args, true);
                        return;
                    }

                    // This is a second check after elevation; if it fails, the process exits with
                    // -1, and the finally block does not run.
                    if (!RegistrationHelper.IsRunAsAdmin())
                    {
                        Console.WriteLine(StringTable.GetString(557331795));
                        Environment.Exit(-1);
                    }

                    Console.WriteLine();
                    // A nonzero value is one of the codes from RegisterTypesAndInterfaces, -1 to
                    // -6, and it becomes the process exit code.
                    result = RegisterTypesAndInterfaces(regServices);
                    if (result != 0)
                    {
                        Console.WriteLine(StringTable.GetString(557331728), result);
                    }
                }
                finally
                {
                    Console.WriteLine(StringTable.GetString(557331774));
                    // If any argument contains this table string, the process waits for Enter so
                    // the console output can be read before it is freed.
                    if (args.Any(a => a.Contains(StringTable.GetString(557331227))))
                    {
                        Console.ReadLine();
                    }

                    NativeMethods.FreeConsole();
                    Environment.Exit(result);
                }
            }

            // Unregistration takes the same steps as registration, with its own four flag strings
            // and codes from -10 to -16.
            if (args.Any(a => a.Contains(StringTable.GetString(557331410)) || a.Contains(StringTable.GetString(557331405)) || a.Contains(StringTable.GetString(557331454)) || a.Contains(StringTable.GetString(557331424))))
            {
                NativeMethods.AttachConsole(-1);
                int result = 0;
                try
                {
                    if (!RegistrationHelper.IsProcessElevated())
                    {
                        Environment.Exit(StartElevatedProcess(args, false));
                    }

                    if (!RegistrationHelper.IsRunAsAdmin())
                    {
                        Console.WriteLine(StringTable.GetString(557331795));
                        Environment.Exit(-1);
                    }

                    Console.WriteLine();
                    result = UnRegisterTypesAndInterfaces(regServices);
                    if (result != 0)
                    {
                        Console.WriteLine(StringTable.GetString(557331931), result);
                    }
                }
                finally
                {
                    Console.WriteLine(StringTable.GetString(557331774));
                    if (args.Any(a => a.Contains(StringTable.GetString(557331227))))
                    {
                        Console.ReadLine();
                    }

                    NativeMethods.FreeConsole();
                    Environment.Exit(result);
                }
            }

            // Under a debugger, the assembly and class are registered at every start, so
            // activation works without a separate registration run.
            if (Debugger.IsAttached)
            {
                regServices.RegisterAssembly(typeof(TotalFileSystemService).Assembly, AssemblyRegistrationFlags.SetCodeBase);
                ComRegistrar.Register(typeof(TotalFileSystemService));
            }

            // With SingleUse, COM hides the class object after one client connects, so each later
            // activation starts a new server process. The returned cookie is needed to revoke the
            // registration.
            int cooky = regServices.RegisterTypeForComClients(typeof(TotalFileSystemService), RegistrationClassContext.LocalServer, RegistrationConnectionType.SingleUse);

            try
            {
                // The first wait blocks until Signal is set, for example by Process_Exited. The
                // second returns when either Signal or the instance mutex is signalled.
                WaitHandle.WaitAny(new WaitHandle[] { SingleInstanceGuard.Signal });
                WaitHandle.WaitAny(new WaitHandle[] { SingleInstanceGuard.Signal, SingleInstanceGuard.InstanceMutex });
            }
            finally
            {
                // Revokes the class object even if a wait throws, so COM stops handing it out
                // before the process exits.
                regServices.UnregisterTypeForComClients(cooky);
            }
            Environment.Exit(0);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // The file name comes from the string table and sits in the user's temp folder;
                // each unhandled exception overwrites the file.
                string path = Path.Combine(Path.GetTempPath(), StringTable.GetString(557331963));
                // Any failure while writing is swallowed, so the handler itself never throws.
                File.WriteAllText(path, e.ExceptionObject.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs this executable again through the shell with the table's verb and the same
        /// arguments, then returns the child's exit code. If the start fails or the 10-minute wait
        /// runs out, it returns -1, and registration prints an extra message.
        /// </summary>
        static int StartElevatedProcess(string[] args, bool registration)
        {
            try
            {
                ProcessStartInfo proc = new ProcessStartInfo();
                // The Verb property only takes effect when UseShellExecute is true.
                proc.UseShellExecute = true;
                proc.WorkingDirectory = Environment.CurrentDirectory;
                proc.FileName = Assembly.GetExecutingAssembly().Location;
                // The arguments are rejoined with a separator from the table; quoting is not added
                // back, so an argument containing that separator splits in the child.
                proc.Arguments = string.Join(StringTable.GetString(557331943), args);
                proc.Verb = StringTable.GetString(557331871);

                Process process = Process.Start(proc);
                TimeSpan waitTimeSpan = TimeSpan.FromMinutes(10);
                // Ten minutes is 600000 ms. On timeout the child is left running, and the throw is
                // turned into -1 by the catch below.
                if (!process.WaitForExit((int)waitTimeSpan.TotalMilliseconds))
                {
                    throw new InvalidOperationException(StringTable.GetString(557331851));
                }

                return process.ExitCode;
            }
            catch (Exception)
            {
                Console.WriteLine(StringTable.GetString(557331878));
                if (registration)
                {
                    Console.WriteLine(StringTable.GetString(557332082));
                }

                return -1;
            }
        }

        /// <summary>
        /// Stores the server assembly path and adds a resolve handler. Calling it again replaces
        /// the path but adds the handler a second time.
        /// </summary>
        public static int SetServerLocation(string assemblyLocation)
        {
            assemblyPath = assemblyLocation;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            return 0;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.ToUpper().Contains(Path.GetFileNameWithoutExtension(assemblyPath).ToUpper()))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            return null;
        }

        /// <summary>
        /// If the process id cannot be found, for example because that process already exited, this
        /// process exits with -1.
        /// </summary>
        internal static void RegisterProcessId(int processId)
        {
            if (parentProcess == null)
            {
                try
                {
                    parentProcess = Process.GetProcessById(processId);
                    // Exited is raised only when EnableRaisingEvents is true, so this line must
                    // come before the handler can fire.
                    parentProcess.EnableRaisingEvents = true;
                    parentProcess.Exited += Process_Exited;
                }
                catch (Exception)
                {
                    Environment.Exit(-1);
                }
            }
        }

        static void Process_Exited(object sender, EventArgs e)
        {
            // Setting Signal releases both waits in Main, which revokes the class object and
            // exits.
            SingleInstanceGuard.Signal.Set();
        }

        /// <summary>
        /// Returns 0 on success. Otherwise it returns a code for the step that failed: -1 if access
        /// was denied, -2 for the class interface step, -3 if the type library file is missing, -4
        /// if it fails to load, -5 if it fails to register, and -6 for any other exception.
        /// </summary>
        static int RegisterTypesAndInterfaces(RegistrationServices regServices)
        {
            try
            {
                Console.WriteLine(StringTable.GetString(557332315));
                regServices.RegisterAssembly(typeof(TotalFileSystemService).Assembly, AssemblyRegistrationFlags.SetCodeBase);
                ComRegistrar.Register(typeof(TotalFileSystemService));
                Console.WriteLine(StringTable.GetString(557332347));
            }
            catch (SecurityException)
            {
                Console.WriteLine(StringTable.GetString(557332245));
                return -1;
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(StringTable.GetString(557332245));
                return -1;
            }

            if (RegistrationHelper.IsVistaSp1OrMore())
            {
                try
                {
                    Console.WriteLine(StringTable.GetString(557332444));
                    TypeLibraryRegistrar.RegisterInprocServer32AsLocalServer32InClassInterface();
                }
                catch (Exception ex) // Another weird exception occured!
                {
                    Console.WriteLine(StringTable.GetString(557332463), ex);
                    return -2;
                }
            }

            try
            {
                // The path is the assembly's directory plus its CodeBase file name without
                // extension, plus a suffix from the table.
                string typelibfile = Path.Combine(Path.GetDirectoryName(typeof(TotalFileSystemService).Assembly.Location), Path.GetFileNameWithoutExtension(typeof(TotalFileSystemService).Assembly.CodeBase) + StringTable.GetString(557332398));
                if (!File.Exists(typelibfile))
                {
                    Console.WriteLine(StringTable.GetString(557330523), typelibfile);
                    return -3;
                }

                Console.WriteLine(StringTable.GetString(557330531));
                // This helper and TryRegisterTypeLib report failure as a nonzero result instead of
                // throwing; that value is printed with the file path.
                int result = TypeLibraryRegistrar.TryLoadTypeLibEx(typelibfile, out ITypeLib typelib);
                if (result != 0)
                {
                    Console.WriteLine(StringTable.GetString(557330432), typelibfile, result);
                    return -4;
                }

                Console.WriteLine(StringTable.GetString(557330626));
                result = TypeLibraryRegistrar.TryRegisterTypeLib(typelib, typelibfile, null);
                if (result != 0)
                {
                    Console.WriteLine(StringTable.GetString(557330663), typelibfile, result);
                    return -5;
                }

                Console.WriteLine();
                Console.WriteLine(StringTable.GetString(557330781));
            }
            catch (Exception e)
            {
                Console.WriteLine(StringTable.GetString(557330811), e);
                return -6;
            }
            return 0;
        }

        /// <summary>
        /// Mirrors registration with codes -10 to -16. Security and access errors get different
        /// codes here, -10 and -11.
        /// </summary>
        static int UnRegisterTypesAndInterfaces(RegistrationServices regServices)
        {
            try
            {
                Console.WriteLine(StringTable.GetString(557330713));
                regServices.UnregisterAssembly(typeof(TotalFileSystemService).Assembly);
                ComRegistrar.Unregister(typeof(TotalFileSystemService));
            }
            catch (SecurityException)
            {
                Console.WriteLine(StringTable.GetString(557330747));
                return -10;
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(StringTable.GetString(557330747));
                return -11;
            }

            if (RegistrationHelper.IsVistaSp1OrMore())
            {
                try
                {
                    Console.WriteLine(StringTable.GetString(557330884));
                    TypeLibraryRegistrar.RegisterInprocServer32AsLocalServer32InClassInterface();
                }
                catch (Exception ex) // Another weird exception occured!
                {
                    Console.WriteLine(StringTable.GetString(557330825), ex);
                    return -12;
                }
            }

            try
            {
                string typelibfile = Path.Combine(Path.GetDirectoryName(typeof(TotalFileSystemService).Assembly.Location), Path.GetFileNameWithoutExtension(typeof(TotalFileSystemService).Assembly.CodeBase) + StringTable.GetString(557332398));
                if (!File.Exists(typelibfile))
                {
                    Console.WriteLine(StringTable.GetString(557331020), typelibfile);
                    return -13;
                }

                Console.WriteLine(StringTable.GetString(557330531));
                int result = TypeLibraryRegistrar.TryLoadTypeLibEx(typelibfile, out ITypeLib typelib);
                if (result != 0)
                {
                    Console.WriteLine(StringTable.GetString(557330966), typelibfile, result);
                    return -14;
                }

                Console.WriteLine(StringTable.GetString(557331146));
                IntPtr libAttrPointer;
                // GetLibAttr returns a pointer to memory owned by the type library.
                // Marshal.PtrToStructure copies it into a managed struct, and the finally below
                // gives the pointer back through ReleaseTLibAttr, even when unregistering fails.
                typelib.GetLibAttr(out libAttrPointer);
                System.Runtime.InteropServices.ComTypes.TYPELIBATTR tlibattr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(libAttrPointer, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                try
                {
                    // Unregistering needs the library's GUID, version, LCID and SYSKIND, all read
                    // from the attributes, rather than the file path.
                    result = TypeLibraryRegistrar.TryUnRegisterTypeLib(ref tlibattr.guid, tlibattr.wMajorVerNum, tlibattr.wMinorVerNum, tlibattr.lcid, tlibattr.syskind);
                    if (result != 0)
                    {
                        Console.WriteLine(StringTable.GetString(557331169), typelibfile, result);
                        return -15;
                    }
                }
                finally
                {
                    typelib.ReleaseTLibAttr(libAttrPointer);
                }

                Console.WriteLine();
                Console.WriteLine(StringTable.GetString(557331291));
            }
            catch (Exception e)
            {
                Console.WriteLine(StringTable.GetString(557331323), e);
                return -16;
            }
            return 0;
        }
    }
}
