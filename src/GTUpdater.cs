/*
 * Updates the desktop application GTS.exe and relaunches it with the arguments it was given. Do
 * looks for GTS.exe and GTS_Update.exe beside the running main module, then in the current
 * directory. A missing update file ends the run with errors logged, and nothing is started.
 * Otherwise the base-class swap runs, and Start launches the new GTS.exe only when the swap is
 * confirmed.
 */
using System.Diagnostics;

namespace GTSUpdater;

public class GTUpdater : GTAbstractUpdater {
    private readonly GTCmdArgHandler _cmdArgs;

    public GTUpdater(GTCmdArgHandler cmdArgs) : base("GTS.exe", "GTS_Update.exe") => _cmdArgs = cmdArgs;

    protected override string SearchExecutable() {
        Logger.Info("Searching GTS.exe");

        // With no main-module path, "" makes the check use the bare name "GTS.exe", resolved
        // against the current directory.
        if(File.Exists(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "", "GTS.exe"))) {
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "", "GTS.exe");
        }

        if(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "GTS.exe"))) {
            return Path.Combine(Directory.GetCurrentDirectory(), "GTS.exe");
        }

        return string.Empty;
    }

    protected override string SearchNewExecutable() {
        Logger.Info("Searching GTS_Update.exe");

        if(File.Exists(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "", "GTS_Update.exe"))) {
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "", "GTS_Update.exe");
        }

        if(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "GTS_Update.exe"))) {
            return Path.Combine(Directory.GetCurrentDirectory(), "GTS_Update.exe");
        }

        return string.Empty;
    }

    protected override void Start(string exe) {
        // Rebuilt from the parsed arguments without gts:restartDelay.
        var args = _cmdArgs.AsString();
        Logger.Info("Starting GTS.exe with arguments {0}", args);
        // Launches without a shell or window, in the updater's own executable directory, or in the
        // current directory when that is unknown.
        Process.Start(new ProcessStartInfo {
                          FileName = exe,
                          CreateNoWindow = true,
                          UseShellExecute = false,
                          Arguments = args,
                          WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ??
                                             Directory.GetCurrentDirectory()
                      });
    }

    protected override void Update(string gtsExe, string gtsUpdateExe) {
        if(!string.IsNullOrEmpty(gtsExe)) {
            Logger.Info("Rename GTS.exe to GTS_old.exe");
            // "C:\app\GTS.exe" becomes "C:\app\GTS_old.exe". The match is case-sensitive, so
            // "gts.exe" on disk would not be renamed by this Replace.
            var gtsExeDeprecated = gtsExe.Replace("GTS.exe", "GTS_old.exe");
            try {
                if(File.Exists(gtsExeDeprecated)) {
                    File.Delete(gtsExeDeprecated);
                }

                File.Move(gtsExe, gtsExeDeprecated);
            } catch { }
        }

        Logger.Info("Updating GTS.exe");
        var renamedGTS = gtsUpdateExe.Replace("GTS_Update.exe", "GTS.exe");
        // File.Delete ignores a missing file. Exceptions here or from Move reach DoUpdate, which
        // ignores them and retries.
        File.Delete(renamedGTS);
        File.Move(gtsUpdateExe, renamedGTS);
    }

    public void Do() {
        var gtsExe = SearchExecutable();
        Logger.Info(string.IsNullOrEmpty(gtsExe) ? "No gts.exe found in {0}" : "Found gts.exe in {0}", gtsExe);

        var gtsNewExe = SearchNewExecutable();
        if(string.IsNullOrEmpty(gtsNewExe)) {
            Logger.Error("No gts_Update.exe found.");
            Logger.Error("Terminating update process.");
            Logger.Error("Please restart GENIUS TOOLS Starter manually.");
            return;
        }

        Logger.Info("Found gts_Update.exe in {0}", gtsNewExe);

        gtsExe = DoUpdate(gtsExe, gtsNewExe, 0);

        // Empty means every attempt failed the file-system check, and GTS.exe is not started.
        if(string.IsNullOrEmpty(gtsExe)) {
            Logger.Error("Something went wrong. There is no gts.exe or still a gts_Update.exe");
            Logger.Error("Terminating update process.");
            Logger.Error("Please restart GENIUS TOOLS Starter manually.");
            return;
        }

        Start(gtsExe);
    }
}
