/*
 * Tests LicenseState.Evaluate, which takes an optional key check, the trial start day and today.
 * It returns a mode, the days left, the check it used, a Summary text and CanCapture. With no
 * valid key, a 14-day trial runs from the start day. A Valid key gives Licensed, counted to its
 * expiry day.
 */
using LorroNia.Licensing;

namespace LorroNia.Tests;

public class LicenseStateTests
{
    static readonly DateOnly Start = new(2026, 12, 1);

    [Theory]
    [InlineData(0, 14, "Free trial: 14 days left")]
    [InlineData(13, 1, "Free trial: last day")]
    public void The_trial_counts_today_among_the_days_left(int daysUsed, int left, string summary)
    {
        // Today counts as a day left: on day 0 that makes 14, and on day 13 it makes 1, which the
        // summary calls the last day.
        var state = LicenseState.Evaluate(null, Start, Start.AddDays(daysUsed));

        Assert.Equal(LicenseMode.Trial, state.Mode);
        Assert.Equal(left, state.DaysLeft);
        Assert.Equal(summary, state.Summary);
        Assert.True(state.CanCapture);
    }

    [Fact]
    public void From_the_fourteenth_day_the_trial_is_Locked()
    {
        // Day 14 after the start is the first locked day, with 0 days left and no key check kept.
        var state = LicenseState.Evaluate(null, Start, Start.AddDays(14));

        Assert.Equal(new LicenseState(LicenseMode.Locked, 0, null), state);
        Assert.False(state.CanCapture);
        Assert.Equal("Your free trial has ended", state.Summary);
    }

    [Fact]
    public void A_start_in_the_future_gives_the_full_trial_not_more()
    {
        // With the start 30 days ahead of today, the count is capped at 14 rather than 44.
        Assert.Equal(14, LicenseState.Evaluate(null, Start.AddDays(30), Start).DaysLeft);
    }

    [Fact]
    public void A_valid_key_gives_Licensed_with_the_days_to_its_expiry_counting_that_day()
    {
        var key = new LicenseCheck(LicenseStatus.Valid, Start, new(2026, 12, 31));

        // Counting both 30 Dec and 31 Dec gives 2; the trial start, 100 days back, plays no part.
        var state = LicenseState.Evaluate(key, Start.AddDays(-100), new(2026, 12, 30));

        Assert.Equal(new LicenseState(LicenseMode.Licensed, 2, key), state);
        Assert.Equal("Licensed until 31 Dec 2026", state.Summary);
    }

    [Fact]
    public void An_expired_key_leaves_the_trial_rules_in_force()
    {
        var key = new LicenseCheck(LicenseStatus.Expired, Start, new(2026, 11, 30));

        var trial = LicenseState.Evaluate(key, Start, Start.AddDays(3));
        // Day 20 is past the 14-day trial, and the summary then names the key's expiry instead of
        // the trial.
        var locked = LicenseState.Evaluate(key, Start, Start.AddDays(20));

        Assert.Equal(LicenseMode.Trial, trial.Mode);
        Assert.Equal(LicenseMode.Locked, locked.Mode);
        Assert.Equal("Your license expired on 30 Nov 2026", locked.Summary);
    }
}
