/*
 * Holds an update plan as plain fields (install and staging roots, versions, files to replace or
 * remove, second-based timeouts, restart settings, output paths), plus an exception type that
 * carries only a message.
 */
using System;
using System.Collections.Generic;

internal sealed class UpdateFailure : Exception {
    internal UpdateFailure(string message) : base(message) {}
}

internal sealed class Plan {
    internal string InstallRoot;
    internal string StagingRoot;
    internal string FromVersion = "";
    internal string ToVersion = "";
    internal readonly List<string> Replace = new List<string>();
    internal readonly List<string> Remove = new List<string>();
    internal int ConfirmSeconds = 120;
    internal int WaitPid;
    internal int WaitPidSeconds = 180;
    internal int ProcessWaitSeconds = 60;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes; the long literals keep the product from overflowing int
    /// arithmetic.
    /// </summary>
    internal long ReserveBytes = 64L * 1024L * 1024L;
    internal bool Restart;
    internal string RestartExe = "fensaDexASR.exe";
    internal string LogPath;
    internal string ResultPath;
    internal string Manifest;
}
