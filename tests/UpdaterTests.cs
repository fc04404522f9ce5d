/*
 * Drives the built updater helper as an external mono process against a fresh temporary folder,
 * then checks its exit code, the status in the result file it writes, and the exact contents of
 * the install folder. A typical test calls Layout to build a 1.0 install and a 1.1 staging folder,
 * then Plan to write a tab-separated plan pointing at them, then Run or RunAs to start the helper
 * and collect its output. After that, AssertOld or AssertNew compare every file. All paths hang
 * off the per-instance dir field, so Layout must run before Plan and Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// Runs the built helper as its callers do, `mono <exe> <arguments>`, on folders made for each test.
[SupportedOSPlatform("linux")]
public sealed class UpdaterTests : IDisposable
{
    private const string ManifestName = "2byteasr_components.json";
    private const string OldManifest = "{\"schema\":\"2byteasr-components/1\",\"components\":{}}";
    private const string NewManifest = "{\"schema\":\"2byteasr-components/1\",\"components\":{\"core\":{\"files\":[]}}}";
    /// <summary>
    /// The default operation list names four entries and ends with END 4, so the count matches the
    /// entries; a list whose END count differs is among the plans the helper refuses.
    /// </summary>
    private const string Listed = "REPLACE\tbin/app.dll\nREPLACE\tnew/extra.txt\nREMOVE\told.dll\nMANIFEST\t" + ManifestName + "\nEND\t4\n";

    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder, and Dispose deletes
    /// it recursively afterwards.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("updater-test-").FullName;
    private string Install => Path.Combine(dir, "install");
    private string Stage => Path.Combine(dir, "stage");
    private string ResultPath => Path.Combine(dir, "result.json");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Reads an AssemblyMetadata value such as HelperExe or Stubs; First throws if the key was not
    /// compiled into the test assembly.
    /// </summary>
    private static string Metadata(string key) => typeof(UpdaterTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    private static (int Code, string Out, string Err) RunAs(string exe, string failAt, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(exe);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        // Clears any fail-at variable inherited from the test runner, so only tests that pass
        // failAt make the helper fail on purpose.
        start.Environment.Remove("TWOBYTEASR_UPDATER_FAIL_AT");
        if (failAt != null)
            start.Environment["TWOBYTEASR_UPDATER_FAIL_AT"] = failAt;
        using Process process = Process.Start(start);
        // Both streams are drained asynchronously before waiting, so a helper that fills one pipe
        // buffer cannot block while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Waits at most 60 seconds; a hung helper and its child processes are killed, and the
        // assertion below then fails the test.
        bool exited = process.WaitForExit(60000);
        if (!exited)
            process.Kill(true);
        Assert.True(exited, "helper did not finish");
        return (process.ExitCode, output.Result, error.Result);
    }

    private static (int Code, string Out, string Err) Run(params string[] args) => RunAs(Metadata("HelperExe"), null, args);

    private void Write(string rel, string text)
    {
        string path = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Returns null instead of throwing for a missing file, so assertions can check that a file was
    /// removed or never created.
    /// </summary>
    private string Read(string rel) => File.Exists(Path.Combine(dir, rel)) ? File.ReadAllText(Path.Combine(dir, rel)) : null;

    private void Script(string rel, string body)
    {
        Write(rel, "#!/bin/sh\n" + body + "\n");
        // The owner needs execute permission so the helper can start the script as a restart
        // program.
        File.SetUnixFileMode(Path.Combine(dir, rel), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // The install folder of version 1.0 and the staged files of 1.1.
    private void Layout()
    {
        Write("install/" + ManifestName, OldManifest);
        Write("install/bin/app.dll", "old app");
        Write("install/old.dll", "old");
        Write("install/glossary.txt", "user words");
        Write("stage/" + ManifestName, NewManifest);
        Write("stage/bin/app.dll", "new app");
        Write("stage/new/extra.txt", "extra");
    }

    private string Plan(string extra = "", string list = Listed, string staging = null)
    {
        // Header lines come first, then any extra settings, then the operation list; extra must
        // therefore end with a newline, for example "restart\t1\n".
        Write("plan.txt", "2BYTEASR-UPDATE-PLAN\t1\ninstall_root\t" + Install + "\nstaging_root\t" + (staging ?? Stage)
            + "\nfrom_version\t1.0\nto_version\t1.1\nresult\t" + ResultPath + "\n" + extra + list);
        return Path.Combine(dir, "plan.txt");
    }

    private string Status()
    {
        using JsonDocument result = JsonDocument.Parse(File.ReadAllText(ResultPath));
        // Throws if the helper wrote no result file, so call it only where a result is expected.
        return result.RootElement.GetProperty("status").GetString();
    }

    private void AssertOld()
    {
        Assert.Equal("old app", Read("install/bin/app.dll"));
        Assert.Equal("old", Read("install/old.dll"));
        Assert.Null(Read("install/new/extra.txt"));
        Assert.Equal(OldManifest, Read("install/" + ManifestName));
        Assert.Equal("user words", Read("install/glossary.txt"));
    }

    /// <summary>
    /// The journal and the backup folder are expected to exist together, either both kept or both
    /// removed.
    /// </summary>
    private void AssertNew(bool journalKept = false)
    {
        Assert.Equal("new app", Read("install/bin/app.dll"));
        Assert.Equal("extra", Read("install/new/extra.txt"));
        Assert.Null(Read("install/old.dll"));
        Assert.Equal(NewManifest, Read("install/" + ManifestName));
        Assert.Equal(journalKept, File.Exists(Path.Combine(Install, ".update-state", "journal.txt")));
        Assert.Equal(journalKept, Directory.Exists(Path.Combine(Install, ".update-backup")));
    }

    /// <summary>
    /// Builds a manifest row of path, UTF-8 byte count and uppercase hex SHA-256. With hashOf, the
    /// size comes from content but the hash from hashOf; for example Row("changed.dll", "edited",
    /// "original") gives size 6 and the hash of "original", so the file on disk matches in size but
    /// not in hash.
    /// </summary>
    private static string Row(string path, string content, string hashOf = null) =>
        $"[\"{path}\",{Encoding.UTF8.GetByteCount(content)},\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashOf ?? content)))}\"]";

    private static string Manifest(params string[] rows) =>
        "{\"schema\":\"2byteasr-components/1\",\"components\":{\"core\":{\"files\":[" + string.Join(",", rows) + "]}}}";

    [Fact]
    public void VersionPrintsNameAndTouchesNothing()
    {
        var run = Run("--version");
        Assert.Equal(0, run.Code);
        Assert.Equal("2ByteASRUpdater 1", run.Out.Trim());
        // The temporary folder must still be empty, which shows --version creates no files.
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    [Fact]
    public void MissingOrUnknownArgumentsPrintUsage()
    {
        // Both an empty argument list and an unknown flag must exit with code 4 and print usage on
        // standard error.
        foreach (string[] args in new[] { new string[0], new[] { "--frobnicate" } })
        {
            var run = Run(args);
            Assert.Equal(4, run.Code);
            Assert.StartsWith("usage: 2ByteASRUpdater --apply <plan>", run.Err);
        }
    }

    [Fact]
    public void ApplyReplacesRemovesAndPlacesManifest()
    {
        Layout();
        var run = Run("--apply", Plan(), "--quiet");
        Assert.Equal(0, run.Code);
        Assert.Equal("applied", Status());
        AssertNew();
    }

    [Fact]
    public void InvalidPlansAreRefusedWithoutChanges()
    {
        Layout();
        // The cases are, in order: an END count of 2 for one entry, a path climbing out with "..",
        // a REPLACE of glossary.txt, which the staging folder lacks, and a staging folder inside
        // the install folder.
        foreach (var (list, staging) in new[]
        {
            ("REPLACE\tbin/app.dll\nEND\t2\n", Stage),
            ("REPLACE\t../x\nEND\t1\n", Stage),
            ("REPLACE\tglossary.txt\nEND\t1\n", Stage),
            (Listed, Path.Combine(Install, "stage")),
        })
        {
            Assert.Equal(4, Run("--apply", Plan(list: list, staging: staging), "--quiet").Code);
            // A refused plan exits 4 without writing any result file, unlike the preflight
            // failures below.
            Assert.False(File.Exists(ResultPath));
            AssertOld();
        }
    }

    [Fact]
    public void PreflightFailuresLeaveEverythingUnchanged()
    {
        Layout();
        // Starts a copy of sleep from inside the install folder; with process_wait_seconds set to
        // 0, the helper reports exit code 2 and not-applied.
        File.Copy("/bin/sleep", Path.Combine(Install, "sleep"));
        using (Process running = Process.Start(Path.Combine(Install, "sleep"), "30"))
        {
            try
            {
                Assert.Equal(2, Run("--apply", Plan("process_wait_seconds\t0\n"), "--quiet").Code);
                Assert.Equal("not-applied", Status());
                AssertOld();
            }
            finally
            {
                running.Kill();
                running.WaitForExit();
            }
        }
        // Half of long.MaxValue bytes cannot be reserved, so the space check must fail.
        Assert.Equal(2, Run("--apply", Plan("reserve_bytes\t" + long.MaxValue / 2 + "\n"), "--quiet").Code);
        Assert.Equal("not-applied", Status());
        AssertOld();
        // Deleting a staged file the plan still lists must also stop the update before anything
        // moves.
        File.Delete(Path.Combine(Stage, "new", "extra.txt"));
        Assert.Equal(2, Run("--apply", Plan(), "--quiet").Code);
        Assert.Equal("not-applied", Status());
        AssertOld();
    }

    [Fact]
    public void FailureWhileMovingRollsBack()
    {
        Layout();
        // Passes "2" as the fail-at value; the helper exits 2, reports rolled-back and removes its
        // journal.
        var run = RunAs(Metadata("HelperExe"), "2", "--apply", Plan(), "--quiet");
        Assert.Equal(2, run.Code);
        Assert.Equal("rolled-back", Status());
        AssertOld();
        Assert.False(File.Exists(Path.Combine(Install, ".update-state", "journal.txt")));
    }

    [Fact]
    public void ApplyWithWindowClosesByItself()
    {
        Layout();
        // Without --quiet the helper must still exit on its own within RunAs's timeout.
        Assert.Equal(0, Run("--apply", Plan()).Code);
        Assert.Equal("applied", Status());
        AssertNew();
    }

    [Fact]
    public void RestartConfirmedByMainProgram()
    {
        Layout();
        // The stub script is installed under the main program's file name; after restart, the
        // update counts as applied and no confirm-* files are left behind.
        File.Copy(Path.Combine(Metadata("Stubs"), "main-program.sh"), Path.Combine(Install, "fensaDexASR.exe"));
        Assert.Equal(0, Run("--apply", Plan("restart\t1\n"), "--quiet").Code);
        Assert.Equal("applied", Status());
        AssertNew();
        Assert.Empty(Directory.GetFiles(Path.Combine(Install, ".update-state"), "confirm-*"));
    }

    [Fact]
    public void ProgramExitingBeforeConfirmRollsBack()
    {
        Layout();
        // The script writes to ../starts.txt, which resolves to dir/starts.txt only when it runs
        // from the install folder, and exits 7 without confirming.
        Script("install/early.sh", "echo started >> ../starts.txt\nexit 7");
        Assert.Equal(2, Run("--apply", Plan("restart\t1\nrestart_exe\tearly.sh\n"), "--quiet").Code);
        Assert.Equal("rolled-back-after-start", Status());
        AssertOld();
        // Two lines show the program was started twice during this single run.
        Assert.Equal("started\nstarted\n", Read("starts.txt"));
    }

    [Fact]
    public void UnconfirmedStartKeepsJournalForRollback()
    {
        Layout();
        Script("install/slow.sh", "exec sleep 10 >/dev/null 2>&1");
        // A program that keeps running but never confirms within confirm_seconds gives exit code
        // 10 and status applied-unconfirmed, and the journal and backup are kept.
        Assert.Equal(10, Run("--apply", Plan("restart\t1\nrestart_exe\tslow.sh\nconfirm_seconds\t1\n"), "--quiet").Code);
        Assert.Equal("applied-unconfirmed", Status());
        AssertNew(journalKept: true);
        // --rollback uses the kept journal to restore 1.0 and then deletes the journal.
        Assert.Equal(0, Run("--rollback", Install, "--quiet").Code);
        AssertOld();
        Assert.False(File.Exists(Path.Combine(Install, ".update-state", "journal.txt")));
    }

    [Fact]
    public void PruneRemovesOnlyUnchangedRetiredFiles()
    {
        // The current manifest lists only keep.dll, while previous.json also lists gone.dll,
        // changed.dll and glossary.txt.
        Write("install/" + ManifestName, Manifest(Row("keep.dll", "kept")));
        Write("install/keep.dll", "kept");
        Write("install/retired/gone.dll", "gone");
        Write("install/changed.dll", "edited");
        Write("install/glossary.txt", "words");
        Write("previous.json", Manifest(Row("keep.dll", "kept"), Row("retired/gone.dll", "gone"),
            Row("changed.dll", "edited", "original"), Row("glossary.txt", "words")));
        Assert.Equal(0, Run("--prune", Install, Path.Combine(dir, "previous.json"), "--quiet").Code);
        // gone.dll matched both size and hash, so it was removed, and its emptied retired folder
        // with it.
        Assert.False(Directory.Exists(Path.Combine(Install, "retired")));
        // changed.dll keeps its size but its recorded hash is of "original", so it counts as
        // edited and stays.
        Assert.Equal("edited", Read("install/changed.dll"));
        Assert.Equal("words", Read("install/glossary.txt"));
        Assert.Equal("kept", Read("install/keep.dll"));
        // The helper deletes the previous manifest it was given once pruning is done.
        Assert.Null(Read("previous.json"));
    }

    [Fact]
    public void RemoveListedKeepsHelperProtectedAndUnlistedFiles()
    {
        string helper = Path.Combine(Install, "2ByteASRUpdater.exe");
        Directory.CreateDirectory(Install);
        // The helper runs from a copy inside the install folder, and the manifest lists that copy
        // with its real size and an empty hash.
        File.Copy(Metadata("HelperExe"), helper);
        Write("install/lib/a.dll", "listed");
        Write("install/b.dll", "resized");
        Write("install/glossary.txt", "words");
        Write("install/mine.txt", "user");
        Write("install/.update-state/update-helper.log", "log");
        Write("install/.update-backup/tx/a.dll", "backup");
        Write("install/" + ManifestName, Manifest(Row("lib/a.dll", "listed"), Row("b.dll", "other size"),
            Row("glossary.txt", "words"), $"[\"2ByteASRUpdater.exe\",{new FileInfo(helper).Length},\"\"]"));
        Assert.Equal(0, RunAs(helper, null, "--remove-listed", Install, "--quiet").Code);
        Assert.False(Directory.Exists(Path.Combine(Install, "lib")));
        // b.dll is listed with the size of "other size", which differs from the file's size, so it
        // is kept.
        Assert.Equal("resized", Read("install/b.dll"));
        Assert.Equal("words", Read("install/glossary.txt"));
        Assert.Equal("user", Read("install/mine.txt"));
        // The running helper, the listed glossary.txt and the unlisted mine.txt all survive, while
        // the listed lib folder and both update folders are removed.
        Assert.True(File.Exists(helper));
        Assert.False(Directory.Exists(Path.Combine(Install, ".update-state")));
        Assert.False(Directory.Exists(Path.Combine(Install, ".update-backup")));
    }
}
