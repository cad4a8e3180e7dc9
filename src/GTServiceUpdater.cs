/*
 * Updates the service executable, then restarts the service through a batch file. Do looks for
 * gts_service.exe and gts_service_Update.exe in the app base directory, then in the current
 * directory. Without an update file it just restarts the service. Otherwise it runs the base-class
 * swap and restarts only when the swap is confirmed. Start writes restart.bat, waits for the
 * service to stop (stopping it if needed), and then runs the batch file.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace GTSUpdater;

public class GTServiceUpdater : GTAbstractUpdater {
    public GTServiceUpdater() : base("gts_service.exe", "gts_service_Update.exe") { }

    protected override string SearchExecutable() {
        Logger.Info("Searching gts_service.exe");

        if(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gts_service.exe"))) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gts_service.exe");
        }

        if(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "gts_service.exe"))) {
            return Path.Combine(Directory.GetCurrentDirectory(), "gts_service.exe");
        }

        return string.Empty;
    }

    protected override string SearchNewExecutable() {
        Logger.Info("Searching gts_service_Update.exe");

        if(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gts_service_Update.exe"))) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gts_service_Update.exe");
        }

        if(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "gts_service_Update.exe"))) {
            return Path.Combine(Directory.GetCurrentDirectory(), "gts_service_Update.exe");
        }

        return string.Empty;
    }

    protected override void Start(string exe) {
        // Puts restart.bat beside the running executable's main module, or in the base directory
        // when that is unknown, and throws if neither yields a directory.
        var restartBat = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName)
                                   ?? Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) ??
                                      throw new InvalidOperationException(),
                                      "restart.bat");

        Logger.Info("Writing restart command {0}", restartBat);
        using(var writer = new StreamWriter(File.Create(restartBat))) {
            writer.WriteLine("@ECHO OFF");
            // START "" /B runs the sc command in the same console without a new window. The empty
            // quotes are START's window title argument.
            writer.WriteLine("START \"\" /B {0} ", "sc start \"GENIUS TOOLS Starter Service\" ");
        }

        // The service must be stopped before the batch file issues "sc start", or that start has
        // nothing to do.
        CheckForRunningProcess();

        Logger.Info("Start restart.bat");
        Process.Start(new ProcessStartInfo(restartBat) {
                          CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Directory.GetCurrentDirectory()
                      });
    }

    protected override void Update(string gtsExe, string gtsUpdateExe) {
        if(!string.IsNullOrEmpty(gtsExe)) {
            Logger.Info("Rename gts_service.exe to gts_service_old.exe");
            // "C:\svc\gts_service.exe" becomes "C:\svc\gts_service_old.exe". Any earlier backup is
            // deleted first so Move does not fail on an existing target.
            var gtsExeDeprecated = gtsExe.Replace("gts_service.exe", "gts_service_old.exe");
            try {
                if(File.Exists(gtsExeDeprecated)) {
                    File.Delete(gtsExeDeprecated);
                }

                // Rename failures are swallowed; if the old file is still locked, the following
                // Delete or Move fails too, and EnsureUpdate retries.
                File.Move(gtsExe, gtsExeDeprecated);
            } catch { }
        }

        Logger.Info("Updating gts_service.exe");
        var renamedGTS = gtsUpdateExe.Replace("gts_service_Update.exe", "gts_service.exe");
        // File.Delete does nothing for a missing file, so after a successful rename this only
        // clears a stray target. Failures here or in Move propagate to DoUpdate, which ignores
        // them and retries.
        File.Delete(renamedGTS);
        File.Move(gtsUpdateExe, renamedGTS);
    }

    public void Do() {
        var gtsExe = SearchExecutable();
        Logger.Info(string.IsNullOrEmpty(gtsExe) ? "No gts_service.exe found in {0}" : "Found gts_service.exe in {0}",
                    gtsExe);

        var gtsNewExe = SearchNewExecutable();
        if(string.IsNullOrEmpty(gtsNewExe)) {
            // A missing update file is not an error here; the service is restarted as it is.
            Start(string.Empty);
            return;
        }

        Logger.Info("Found gts_service_Update.exe in {0}", gtsNewExe);

        gtsExe = DoUpdate(gtsExe, gtsNewExe, 0);

        // An empty result means the 12 attempts were used up without seeing the swap, and the
        // service is left stopped.
        if(string.IsNullOrEmpty(gtsExe)) {
            Logger.Error("Something went wrong. There is no gts_service.exe or still a gts_service_Update.exe");
            Logger.Error("Terminating update process.");
            Logger.Error("Please restart GENIUS TOOLS Starter Service manually.");
            return;
        }

        Start(gtsExe);
    }

    private void CheckForRunningProcess() {
        // If no service has this name there is nothing to wait for.
        using var serviceController = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "GENIUS TOOLS Starter Service");
        if(serviceController == null) {
            return;
        }

        Logger.Info("GENIUS TOOLS Starter Service Status: {0}", serviceController.Status);

        var attempts = 0;
        // Checks up to 10 times at 6 s intervals, so about 60 s, for the service to stop by
        // itself.
        while(serviceController.Status != ServiceControllerStatus.Stopped && attempts < 10) {
            Thread.Sleep(6000);
            serviceController.Refresh();
            Logger.Info("Wait for service to stop. Status: {0}", serviceController.Status);
            attempts++;
        }

        serviceController.Refresh();
        if(serviceController.Status == ServiceControllerStatus.Stopped) {
            return;
        }

        Logger.Info("Stop GENIUS TOOLS Starter Service before restart.");
        // Sends the stop request and waits up to 60 s more for the service to stop before
        // restart.bat runs.
        serviceController.Stop();
        try {
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
        } catch(System.ServiceProcess.TimeoutException) { }
    }
}
