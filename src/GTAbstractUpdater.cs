/*
 * Replaces an installed executable with a newly delivered one, with retries, and leaves starting
 * the result to a subclass. A subclass finds both files and calls DoUpdate. DoUpdate kills
 * processes holding the current executable, waits for its locks to clear and runs the subclass's
 * Update, ignoring any exception it throws. EnsureUpdate then checks the file system and calls
 * DoUpdate again until the swap is seen. It returns the new executable's path, or an empty string
 * after the last attempt.
 */
using System.Diagnostics;
using NLog;
using System.Management;

namespace GTSUpdater;

public abstract class GTAbstractUpdater {
    protected static readonly Logger Logger = LogManager.GetLogger(typeof(GTAbstractUpdater).ToString());

    /// <summary>
    /// Bare file names, not paths. They are used to derive the target path from the update path and
    /// to match WMI process names.
    /// </summary>
    private readonly string _gtsExe;
    private readonly string _gtsUpdateExe;

    protected abstract string SearchExecutable();
    protected abstract string SearchNewExecutable();
    protected abstract void Start(string exe);
    protected abstract void Update(string gtsExe, string gtsUpdateExe);

    protected GTAbstractUpdater(string gtsExe, string gtsUpdateExe) {
        _gtsExe = gtsExe;
        _gtsUpdateExe = gtsUpdateExe;
    }

    /// <summary>
    /// Retries start at 0 and each failed check adds one, so there are at most 12 attempts (retries
    /// 0 to 11) before an empty string comes back.
    /// </summary>
    protected string DoUpdate(string gtsExe, string gtsUpdateExe, int retries) {
        if(!string.IsNullOrEmpty(gtsExe)) {
            FreeLocks(gtsExe);
            EnsureFileIsNotLocked(gtsExe);
        }

        try {
            Update(gtsExe, gtsUpdateExe);
        } catch { }
        // Update may fail, for instance on a still locked file, or leave the files unchanged, so
        // success is judged from the file system afterwards.
        return EnsureUpdate(gtsExe, gtsUpdateExe, retries);
    }

    /// <summary>
    /// Polls up to 3000 times with 10 ms sleeps, so about 30 s, while any process locks the file.
    /// Reaching the limit throws into its own catch. So does any Restart Manager failure, and
    /// either way it falls back to one fixed 30 s sleep.
    /// </summary>
    private static void EnsureFileIsNotLocked(string gtsExe) {
        var timeout = 0;
        try {
            while(GTFileLockUtil.WhoIsLocking(gtsExe).Any() && timeout < 3000) {
                Logger.Info("Exe still in use");
                Thread.Sleep(10);
                timeout++;
            }

            if(timeout >= 3000) {
                throw new TimeoutException("Timeout reached");
            }
        } catch {
            Logger.Info("Exe still in use waiting {0}", 30000);
            Thread.Sleep(30000);
        }
    }

    private string EnsureUpdate(string gtsExe, string gtsUpdateExe, int retries) {
        // Swaps the file name inside the path: "C:\app\GTS_Update.exe" becomes "C:\app\GTS.exe".
        // string.Replace is case-sensitive and replaces every occurrence.
        var renamedGTS = gtsUpdateExe.Replace(_gtsUpdateExe, _gtsExe);
        if(!File.Exists(gtsUpdateExe) && File.Exists(renamedGTS)) {
            return renamedGTS;
        }

        // Success needs both conditions: the update file is gone and a file exists under the
        // target name.
        return retries > 10 ? string.Empty : DoUpdate(gtsExe, gtsUpdateExe, retries + 1);
    }

    /// <summary>
    /// Kills each process the Restart Manager reports as holding the file. If that lookup throws,
    /// it falls back to a WMI scan for same-named processes started from this program's
    /// directories. Kill failures are ignored per process.
    /// </summary>
    private void FreeLocks(string gtsExe) {
        try {
            foreach(var process in GTFileLockUtil.WhoIsLocking(gtsExe)) {
                Logger.Info("Killing Process {0}", process.Id);
                try {
                    process.Kill();
                } catch { }
            }
        } catch {
            foreach(var pid in GetPidForCurrentExecutable()) {
                Logger.Info("Killing ProcessId {0}", pid);
                try {
                    Process.GetProcessById(int.Parse(pid)).Kill();
                } catch { }
            }
        }
    }

    /// <summary>
    /// Returns process ids as strings. A process is picked when its WMI Name equals the bare
    /// executable name exactly and its quote-trimmed command line contains the app base directory
    /// or the current directory.
    /// </summary>
    private IEnumerable<string> GetPidForCurrentExecutable() {
        var res = new List<string>();
        foreach(var process in new ManagementClass("Win32_Process").GetInstances()) {
            try {
                if(!process["Name"].Equals(_gtsExe)) {
                    continue;
                }

                var pid = process["ProcessId"].ToString();
                var path = process["CommandLine"].ToString().Trim('"');
                if((path?.Contains(AppDomain.CurrentDomain.BaseDirectory) ?? false) ||
                   (path?.Contains(Directory.GetCurrentDirectory()) ?? false)) {
                    res.Add(pid);
                }
            } catch { }
        }

        return res;
    }
}
