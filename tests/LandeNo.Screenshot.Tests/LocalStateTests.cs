/*
 * Tests LocalTrial, VisualPreferences and ProductAnalytics against files in a per-test temporary
 * folder. Time comes from Clock, a TimeProvider whose current time the test sets directly.
 * LocalTrial is given both the folder and the clock, so moving Now forward or back is enough to
 * exercise expiry and rollback detection. VisualPreferences finds its file through XDG_DATA_HOME,
 * which the test points at the folder and restores afterwards.
 */
using System.Text.Json;
using LandeNo.Screenshot.App;
using LandeNo.Screenshot.Core;

namespace LandeNo.Screenshot.Tests;

internal sealed class Clock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Settable, so a test can jump time forward or back between calls.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    /// <summary>
    /// Only GetUtcNow is overridden, so the other TimeProvider members keep the base behaviour.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}

public sealed class LocalStateTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("screenshot-tests-").FullName;
    private readonly Clock clock = new(new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero));
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Trial_starts_once_and_expires_after_seven_days()
    {
        var trial = new LocalTrial(folder, clock);
        Assert.Equal(TrialStatus.Available, trial.Check().Status);
        var started = trial.Start();
        // Start returns Active with an end exactly seven days after the start.
        Assert.Equal(new TrialAccess(TrialStatus.Active, clock.Now.AddDays(7)), started);
        clock.Now = clock.Now.AddDays(7);
        // At exactly seven days the trial is already expired, so the end is exclusive, and Start
        // does not begin a new trial.
        Assert.Equal(TrialStatus.Expired, trial.Start().Status);
    }

    [Fact]
    public void Trial_resists_clock_rollback_deleted_files_and_concurrent_use()
    {
        var trial = new LocalTrial(folder, clock);
        trial.Start();
        clock.Now = clock.Now.AddDays(3);
        Assert.Equal(TrialStatus.Active, trial.Check().Status);
        clock.Now = clock.Now.AddDays(-1);
        // Going from day 3 back to day 2, a time earlier than one already seen, reports
        // ClockError.
        Assert.Equal(TrialStatus.ClockError, trial.Check().Status);
        // The checkpoint keeps the original start when the primary file is removed.
        File.Delete(Path.Combine(folder, "trial.json"));
        clock.Now = clock.Now.AddDays(6);
        // On day 8, with trial.json deleted, the status is still Expired.
        Assert.Equal(TrialStatus.Expired, trial.Start().Status);
        // While trial.lock is held with FileShare.None, the check reports Unavailable.
        using (new FileStream(Path.Combine(folder, "trial.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(TrialStatus.Unavailable, trial.Check().Status);
        // Unreadable files block a fresh trial instead of restarting it.
        File.WriteAllText(Path.Combine(folder, "trial.json"), "{");
        File.WriteAllText(Path.Combine(folder, "trial.checkpoint.json"), "{");
        Assert.Equal(TrialStatus.Unavailable, trial.Start().Status);
    }

    [Fact]
    public void Preferences_save_and_load_and_fall_back_to_defaults()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            var chosen = new VisualPreferences("en", "dark", folder, "jpg");
            VisualPreferences.Save(chosen);
            Assert.Equal(chosen, VisualPreferences.Load());
            File.WriteAllText(VisualPreferences.FilePath, JsonSerializer.Serialize(chosen with { Format = "gif" }));
            // An unknown format makes Load return the full defaults rather than keep the other
            // fields.
            Assert.Equal(new VisualPreferences(), VisualPreferences.Load());
            // Save rejects an unknown language or theme, a relative folder and a folder that
            // doesn't exist.
            foreach (var bad in new[] { chosen with { Language = "fr" }, chosen with { Theme = "blue" }, chosen with { SaveDirectory = "relative" }, chosen with { SaveDirectory = Path.Combine(folder, "missing") } })
                Assert.Throws<ArgumentException>(() => VisualPreferences.Save(bad));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void Analytics_records_only_after_consent_and_forgets_on_reset()
    {
        using var analytics = new ProductAnalytics(folder, "1.0", null);
        Assert.Null(analytics.Choice);
        analytics.Record(AnalyticsSignal.application_launch);
        // Before any choice, recording writes nothing.
        Assert.False(File.Exists(Path.Combine(folder, "pending.json")));
        analytics.SetChoice(true);
        analytics.Record(AnalyticsSignal.active_day); analytics.Record(AnalyticsSignal.active_day); analytics.Record(AnalyticsSignal.application_launch);
        var queued = JsonSerializer.Deserialize<List<AnalyticsEvent>>(File.ReadAllText(Path.Combine(folder, "pending.json")))!;
        // The repeated active_day is queued once, and the launch recorded before consent left no
        // trace.
        Assert.Equal(["active_day", "application_launch"], queued.Select(item => item.@event));
        // All queued events share one installation id.
        Assert.Single(queued.Select(item => item.installation_id).Distinct());
        analytics.Disable(true);
        Assert.Null(analytics.Choice);
        // Disable(true) clears the choice and leaves no file in the folder, including the pending
        // queue.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
