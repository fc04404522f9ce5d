/*
 * Moves staged program files into an installation folder under a journal, undoes the move when a
 * step fails or when the restarted program exits before confirming, and separately prunes or
 * uninstalls files named by component manifests. Main picks one mode from the arguments. The apply
 * path reads and checks a tab-separated plan, recovers any earlier journal, waits for processes
 * that run from the folder, and runs preflight checks. It then replaces and removes files while
 * Journal records each move, so RollBack can replay the record in reverse. Files to be changed or
 * removed are reached through Target, which confines them to the root. The static logPath, quiet
 * and window fields are shared by all modes, and Log writes nothing until logPath is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/*
 * 2ByteASRUpdater — the component update helper for the 2ByteASR launcher.
 *
 * It is a standalone executable in the installation directory. The launcher writes
 * an update plan and stages the files, then starts this helper and exits;
 * the helper waits for the launcher to go away, moves the files into place,
 * rolls them back on any failure, and restarts the program.
 *
 * Protocol:
 *   --apply <plan>          perform the update described by a 2BYTEASR-UPDATE-PLAN
 *                           and relaunch the program according to the plan
 *   --rollback <root>       restore an interrupted update from its journal
 *   --prune <root> <manifest>
 *                           remove program files retired by a completed update,
 *                           using the previous component manifest
 *   --remove-listed <root>  remove the program files listed by the current
 *                           manifest (used by the uninstaller); keeps settings
 *
 * Safety rules:
 *   - every path is relative, contains no traversal, and stays inside the root
 *   - protected paths (settings, profiles, glossary, update state and backups)
 *     are never replaced or removed by an update
 *   - the old file is kept as a backup, and the journal lets a later run finish
 *     a rollback after a crash
 * Exit codes: 0 applied/pruned  2 rolled back or not applied, program unchanged
 *             3 rollback incomplete  4 refused/invalid
 *             10 applied, start of the new version not confirmed
 *
 * Hidden switches for QA and support:
 *   --quiet                       no dialogs; status goes to the plan's result
 *                                 file and update-helper.log
 *   TWOBYTEASR_UPDATER_FAIL_AT=n  fail at the nth component file step
 */

internal static class Updater
{
    /// <summary>
    /// Helper protocol version, printed by --version.
    /// </summary>
    internal const string Version = "1";

    /// <summary>
    /// Root-level file names that IsProtected refuses after lowering case, so "Glossary.TXT"
    /// matches but "sub/glossary.txt" does not.
    /// </summary>
    private static readonly string[] Preserved = new string[]
    {
        "2byteasr_settings.json",
        "game_profiles.json",
        "glossary.txt"
    };

    /// <summary>
    /// Holds journal.txt, update-helper.log, the write probe and the confirm-&lt;txid&gt;.json
    /// files; it is protected, so no plan or manifest entry can point into it.
    /// </summary>
    private const string StateDir = ".update-state";
    /// <summary>
    /// Parent of one backup folder per transaction, named by its txid; FinishCommitted deletes the
    /// parent only once it is empty.
    /// </summary>
    private const string BackupDir = ".update-backup";

    /// <summary>
    /// Set by each mode before its first Log call; while it is null or empty, Log drops messages.
    /// </summary>
    private static string logPath;
    /// <summary>
    /// When set, Notify only logs, and RunApply runs the work on the calling thread with no window.
    /// </summary>
    private static bool quiet;
    /// <summary>
    /// Created only in non-quiet apply mode; the worker thread stores its exit code here for
    /// RunApply to return.
    /// </summary>
    private static ProgressWindow window;

    #region Entry

    /// <summary>
    /// Windows Forms dialogs and the progress window need a single-threaded apartment on the main
    /// thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 1 && args[0] == "--version")
            {
                Console.WriteLine("2ByteASRUpdater " + Version);
                return 0;
            }

            // The switch is found anywhere in the arguments, so it can follow the mode and its
            // operands.
            quiet = Array.IndexOf(args, "--quiet") >= 0;

