/*
 * Checks the arguments, holds a per-session mutex so only one helper runs, and runs the engine
 * with a persist callback that rewrites one JSON log per run. Exit codes are 64 for bad arguments,
 * 3 if busy, 2 on an unexpected error, 1 on failure, 0 on success.
 */
using LandeNo.Uninstall;
using System.Text.Json;

static int Run(string[] args)
{
    if (args.Length != 2 || args[0] != OwnedContract.PlayerId || (args[1] != "KEEP" && args[1] != "DELETE")) return 64;
    var owned = OwnedContract.Player();
    try
    {
        using var instanceLock = new Mutex(false, @"Local\LandeNo.UninstallHelper.Player");
        bool acquired;
        // An abandoned mutex still passes ownership to this process, so it counts as acquired.
        try { acquired = instanceLock.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) return 3;
        WindowsOwnedPlatform.SafePath(owned.LogRoot);
        Directory.CreateDirectory(owned.LogRoot);
        string log = Path.Combine(owned.LogRoot, "transaction-" + Guid.NewGuid().ToString("N") + ".json");
        var result = Engine.Run(new WindowsOwnedPlatform(), owned, args[0], args[1], r =>
        {
            string tmp = log + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));
            // Writing to a temp file and then moving it over the log with overwrite means the log
            // is replaced whole on each persist.
            File.Move(tmp, log, true);
        });
        return result.Success ? 0 : 1;
    }
    catch { return 2; }
}

return Run(args);
