/*
 * Runs the built updater against a scratch program folder and checks what it leaves behind. The
 * constructor copies the test output directory into that folder. Each test then seeds program and
 * update files, and RunUpdater starts the updater there with HOME redirected. The assertions
 * inspect renamed files, the log and the arguments passed to the restarted program. Dispose kills
 * any file holders still running before it deletes the whole temporary tree.
 */
using System.Diagnostics;
using Xunit;

namespace GTSUpdater.Tests;

/// <summary>
/// Runs the built GTSUpdater executable from a copy of the program in a temporary folder that also
/// holds the files it updates, with HOME pointed into that folder.
/// </summary>
public sealed class UpdaterRunTests : IDisposable {
    /// <summary>
    /// Shell script used as the new GTS.exe: it writes each argument it receives on its own line to
    /// args.tmp, then renames that file to args.txt, so the polling below never reads a
    /// half-written file.
    /// </summary>
    private const string ArgsWriter = "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n";

    private readonly string _root = Directory.CreateTempSubdirectory("gtsupdater-").FullName;
    private readonly string _program;
    private readonly string _home;
    /// <summary>
    /// Processes that keep GTS.exe open; Dispose kills any that outlive the update.
    /// </summary>
    private readonly List<Process> _holders = [];

    public UpdaterRunTests() {
        _program = Directory.CreateDirectory(Path.Combine(_root, "program")).FullName;
        _home = Directory.CreateDirectory(Path.Combine(_root, "home")).FullName;
        foreach(var file in Directory.GetFiles(AppContext.BaseDirectory)) {
            File.Copy(file, Path.Combine(_program, Path.GetFileName(file)));
        }
    }

    public void Dispose() {
        foreach(var holder in _holders) {
            if(!holder.HasExited) {
                holder.Kill();
            }

            holder.Dispose();
        }

        Directory.Delete(_root, true);
    }

    [Fact]
    public void DesktopUpdateKillsHoldersSwapsFileAndRestartsWithArguments() {
        File.WriteAllText(Path.Combine(_program, "GTS.exe"), "old");
        var update = Path.Combine(_program, "GTS_Update.exe");
        File.WriteAllText(update, ArgsWriter);
        // The update file must be executable because, once it is swapped in as GTS.exe, the
        // updater starts it and it has to write args.txt.
        File.SetUnixFileMode(update, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        for(var i = 0; i < 2; i++) {
            // Each holder opens GTS.exe on descriptor 3 and then execs sleep, which keeps that
            // descriptor open; reading "ready" below makes sure the file is held before the
            // updater runs.
            var holder = Process.Start(new ProcessStartInfo("sh", ["-c", "exec 3<GTS.exe; echo ready; exec sleep 300"]) {
                                           WorkingDirectory = _program, RedirectStandardOutput = true
                                       })!;
            _holders.Add(holder);
            Assert.Equal("ready", holder.StandardOutput.ReadLine());
        }

        // The -gts:restartDelay argument is expected to be dropped before the restart, while
        // "/lang de" and "flag" arrive rewritten as -lang=de and -flag=flag, and "-dir=/my dir"
        // stays a single argument.
        Assert.Equal(0, RunUpdater("-user=me", "/lang de", "flag", "-dir=/my dir", "-gts:restartDelay=5"));

        Assert.All(_holders, holder => Assert.True(holder.WaitForExit(10000)));
        Assert.Equal("old", ReadProgramFile("GTS_old.exe"));
        Assert.Equal(ArgsWriter, ReadProgramFile("GTS.exe"));
        Assert.False(File.Exists(Path.Combine(_program, "GTS_Update.exe")));
        var passedArgs = Path.Combine(_program, "args.txt");
        // The restarted program runs on its own, so this waits up to 100 × 100 ms = 10 s for
        // args.txt to appear.
        for(var i = 0; i < 100 && !File.Exists(passedArgs); i++) {
            Thread.Sleep(100);
        }

        Assert.Equal(["-user=me", "-lang=de", "-flag=flag", "-dir=/my dir"], File.ReadAllLines(passedArgs));
        Assert.True(File.Exists(Path.Combine(_home, "gts_update.log")));
    }

    [Fact]
    public void DesktopUpdateWithoutUpdateFileLeavesProgramAndStartsNothing() {
        File.WriteAllText(Path.Combine(_program, "GTS.exe"), "old");

        Assert.Equal(0, RunUpdater("-user=me"));

        Assert.Equal("old", ReadProgramFile("GTS.exe"));
        Assert.False(File.Exists(Path.Combine(_program, "GTS_old.exe")));
        var log = File.ReadAllText(Path.Combine(_home, "gts_update.log"));
        Assert.Contains("No gts_Update.exe found.", log);
        Assert.DoesNotContain("Starting GTS.exe", log);
    }

    /// <summary>
    /// Off Windows the run ends at ServiceController after restart.bat is written, so the exit
    /// code is not checked.
    /// </summary>
    [Fact]
    public void ServiceUpdateSwapsFileAndWritesRestartBatch() {
        File.WriteAllText(Path.Combine(_program, "gts_service.exe"), "old");
        File.WriteAllText(Path.Combine(_program, "gts_service_Update.exe"), "new");

        RunUpdater();

        Assert.Equal("old", ReadProgramFile("gts_service_old.exe"));
        Assert.Equal("new", ReadProgramFile("gts_service.exe"));
        Assert.False(File.Exists(Path.Combine(_program, "gts_service_Update.exe")));
        Assert.Contains("START \"\" /B sc start \"", ReadProgramFile("restart.bat"));
        Assert.True(File.Exists(Path.Combine(_program, "gts_update.log")));
    }

    [Fact]
    public void ServiceRestartWithoutUpdateFileRenamesNothing() {
        File.WriteAllText(Path.Combine(_program, "gts_service.exe"), "old");

        RunUpdater();

        Assert.Equal("old", ReadProgramFile("gts_service.exe"));
        Assert.False(File.Exists(Path.Combine(_program, "gts_service_old.exe")));
        Assert.True(File.Exists(Path.Combine(_program, "restart.bat")));
    }

    private int RunUpdater(params string[] args) {
        var info = new ProcessStartInfo(Path.Combine(_program, "GTSUpdater"), args) {WorkingDirectory = _program};
        // The desktop update log is expected under HOME, so pointing HOME into the temporary
        // folder keeps the log there, where the tests can check it.
        info.Environment["HOME"] = _home;
        using var updater = Process.Start(info)!;
        Assert.True(updater.WaitForExit(120000));
        return updater.ExitCode;
    }

    private string ReadProgramFile(string name) => File.ReadAllText(Path.Combine(_program, name));
}