            if (args.Length >= 2 && args[0] == "--apply")
            {
                return RunApply(args[1]);
            }
            if (args.Length >= 2 && args[0] == "--rollback")
            {
                string root = Path.GetFullPath(args[1]);
                logPath = Path.Combine(root, StateDir, "update-helper.log");
                // Passing true makes even a committed journal roll back, so this mode can undo an
                // update that has committed but whose journal is still present, as during the
                // start confirmation wait.
                return RecoverJournal(root, true) ? 0 : 3;
            }
            if (args.Length >= 3 && args[0] == "--prune")
            {
                return Prune(Path.GetFullPath(args[1]), args[2]);
            }
            if (args.Length >= 2 && args[0] == "--remove-listed")
            {
                return RemoveListed(Path.GetFullPath(args[1]));
            }
            Console.Error.WriteLine("usage: 2ByteASRUpdater --apply <plan> | --rollback <root> "
                + "| --prune <root> <manifest> "
                + "| --remove-listed <root>");
            return 4;
        }
        catch (Exception ex)
        {
            // Any exception that escapes a mode ends as code 4; it reaches the log only if that
            // mode had already set logPath.
            Log("fatal: " + ex);
            return 4;
        }
    }

    #endregion

    #region Apply

    /// <summary>
    /// The progress window owns the UI thread while a separate thread does all file work, so the
    /// marquee keeps moving during long copies.
    /// </summary>
    private static int RunApply(string planPath)
    {
        Plan plan;
        try
        {
            // A missing file, a bad number or a rejected path all land here. Because logPath is
            // still null at this point, the Log call records nothing and the result file is not
            // written either, since WriteResult receives no plan.
            plan = ReadPlan(planPath);
        }
        catch (Exception ex)
        {
            Log("invalid plan: " + ex.Message);
            WriteResult(null, "invalid-plan", ex.Message);
            Notify("更新计划无效，程序文件未被修改。\n\n" + ex.Message, true);
            return 4;
        }
        // From here on, Log writes to the plan's log, or to update-helper.log in the state folder
        // when the plan names none.
        logPath = plan.LogPath;
        Log(string.Format("apply {0} -> {1}: {2} replace, {3} remove, root {4}",
            plan.FromVersion, plan.ToVersion, plan.Replace.Count, plan.Remove.Count,
            plan.InstallRoot));

        Thread worker = null;
        if (!quiet)
        {
            // The marquee bar moves only with visual styles on.
            Application.EnableVisualStyles();
            window = new ProgressWindow("正在更新兔白字幕 " + plan.ToVersion + "，请稍候…");
            // The worker sets the window's exit code before closing it, so the value read after
            // Join comes from ApplyAndRestart.
            worker = new Thread(delegate()
            {
                window.ExitCode = ApplyAndRestart(plan);
                window.CloseSafe();
            });
            worker.IsBackground = true;
            // Notify can show message boxes from this thread, which need an STA thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            // Blocks until the window closes; Join then waits for the worker to finish its last
            // steps.
            Application.Run(window);
            worker.Join();
            return window.ExitCode;
        }
        return ApplyAndRestart(plan);
    }

    /// <summary>
    /// Runs three phases with different failure rules. If recovery, waiting or preflight fails,
    /// nothing has been touched, so the result is 2 and the old program is restarted. If a file
    /// step fails, the journal is replayed, giving 2 when that succeeds and 3 when it does not.
    /// After commit, it either finishes at once or relaunches the program and waits for its confirm
    /// file.
    /// </summary>
    private static int ApplyAndRestart(Plan plan)
    {
        // The transaction id is 14 digits of UTC time, a hyphen, then the first 8 hex digits of a
        // new GUID; it names both the backup folder and the confirm file.
        string txid = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-"
            + Guid.NewGuid().ToString("N").Substring(0, 8);
        string journalPath = Path.Combine(plan.InstallRoot, StateDir, "journal.txt");
        string backupRoot = Path.Combine(plan.InstallRoot, BackupDir, txid);

        try
        {
            // A journal left by an earlier crashed run must be settled first, because
            // Journal.Create below overwrites journal.txt. A committed journal is simply cleared,
            // and an uncommitted one is rolled back.
            if (!RecoverJournal(plan.InstallRoot, false))
            {
                throw new UpdateFailure("上一次未完成的更新无法自动恢复，请用安装包修复。");
            }
            WaitForExit(plan);
            Preflight(plan);
        }
        catch (Exception ex)
        {
            Log("preflight failed: " + ex.Message);
            WriteResult(plan, "not-applied", ex.Message);
            Notify("更新没有执行，程序文件保持原样。\n\n" + ex.Message, true);
            // The old program is relaunched with no confirm variable, because nothing needs
            // confirming.
            if (plan.Restart)
            {
                StartProgram(plan, null);
            }
            return 2;
        }

        Journal journal = null;
        try
        {
            // Creating the journal also creates the backup folder and writes its path, which
            // RollBack reads back through the BACKUP field.
            journal = Journal.Create(journalPath, txid, backupRoot, plan.FromVersion,
                plan.ToVersion);
            // Steps are counted across replacements, then the manifest, then removals. For
            // example, with two replacements and a manifest, a value of 3 throws just before the
            // manifest is copied. A value of 0, or any text that is not a number, turns injection
            // off.
            int failAt = FailInjection();
            int touched = 0;

            // New content goes into a sibling first and is renamed into place, so
            // a half-written file never sits at its final path.
            List<string> ordered = new List<string>(plan.Replace);
            // The manifest is placed last among the replacements, so it changes only after every
            // listed program file has been placed.
            if (plan.Manifest != null)
            {
                ordered.Add(plan.Manifest);
            }
            foreach (string rel in ordered)
            {
                if (failAt > 0 && ++touched >= failAt)
                {
                    throw new IOException("injected failure at step " + touched);
                }
                string target = Target(plan.InstallRoot, rel);
                // Staged files keep the same relative layout as the install, with forward slashes
                // turned into the platform separator.
                string source = Path.Combine(plan.StagingRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                string incoming = target + ".update-new";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwriting allows a leftover .update-new sibling from an earlier interrupted
                // run to be replaced.
                File.Copy(source, incoming, true);
                if (File.Exists(target))
                {
                    string backup = Path.Combine(backupRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    // The old file is moved, not copied, into the backup tree; each record is
                    // written only after its move succeeds, so RollBack finds MOVED before PLACED
                    // for a replaced file.
                    File.Move(target, backup);
                    journal.Add("MOVED", rel);
                }
                // For a file that did not exist before, only PLACED is recorded, so rolling back
                // simply deletes it.
                File.Move(incoming, target);
                journal.Add("PLACED", rel);
            }

            // Removals are moves into the backup tree as well, so RollBack can restore them; a
            // listed file that is already absent is skipped with no record.
            foreach (string rel in plan.Remove)
            {
                if (failAt > 0 && ++touched >= failAt)
                {
                    throw new IOException("injected failure at step " + touched);
                }
                string target = Target(plan.InstallRoot, rel);
                if (File.Exists(target))
                {
                    string backup = Path.Combine(backupRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(target, backup);
                    journal.Add("MOVED", rel);
                }
            }

            // Once this record is flushed, RecoverJournal treats the update as done unless it is
            // asked to include committed journals.
            journal.Add("COMMITTED", "");
            Log("committed " + txid);
        }
        catch (Exception ex)
        {
            Log("apply failed: " + ex);
            // With no journal, the failure happened before any file was moved, so nothing needs
            // restoring.
            bool restored = journal == null || RollBack(plan.InstallRoot, journalPath);
            WriteResult(plan, restored ? "rolled-back" : "rollback-incomplete", ex.Message);
            Notify(restored
                ? "更新失败，已恢复到原来的版本，模型和设置未受影响。\n\n" + ex.Message
                : "更新失败且未能完全恢复。请重新运行兔白字幕安装包修复（不要先卸载，模型和设置会保留）。\n\n" + ex.Message,
                true);
            if (restored && plan.Restart)
            {
                StartProgram(plan, null);
            }
            return restored ? 2 : 3;
        }

        // Without a relaunch there is nothing to confirm, so the journal and backup are cleared at
        // once.
        if (!plan.Restart)
        {
            FinishCommitted(plan.InstallRoot, journalPath, backupRoot);
            WriteResult(plan, "applied", "");
            return 0;
        }

        // The relaunched program receives this path in TWOBYTEASR_UPDATE_CONFIRM; the file's
        // existence is the only signal checked here.
        string confirmPath = Path.Combine(plan.InstallRoot, StateDir, "confirm-" + txid + ".json");
        Process started = StartProgram(plan, confirmPath);

        // A program that cannot start at all is rolled back the same way as a
        // program that dies before confirming.
        DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(5, plan.ConfirmSeconds));
        // The wait is at least 5 seconds: a ConfirmSeconds of 0 gives 5, and 60 gives 60. When
        // StartProgram returned null, the exited flag stays false, so only the confirm file or the
        // deadline ends the loop.
        while (DateTime.UtcNow < deadline)
        {
            bool exited = started != null && started.HasExited;
            if (File.Exists(confirmPath))
            {
                // Cleanup happens before the confirm file is deleted, so a crash in between leaves
                // at most a stray confirm file.
                FinishCommitted(plan.InstallRoot, journalPath, backupRoot);
                TryDelete(confirmPath);
                WriteResult(plan, "applied", "");
                Log("new version confirmed its start");
                return 0;
            }
            if (exited)
            {
                int code = SafeExitCode(started);
                Log("new version exited before confirming start, exit code " + code);
                // The program has exited, so nothing holds the replaced files while they are
                // restored.
                bool restored = RollBack(plan.InstallRoot, journalPath);
                WriteResult(plan, restored ? "rolled-back-after-start" : "rollback-incomplete",
                    "新版本启动失败，退出码 " + code);
                Notify(restored
                    ? "新版本未能正常启动，已恢复原来的版本。\n退出码 " + code
                    : "新版本未能正常启动，且未能完全恢复。请重新运行安装包修复。",
                    true);
                if (restored)
                {
                    StartProgram(plan, null);
                }
                return restored ? 2 : 3;
            }
            // Polls four times a second. The exit state is read before the confirm file is checked,
            // so a program that confirms and then exits counts as confirmed.
            Thread.Sleep(250);
        }

        // No confirmation in time, but the files are in place: keep the backup,
        // keep the relaunched process, and say so.
        Log("no start confirmation within " + plan.ConfirmSeconds + " s; keeping backup "
            + backupRoot);
        // The committed journal and the backup are left in place; the next apply's RecoverJournal
        // deletes them without rolling back, while a --rollback run would restore the old files.
        WriteResult(plan, "applied-unconfirmed", "新版本仍在启动或未写确认");
        return 10;
    }

    /// <summary>
    /// Reads the fault-injection variable; this returns 0, which means off, when the variable is
    /// unset or not an integer.
    /// </summary>
    private static int FailInjection()
    {
        string value = Environment.GetEnvironmentVariable("TWOBYTEASR_UPDATER_FAIL_AT");
        int n;
        return int.TryParse(value, out n) ? n : 0;
    }

    /// <summary>
    /// The journal is deleted before the backup. If the journal outlived the backup, a later
    /// --rollback would delete every PLACED file with no backup left to restore. The shared backup
    /// parent goes last, and only if it is empty.
    /// </summary>
    private static void FinishCommitted(string root, string journalPath, string backupRoot)
    {
        TryDelete(journalPath);
        TryDeleteTree(backupRoot);
        TryDeleteTree(Path.Combine(root, BackupDir), true);
    }

    #endregion

    #region Waiting and preflight

    /// <summary>
    /// There are two gates. The process named by wait_pid gets WaitPidSeconds to exit, for example
    /// 30 gives 30000 ms. After that, no process whose image lies under the install root may remain
    /// past ProcessWaitSeconds. Either timeout throws UpdateFailure, which ApplyAndRestart reports
    /// as not applied.
    /// </summary>
    private static void WaitForExit(Plan plan)
    {
        if (plan.WaitPid > 0)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch below treats as already exited.
                Process waited = Process.GetProcessById(plan.WaitPid);
                if (!waited.WaitForExit(plan.WaitPidSeconds * 1000))
                {
                    throw new UpdateFailure("兔白字幕没有按时退出，更新已取消。");
                }
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        // Anything still running out of the installation would hold replaced
        // files; refuse before touching anything.
        DateTime deadline = DateTime.UtcNow.AddSeconds(plan.ProcessWaitSeconds);
        // Rescans every half second. The deadline is only compared after a scan finds processes,
        // so at least one scan runs even with a zero wait.
        for (;;)
        {
            List<string> inside = ProcessesInside(plan.InstallRoot);
            if (inside.Count == 0)
            {
                return;
            }
            if (DateTime.UtcNow > deadline)
            {
                throw new UpdateFailure("仍有程序在使用安装目录（" + string.Join("、",
                    inside.ToArray()) + "）。请关闭所有兔白字幕窗口后再试。");
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Refuses the update before any file changes. It checks that every staged file and the
    /// manifest exist, that the disk has room, that the state folder is writable, and that every
    /// existing target can be opened exclusively. Every refusal is an UpdateFailure.
    /// </summary>
    private static void Preflight(Plan plan)
    {
        // Staged files must exist and the disk must cover the sibling copies.
        long needed = plan.ReserveBytes;
        // The estimate is reserve_bytes plus the staged sizes, because each replacement is first
        // copied in full as a sibling. For example, 10 MB reserved plus staged files of 4 MB and 6
        // MB gives about 20 MB.
        foreach (string rel in plan.Replace)
        {
            string source = Path.Combine(plan.StagingRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(source))
            {
                throw new UpdateFailure("暂存文件缺失：" + rel);
            }
            needed += new FileInfo(source).Length;
        }
        if (plan.Manifest != null && !File.Exists(Path.Combine(plan.StagingRoot, plan.Manifest)))
        {
            throw new UpdateFailure("暂存的元件清单缺失");
        }
        long free = FreeBytes(plan.InstallRoot);
        // FreeBytes returns -1 when the query fails, and then the space check is skipped.
        if (free >= 0 && free < needed)
        {
            throw new UpdateFailure(string.Format("安装目录所在磁盘空间不足：需要约 {0:0.0} MB，可用 {1:0.0} MB。",
                needed / 1048576.0, free / 1048576.0));
        }

        // Permissions: the install tree must be writable.
        string state = Path.Combine(plan.InstallRoot, StateDir);
        // The probe file goes in the state folder because the journal and backups are written
        // under the same root.
        try
        {
            Directory.CreateDirectory(state);
            string probe = Path.Combine(state, "write-probe.tmp");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            throw new UpdateFailure("没有写入安装目录的权限：" + ex.Message);
        }

        // Files in use. A file held open without sharing means a program is
        // still running.
        List<string> all = new List<string>(plan.Replace);
        // Files that will only be removed are checked too, since they are also moved away.
        all.AddRange(plan.Remove);
        if (plan.Manifest != null)
        {
            all.Add(plan.Manifest);
        }
        foreach (string rel in all)
        {
            string target = Target(plan.InstallRoot, rel);
            if (!File.Exists(target))
            {
                continue;
            }
            try
            {
                // A read-only target is refused here, because the later File.Move into the backup
                // tree would leave a read-only file behind and the rename onto it could fail.
                if ((File.GetAttributes(target) & FileAttributes.ReadOnly) != 0)
                {
                    throw new UpdateFailure("程序文件为只读，无法更新：" + rel);
                }
                using (FileStream probe = new FileStream(target, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.None))
                {
                    // opened exclusively and released immediately
                }
            }
            catch (UpdateFailure)
            {
                // Keeps the read-only message from being replaced by the generic handlers below.
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw new UpdateFailure("没有权限替换：" + rel);
            }
            catch (IOException)
            {
                throw new UpdateFailure("文件仍被占用：" + rel);
            }
        }
    }

    /// <summary>
    /// Returns the started process, or null if the executable is missing or cannot be started;
    /// failures are only logged. The restart_exe value was checked as relative in ReadPlan but is
    /// combined with the root directly here.
    /// </summary>
    private static Process StartProgram(Plan plan, string confirmPath)
    {
        try
        {
            string exe = Path.Combine(plan.InstallRoot, plan.RestartExe);
            if (!File.Exists(exe))
            {
                return null;
            }
            ProcessStartInfo start = new ProcessStartInfo(exe);
            start.WorkingDirectory = plan.InstallRoot;
            // Shell execution must be off for the EnvironmentVariables changes to reach the child
            // process.
            start.UseShellExecute = false;
            if (confirmPath != null)
            {
                start.EnvironmentVariables["TWOBYTEASR_UPDATE_CONFIRM"] = confirmPath;
            }
            else
            {
                // Removing the variable keeps a confirm path inherited by this helper from
                // reaching a program started only to restore service.
                start.EnvironmentVariables.Remove("TWOBYTEASR_UPDATE_CONFIRM");
            }
            return Process.Start(start);
        }
        catch (Exception ex)
        {
            Log("restart failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reading ExitCode can throw, for example for a process that was not started by this object,
    /// so -1 stands for an unknown code in the log and the dialog.
    /// </summary>
    private static int SafeExitCode(Process process)
    {
        try
        {
            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    #endregion

    #region Rollback from the journal

    /// <summary>
    /// Returns true when there is no journal, or when a committed journal is cleared because
    /// includeCommitted is false; otherwise it returns RollBack's result. A false result leaves the
    /// journal in place for another attempt.
    /// </summary>
    private static bool RecoverJournal(string root, bool includeCommitted)
    {
        string journalPath = Path.Combine(root, StateDir, "journal.txt");
        if (!File.Exists(journalPath))
        {
            return true;
        }
        string[] lines = File.ReadAllLines(journalPath, Encoding.UTF8);
        bool committed = Array.Exists(lines, delegate(string line)
        {
            return line.StartsWith("COMMITTED\t");
        });
        if (committed && !includeCommitted)
        {
            // The update was committed; only the leftover backup remains.
            string lastBackup = ReadField(lines, "BACKUP");
            Log("previous committed journal found; keeping its result and removing backup");
            TryDelete(journalPath);
            if (lastBackup != null)
            {
                TryDeleteTree(lastBackup);
            }
            return true;
        }
        Log("rolling back an unfinished journal");
        return RollBack(root, journalPath);
    }

    /// <summary>
    /// Returns the rest of the first line that starts with the key and a tab, or null. For example,
    /// "BACKUP\tC:\\App\\.update-backup\\x" with key "BACKUP" gives the folder path.
    /// </summary>
    private static string ReadField(string[] lines, string key)
    {
        foreach (string line in lines)
        {
            if (line.StartsWith(key + "\t"))
            {
                return line.Substring(key.Length + 1);
            }
        }
        return null;
    }

    /// <summary>
    /// Replays the journal from the last line to the first. PLACED deletes the new file, and MOVED
    /// brings the backup back. For a replaced file, the new copy is therefore removed before the
    /// old one returns. A MOVED entry counts as restored when its backup is gone but the target
    /// exists. Header lines and COMMITTED split into two parts as well, but their kinds match
    /// neither branch and are ignored.
    /// </summary>
    private static bool RollBack(string root, string journalPath)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(journalPath, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log("cannot read journal: " + ex.Message);
            return false;
        }
        string backupRoot = ReadField(lines, "BACKUP");
        bool ok = true;

        // Undo in reverse: drop new files, then restore the old ones.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            // Lines that do not split into exactly two tab-separated parts are skipped.
            string[] part = lines[i].Split('\t');
            if (part.Length != 2)
            {
                continue;
            }
            string rel = part[1];
            try
            {
                if (part[0] == "PLACED")
                {
                    string target = Target(root, rel);
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                }
                else if (part[0] == "MOVED")
                {
                    string target = Target(root, rel);
                    // Backup paths are rebuilt from the BACKUP field, so the journal must be read
                    // from the same run that wrote it.
                    string backup = Path.Combine(backupRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(backup))
                    {
                        if (File.Exists(target))
                        {
                            File.Delete(target);
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(backup, target);
                    }
                    else if (!File.Exists(target))
                    {
                        Log("rollback: backup missing for " + rel);
                        ok = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("rollback step failed for " + rel + ": " + ex.Message);
                ok = false;
            }
        }
        // Half-written incoming files.
        foreach (string line in lines)
        {
            // Deletes the .update-new sibling of every path named in a PLACED or MOVED record.
            string[] part = line.Split('\t');
            if (part.Length != 2)
            {
                continue;
            }
            if (part[0] == "PLACED" || part[0] == "MOVED")
            {
                TryDelete(Target(root, part[1]) + ".update-new");
            }
        }
        // On any failure, the journal and backup are both kept so a later --rollback can retry the
        // steps that are left.
        if (ok)
        {
            TryDelete(journalPath);
            if (backupRoot != null)
            {
                TryDeleteTree(backupRoot);
            }
            Log("rollback complete");
        }
        return ok;
    }

    #endregion

    #region Pruning and uninstall

    /// <summary>
    /// Deletes files that the previous manifest listed and the current one no longer lists, but
    /// only when each one's size and SHA-256 still match the old entry. Names are compared without
    /// regard to case. Missing manifests remove nothing, and an unsupported manifest format throws,
    /// which Main turns into code 4.
    /// </summary>
    private static int Prune(string root, string previousManifest)
    {
        logPath = Path.Combine(root, StateDir, "update-helper.log");
        if (!File.Exists(previousManifest))
        {
            Log("prune: no previous manifest");
            return 0;
        }
        Dictionary<string, string[]> previous = ManifestFiles(previousManifest);
        string currentPath = Path.Combine(root, "2byteasr_components.json");
        if (!File.Exists(currentPath))
        {
            Log("prune: current manifest missing, nothing removed");
            return 0;
        }
        Dictionary<string, string[]> current = ManifestFiles(currentPath);
        int removed = 0;
        foreach (KeyValuePair<string, string[]> entry in previous)
        {
            if (current.ContainsKey(entry.Key))
            {
                continue;
            }
            string target;
            try
            {
                // An entry that fails the path checks is skipped, so it is not deleted.
                target = Target(root, entry.Key);
            }
            catch (UpdateFailure)
            {
                continue;
            }
            if (!File.Exists(target))
            {
                continue;
            }
            // A file changed since the old manifest, or one that can't be read, is left in place.
            try
            {
                // Value[0] is the recorded size and Value[1] the hex SHA-256. The size is compared
                // first so most changed files skip the hash.
                if (new FileInfo(target).Length != Convert.ToInt64(entry.Value[0])
                    || !Sha256Equals(target, entry.Value[1]))
                {
                    Log("prune: kept changed file " + entry.Key);
                    continue;
                }
            }
            catch (Exception ex)
            {
                Log("prune: kept unreadable file " + entry.Key + ": " + ex.Message);
                continue;
            }
            try
            {
                File.Delete(target);
                removed++;
                // Folders emptied by the deletion are removed up to, but not including, the root.
                RemoveEmptyParents(root, target);
            }
            catch (Exception ex)
            {
                Log("prune: could not remove " + entry.Key + ": " + ex.Message);
            }
        }
        // The previous manifest has been handled and is no longer needed.
        TryDelete(previousManifest);
        // The previous manifest is deleted even if some files could not be removed; a failure to
        // delete it is ignored.
        Log("prune removed " + removed + " retired program files");
        return 0;
    }

    // Removes only the files the current manifest claims, at the size it records;
    // anything the user put in the folder is left alone. The update state and
    // backup folders are removed too.
    private static int RemoveListed(string root)
    {
        // The log goes to the temp folder because the state folder under the root is deleted at
        // the end of this method.
        logPath = Path.Combine(Path.GetTempPath(), "2byteasr-uninstall-helper.log");
        string manifestPath = Path.Combine(root, "2byteasr_components.json");
        // The helper's own executable may be listed, but a running image cannot be deleted, so it
        // is compared by full path and skipped.
        string me = Path.GetFullPath(Application.ExecutablePath);
        int removed = 0;
        if (File.Exists(manifestPath))
        {
            foreach (KeyValuePair<string, string[]> entry in ManifestFiles(manifestPath))
            {
                string target;
                try
                {
                    target = Target(root, entry.Key);
                }
                catch (UpdateFailure)
                {
                    continue;
                }
                if (string.Equals(target, me, StringComparison.OrdinalIgnoreCase))
                {
                    // The running helper is not removed here.
                    continue;
                }
                if (!File.Exists(target))
                {
                    continue;
                }
                // Only the recorded size is compared here, with no hash check, so a listed file of
                // the same size is removed even if its contents changed.
                if (new FileInfo(target).Length != Convert.ToInt64(entry.Value[0]))
                {
                    continue;
                }
                try
                {
                    File.Delete(target);
                    removed++;
                    RemoveEmptyParents(root, target);
                }
                catch (Exception ex)
                {
                    Log("uninstall: could not remove " + entry.Key + ": " + ex.Message);
                }
            }
        }
        TryDeleteTree(Path.Combine(root, BackupDir));
        TryDeleteTree(Path.Combine(root, StateDir));
        Log("uninstall removed " + removed + " listed program files under " + root);
        return 0;
    }

    /// <summary>
    /// Flattens the manifest into a map from relative path to [size, sha256]. The root must be an
    /// object with the expected schema and a "components" object, where each component holds
    /// "files" rows of the form [path, size, hash]. Protected paths are dropped, and when a path
    /// appears in more than one component the last row wins.
    /// </summary>
    private static Dictionary<string, string[]> ManifestFiles(string path)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Raising the limit lets large manifests deserialize rather than fail the default length
        // check.
        serializer.MaxJsonLength = int.MaxValue;
        Dictionary<string, object> manifest = serializer.DeserializeObject(
            File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
        if (manifest == null || !"2byteasr-components/1".Equals(manifest["schema"]))
        {
            throw new UpdateFailure("component manifest has an unsupported format");
        }
        Dictionary<string, string[]> files = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> components = (Dictionary<string, object>)manifest["components"];
        foreach (KeyValuePair<string, object> entry in components)
        {
            Dictionary<string, object> component = (Dictionary<string, object>)entry.Value;
            foreach (object raw in (IEnumerable)component["files"])
            {
                object[] row = (object[])raw;
                string rel = Convert.ToString(row[0]);
                if (IsProtected(rel))
                {
                    continue;
                }
                files[rel] = new string[] { Convert.ToString(row[1]), Convert.ToString(row[2]) };
            }
        }
        return files;
    }

    /// <summary>
    /// Hashes the whole file and compares the lowercase hex form with the expected text without
    /// regard to case; 32 hash bytes give 64 characters.
    /// </summary>
    private static bool Sha256Equals(string path, string expected)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            StringBuilder builder = new StringBuilder(64);
            foreach (byte b in sha.ComputeHash(stream))
            {
                builder.Append(b.ToString("x2"));
            }
            return string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Walks up from the file's folder, deleting each folder that is empty, and stops at the first
    /// non-empty folder, at any error, or at the root. For example, with root C:\App and file
    /// C:\App\a\b\x.dll it tries C:\App\a\b, then C:\App\a, and never reaches C:\App.
    /// </summary>
    private static void RemoveEmptyParents(string root, string file)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string directory = Path.GetDirectoryName(file);
        while (directory != null && directory.Length > rootFull.Length
            && directory.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.GetFileSystemEntries(directory).Length != 0)
                {
                    break;
                }
                Directory.Delete(directory);
            }
            catch
            {
                break;
            }
            directory = Path.GetDirectoryName(directory);
        }
    }

    #endregion

    #region Plan, paths, processes, disk, messages

    /// <summary>
    /// The first line must be exactly the header with version 1, and every non-empty line is a key
    /// and value split at the first tab. An unknown key, a line with no tab or an empty key, or a
    /// number that fails to parse rejects the whole plan. A key given twice keeps its last value.
    /// </summary>
    private static Plan ReadPlan(string planPath)
    {
        string[] lines = File.ReadAllLines(planPath, Encoding.UTF8);
        if (lines.Length < 2 || lines[0] != "2BYTEASR-UPDATE-PLAN\t1")
        {
            throw new UpdateFailure("unsupported plan header");
        }
        Plan plan = new Plan();
        int listed = 0;
        bool sawEnd = false;
        foreach (string line in lines)
        {
            if (line.Length == 0)
            {
                continue;
            }
            int tab = line.IndexOf('\t');
            if (tab <= 0)
            {
                throw new UpdateFailure("malformed plan line");
            }
            string key = line.Substring(0, tab);
            string value = line.Substring(tab + 1);
            switch (key)
            {
                case "2BYTEASR-UPDATE-PLAN": break;
                // Trailing separators are trimmed, so later prefix checks can append exactly one
                // Path.DirectorySeparatorChar.
                case "install_root": plan.InstallRoot = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar); break;
                // The staging root is trimmed the same way so the inside-install check below
                // compares like with like.
                case "staging_root": plan.StagingRoot = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar); break;
                case "from_version": plan.FromVersion = value; break;
                case "to_version": plan.ToVersion = value; break;
                case "wait_pid": plan.WaitPid = int.Parse(value); break;
                case "restart": plan.Restart = value == "1"; break;
                case "restart_exe": plan.RestartExe = CheckRelative(value); break;
                case "confirm_seconds": plan.ConfirmSeconds = int.Parse(value); break;
                case "wait_pid_seconds": plan.WaitPidSeconds = int.Parse(value); break;
                case "process_wait_seconds": plan.ProcessWaitSeconds = int.Parse(value); break;
                case "reserve_bytes": plan.ReserveBytes = long.Parse(value); break;
                case "log": plan.LogPath = value; break;
                case "result": plan.ResultPath = value; break;
                case "REPLACE": plan.Replace.Add(CheckRelative(value)); listed++; break;
                case "REMOVE": plan.Remove.Add(CheckRelative(value)); listed++; break;
                case "MANIFEST": plan.Manifest = CheckRelative(value); listed++; break;
                // END must hold the count of REPLACE, REMOVE and MANIFEST lines read before it.
                // For example, 3 REPLACE, 1 REMOVE and 1 MANIFEST need "END\t5"; this catches a
                // plan cut short.
                case "END":
                    if (int.Parse(value) != listed)
                    {
                        throw new UpdateFailure("plan is truncated");
                    }
                    sawEnd = true;
                    break;
                default:
                    throw new UpdateFailure("unknown plan key " + key);
            }
        }
        if (!sawEnd || plan.InstallRoot == null || plan.StagingRoot == null)
        {
            throw new UpdateFailure("incomplete plan");
        }
        // The install root must already hold a component manifest, which rejects a plan that names
        // the wrong folder.
        if (!File.Exists(Path.Combine(plan.InstallRoot, "2byteasr_components.json")))
        {
            throw new UpdateFailure("install root has no component manifest: " + plan.InstallRoot);
        }
        // The separator is appended so a sibling like C:\AppStaging is not mistaken for a folder
        // inside C:\App.
        if (plan.StagingRoot.StartsWith(plan.InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateFailure("staging folder must be outside the install folder");
        }
        if (plan.Manifest != null && !string.Equals(plan.Manifest,
            "2byteasr_components.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateFailure("unexpected manifest path");
        }
        if (plan.LogPath == null)
        {
            plan.LogPath = Path.Combine(plan.InstallRoot, StateDir, "update-helper.log");
        }
        // Each target is resolved now, so a path that escapes the root rejects the plan before
        // anything is waited for or touched.
        foreach (string rel in plan.Replace)
        {
            Target(plan.InstallRoot, rel);
        }
        foreach (string rel in plan.Remove)
        {
            Target(plan.InstallRoot, rel);
        }
        return plan;
    }

    /// <summary>
    /// Accepts only forward-slash relative paths. It rejects empty text, a leading slash or
    /// backslash, any colon or backslash, and empty, "." or ".." segments, so "bin//x.dll",
    /// "a/../b" and "bin/" all fail. Protected paths are rejected last.
    /// </summary>
    private static string CheckRelative(string rel)
    {
        if (string.IsNullOrEmpty(rel) || rel.StartsWith("/") || rel.StartsWith("\\")
            || rel.Contains(":") || rel.Contains("\\"))
        {
            throw new UpdateFailure("unsafe path: " + rel);
        }
        foreach (string part in rel.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == "..")
            {
                throw new UpdateFailure("unsafe path: " + rel);
            }
        }
        if (IsProtected(rel))
        {
            throw new UpdateFailure("protected path: " + rel);
        }
        return rel;
    }

    /// <summary>
    /// The state and backup prefixes match anywhere under those folders, but the preserved names
    /// match only at the root.
    /// </summary>
    private static bool IsProtected(string rel)
    {
        string lower = rel.ToLowerInvariant();
        foreach (string keep in Preserved)
        {
            if (lower == keep)
            {
                return true;
            }
        }
        return lower.StartsWith(".update-state/") || lower.StartsWith(".update-backup/");
    }

    /// <summary>
    /// Repeats the relative-path checks, then resolves the full path and requires it to start with
    /// the root plus one separator. Normalizing with GetFullPath means the prefix test sees the
    /// final path, and the separator keeps C:\AppX from matching root C:\App.
    /// </summary>
    private static string Target(string root, string rel)
    {
        CheckRelative(rel);
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateFailure("path escapes install root: " + rel);
        }
        return target;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
        StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Lists processes whose image path lies under the root, each as "name.exe#pid". It skips
    /// itself and id 0, as well as any process it cannot open or whose image name cannot be read,
    /// so processes hidden from this account are not reported.
    /// </summary>
    private static List<string> ProcessesInside(string root)
    {
        List<string> names = new List<string>();
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            if (process.Id == self || process.Id == 0)
            {
                continue;
            }
            IntPtr handle = OpenProcess(0x1000, false, process.Id); // query limited
            if (handle == IntPtr.Zero)
            {
                continue;
            }
            try
            {
                StringBuilder path = new StringBuilder(1024);
                // The size is passed in as the buffer capacity and comes back as the length
                // written.
                int size = path.Capacity;
                if (QueryFullProcessImageName(handle, 0, path, ref size)
                    && path.ToString().StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(Path.GetFileName(path.ToString()) + "#" + process.Id);
                }
            }
            finally
            {
                CloseHandle(handle);
            }
        }
        return names;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong available,
        out ulong total, out ulong free);

    /// <summary>
    /// Returns the bytes available to the calling user on the volume holding the directory, or -1
    /// when the call fails.
    /// </summary>
    private static long FreeBytes(string directory)
    {
        ulong available;
        ulong total;
        ulong free;
        return GetDiskFreeSpaceEx(directory, out available, out total, out free)
            ? (long)available : -1;
    }

    /// <summary>
    /// Writes the status for whoever started the helper as UTF-8 JSON with no byte order mark,
    /// replacing any earlier result. It does nothing without a plan or a result path, and a write
    /// failure is only logged.
    /// </summary>
    private static void WriteResult(Plan plan, string status, string detail)
    {
        if (plan == null || string.IsNullOrEmpty(plan.ResultPath))
        {
            return;
        }
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["schema"] = "2byteasr-update-result/1";
            result["status"] = status;
            result["detail"] = detail;
            result["from_version"] = plan.FromVersion;
            result["to_version"] = plan.ToVersion;
            result["finished_utc"] = DateTime.UtcNow.ToString("o");
            Directory.CreateDirectory(Path.GetDirectoryName(plan.ResultPath));
            File.WriteAllText(plan.ResultPath, serializer.Serialize(result),
                new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Log("cannot write result: " + ex.Message);
        }
    }

    /// <summary>
    /// The message is always logged on one line with newlines flattened to spaces; in interactive
    /// mode the dialog then blocks the calling thread until it is dismissed.
    /// </summary>
    private static void Notify(string message, bool error)
    {
        Log((error ? "error: " : "info: ") + message.Replace("\n", " "));
        if (quiet)
        {
            return;
        }
        MessageBox.Show(message, "兔白字幕更新", MessageBoxButtons.OK,
            error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Each line starts with a local timestamp in round-trip format, and the log's folder is
    /// created on demand.
    /// </summary>
    private static void Log(string message)
    {
        if (string.IsNullOrEmpty(logPath))
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            File.AppendAllText(logPath, "[" + DateTime.Now.ToString("o") + "] " + message
                + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
            // Logging must never turn a recovered failure into a crash.
        }
    }

    /// <summary>
    /// Deletes a file if present and ignores every error, for cleanup whose failure must not change
    /// the outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteTree(string path)
    {
        TryDeleteTree(path, false);
    }

    /// <summary>
    /// With onlyIfEmpty, a folder that still has entries is left alone and the delete is
    /// non-recursive; otherwise the whole tree is removed. All errors are ignored.
    /// </summary>
    private static void TryDeleteTree(string path, bool onlyIfEmpty)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            if (onlyIfEmpty && Directory.GetFileSystemEntries(path).Length != 0)
            {
                return;
            }
            Directory.Delete(path, !onlyIfEmpty);
        }
        catch
        {
        }
    }

    #endregion

    // Owns journal.txt in the update state folder. Every change to program
    // files is appended there before the next one happens, so a crash between
    // steps leaves enough information to roll back. Each record is written and
    // flushed through FileStream. The committed flag is the last thing written.
    private sealed class Journal
    {
        /// <summary>
        /// Path of journal.txt; each Add reopens it, so no handle stays open between steps.
        /// </summary>
        private readonly string path;

        private Journal(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Creates the state and backup folders and overwrites journal.txt with a five-line header:
        /// format tag, TXID, BACKUP, FROM and TO. Only BACKUP is read back, by RollBack and
        /// RecoverJournal.
        /// </summary>
        internal static Journal Create(string path, string txid, string backupRoot,
            string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Directory.CreateDirectory(backupRoot);
            File.WriteAllText(path, "2BYTEASR-UPDATE-JOURNAL\t1\n"
                + "TXID\t" + txid + "\n"
                + "BACKUP\t" + backupRoot + "\n"
                + "FROM\t" + from + "\n"
                + "TO\t" + to + "\n", new UTF8Encoding(false));
            return new Journal(path);
        }

        internal void Add(string kind, string rel)
        {
            // Opening in append mode for each record, with read sharing, lets the file be read
            // while a record is being added.
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.Read))
            {
                byte[] data = new UTF8Encoding(false).GetBytes(kind + "\t" + rel + "\n");
                stream.Write(data, 0, data.Length);
                // Passing true flushes through to disk, not just out of the stream buffer, before
                // the next file operation runs.
                stream.Flush(true);
            }
        }
    }
}
