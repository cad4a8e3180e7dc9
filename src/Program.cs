/*
 * Chooses the update mode from whether any arguments are present, and configures NLog before
 * either run. With no arguments the service updater runs and logs beside the executable. With
 * arguments the application updater runs with them and logs in the user's profile folder. Both
 * write gts_update.log, and both send Info and above to the console.
 */
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace GTSUpdater;

public static class Program {
    public static void Main(string[] args) {
        if(args.Length == 0) {
            InitLogger(false);
            var run = new GTServiceUpdater();
            run.Do();
        } else {
            InitLogger(true);
            var run = new GTUpdater(new GTCmdArgHandler(args));
            run.Do();
        }
    }

    /// <summary>
    /// Keeps at most two rolled archives, clears the log file at each start and writes through a 64
    /// KB buffer.
    /// </summary>
    private static FileTarget CreateFileTarget(string file, string name) =>
        new(name + "FileLogger") {
            FileName = file,
            MaxArchiveFiles = 2,
            ArchiveNumbering = ArchiveNumberingMode.Rolling,
            Layout = new SimpleLayout("${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${level} ${message}"),
            ArchiveOldFileOnStartup = true,
            BufferSize = 65536,
            DeleteOldFileOnStartup = true
        };

    private static void InitLogger(bool logInUserHome) {
        var logFile = logInUserHome
                          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                           "gts_update.log")
                          : Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName) ?? "",
                                           "gts_update.log");

        var config = new LoggingConfiguration();
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new ColoredConsoleTarget("logconsole"));
        // File logging covers only loggers whose names match the pattern. The loggers here are
        // named by type full name, such as "GTSUpdater.GTAbstractUpdater", which match
        // "GTSUpdater.*".
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, CreateFileTarget(logFile, "Program"), "GTSUpdater.*");
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, CreateFileTarget(logFile, "Program"), "GTServiceUpdater.*");

        NLog.LogManager.Configuration = config;
    }
}
