/*
 * Asks the Windows Restart Manager (rstrtmgr.dll) which processes currently hold a file open.
 * WhoIsLocking opens a session under a fresh GUID key and registers the one path. It then queries
 * twice: first with no buffer to learn the count, then with an array of that size. The reported
 * process ids become Process objects. The session is always ended, and every failure becomes an
 * InvalidOperationException for the caller to handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GTSUpdater;

public static class GTFileLockUtil {
    private enum RM_APP_TYPE {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000
    }

    /// <summary>
    /// Identifies a process by id plus start time. Only the id is read here.
    /// </summary>
    private struct RM_UNIQUE_PROCESS {
        public readonly int dwProcessId;
        public readonly System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// Field order and the fixed inline string lengths must match the native structure, or the
    /// array filled by RmGetList is read at wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO {
        public readonly RM_UNIQUE_PROCESS Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public readonly string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public readonly string strServiceShortName;

        public readonly RM_APP_TYPE ApplicationType;
        public readonly uint AppStatus;
        public readonly uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public readonly bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmRegisterResources(uint pSessionHandle,
                                                  uint nFiles,
                                                  [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
                                                  string[] rgsFilenames,
                                                  uint nApplications,
                                                  [In] RM_UNIQUE_PROCESS[] rgApplications,
                                                  uint nServices,
                                                  [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
                                                  string[] rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle,
                                        out uint pnProcInfoNeeded,
                                        ref uint pnProcInfo,
                                        [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
                                        ref uint lpdwRebootReasons);

    public static List<Process> WhoIsLocking(string path) {
        var key = Guid.NewGuid().ToString();
        var processes = new List<Process>();

        // Any nonzero result means failure. The handle is not used then, so no RmEndSession is
        // needed.
        var res = RmStartSession(out var handle, 0, key);

        if(res != 0) {
            throw new InvalidOperationException("Could not begin restart session.  Unable to determine file locker.");
        }

        try {
            var pnProcInfoNeeded = 0u;
            var pnProcInfo = 0u;
            var lpdwRebootReasons = 0u;

            var resources = new[] {path};

            res = RmRegisterResources(handle, (uint) resources.Length, resources, 0, null, 0, null);

            if(res != 0) {
                throw new InvalidOperationException("Could not register resource.");
            }

            // A first call of 0 means no process holds the file, and an empty list is returned.
            res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);
            // 234 is ERROR_MORE_DATA, the expected reply when a zero-length buffer is too small.
            if(res == 234) {
                var processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                pnProcInfo = pnProcInfoNeeded;
                // If more lockers appear between the two calls, this returns nonzero and throws
                // instead of retrying.
                res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);

                if(res == 0) {
                    processes = new List<Process>((int) pnProcInfo);

                    // Uses the count written back by the second call, which can be lower than the
                    // array size.
                    for(var i = 0; i < pnProcInfo; i++) {
                        try {
                            // A process that exited after being listed makes GetProcessById throw
                            // ArgumentException, and it is left out.
                            processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                        } catch(ArgumentException) { }
                    }
                } else {
                    throw new InvalidOperationException("Could not list processes locking resource.");
                }
            } else if(res != 0) {
                throw new InvalidOperationException("Could not list processes locking resource. Failed to get size of result.");
            }
        } finally {
            RmEndSession(handle);
        }

        return processes;
    }
}
