/*
 * Tests small game rules: guard radius steps, order toggling, range checks, name cleaning, recipe
 * materials, water height, the display-name cache, summon outcomes for existing records, and
 * NetworkSession start-up. Most are pure functions checked against worked values. NetworkSession
 * tests count its register and enter callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using R = TrophyGuard.Rules;

namespace TrophyGuard.Tests.Rules;

public class RuleTests
{
    [Fact]
    public void GuardRadiusCycles()
    {
        // Guard cycles 2→5→10→2. Any other radius resets to 2, and a non-Guard order always gives
        // 2.
        Assert.Equal(new[] { 5, 10, 2, 2, 2 }, new[] { R.NextRadius(Order.Guard, 2), R.NextRadius(Order.Guard, 5),
            R.NextRadius(Order.Guard, 10), R.NextRadius(Order.Guard, 7), R.NextRadius(Order.Follow, 5) });
    }

    [Fact]
    public void SharedToggleTakesOverSomeoneElsesFollow()
    {
        // Follow turns into Stay only when the two ids match. With different ids it stays Follow,
        // taking over the other player's follow, and Stay turns into Follow.
        Assert.Equal((Order.Stay, Order.Follow, Order.Follow), (R.SharedToggle(Order.Follow, 1, 1),
            R.SharedToggle(Order.Follow, 2, 1), R.SharedToggle(Order.Stay, 1, 1)));
    }

    [Fact]
    public void WithinIsInclusiveFiniteAndWide()
    {
        // The 3-4-5 triangle lies exactly on the radius and counts as within, also around an
        // offset centre. A zero radius accepts the same point.
        Assert.True(R.Within(3, 4, 0, 0, 5) && R.Within(13, 14, 10, 10, 5) && R.Within(1, 1, 1, 1, 0));
        // The last case squares to about 1e40, past float range, where both sides would become
        // infinity. It is false, so the comparison must not overflow that way.
        Assert.False(R.Within(3, 4.01f, 0, 0, 5) || R.Within(0, 0, 0, 0, -1) || R.Within(float.NaN, 0, 0, 0, 5) || R.Within(1e20f, 0, 0, 0, 9e19f));
    }

    [Fact]
    public void CleanNameKeeps32TextElementsThenTrims()
    {
        string accented = string.Concat(Enumerable.Repeat("e\u0301", 40));
        // The ten '<' are dropped before 32 characters are kept.
        Assert.Equal(new string('a', 32), R.CleanName(new string('<', 10) + new string('a', 40)));
        // Forty "e" plus accent pairs make 80 chars. Keeping 32 text elements keeps 64 chars, with
        // no accent split from its letter.
        Assert.Equal(accented.Substring(0, 64), R.CleanName(accented));
        Assert.Equal("abcd", R.CleanName("a<b>|c\nd\u0007"));
        // The leading space counts toward the 32 before trimming, so 31 letters remain.
        Assert.Equal(new string('a', 31), R.CleanName(" " + new string('a', 40)));
        Assert.Equal("", R.CleanName(null));
    }

    [Fact]
    public void NorthSpeciesNeedTwoIce()
    {
        string M(string species) => string.Join(",", RecipeRules.Materials("Vial", "Trophy", species).Select(p => p.Key + p.Value));
        Assert.Equal("Vial1,Trophy2,SurtlingCore1,FineWood1", M("Boar"));
        Assert.Equal("Vial1,Trophy2,SurtlingCore1,FineWood1,Ice2", M("Greydwarf_Frozen"));
    }

    [Fact]
    public void WaterRootNeedsDepthAndClearance()
    {
        // The root, 28.8, is 30 minus 1.2. Raising the second value to 28.7 fails, as do zero
        // values and a NaN first value.
        Assert.True(Habitat.TryWaterHeight(30f, 28.5f, 1.2f, out float root));
        Assert.Equal(28.8f, root);
        Assert.False(Habitat.TryWaterHeight(30f, 28.7f, 1.2f, out _) || Habitat.TryWaterHeight(30f, 0f, 0f, out _)
            || Habitat.TryWaterHeight(float.NaN, 0f, 1f, out _));
    }

    [Fact]
    public void NameCacheRecomputesOnlyOnChange()
    {
        var cache = new NameCache();
        int calls = 0;
        string L(string s) { calls++; return "L:" + s; }
        // The localiser runs only when the species or the third argument changes. A non-empty
        // custom name is cleaned and returned without calling it.
        Assert.Equal("L:Boar", cache.Get("", "Boar", 1, L));
        cache.Get("", "Boar", 1, L);
        Assert.Equal(1, calls);
        cache.Get("", "Boar", 2, L);
        Assert.Equal(("L:Wolf", 3), (cache.Get("", "Wolf", 2, L), calls));
        Assert.Equal(("Bob", 3), (cache.Get(" <Bob> ", "Wolf", 2, L), calls));
    }
}

public class SummonRuleTests
{
    private static string O(List<GuardianRecord> r, long owner, string n, bool position, long requester = 0) =>
        SummonRules.ExistingOutcome(r, owner, n, position, requester);
    /// <summary>
    /// Each record is alive, with a fresh request id.
    /// </summary>
    private static List<GuardianRecord> Live(int count, long owner = 5) =>
        Enumerable.Range(0, count).Select(_ => new GuardianRecord { Owner = owner, Request = Fx.Id(), Alive = true }).ToList();

    [Fact]
    public void ReplayedRequestIsOkBeforeAnyCheck()
    {
        string n = Fx.Id(), m = Fx.Id();
        var records = Live(9);
        records.Add(new GuardianRecord { Owner = 5, Request = n });
        records.Add(new GuardianRecord { Owner = 5, Requester = 7, Request = m });
        // A replay of the owner's request returns "ok" before the limit and position checks. The
        // requester must match as well: m with requester 0, or n with 7, is not a replay.
        Assert.Equal(("ok", "ok"), (O(records, 5, n, false), O(records, 5, m, false, 7)));
        // Owner 6 has no records and no replay, so the result is null, meaning the summon may go
        // ahead.
        Assert.Equal(("limit", "limit", null), (O(records, 5, m, true), O(records, 5, n, true, 7), O(records, 6, m, true, 7)));
    }

    [Fact]
    public void LimitIsNineLiveGuardiansOfTheOwner()
    {
        // Eight live guardians of owner 5 pass; owner 6's records and a dead one do not count. A
        // ninth live guardian reaches the limit.
        var records = Live(8).Concat(Live(3, 6)).Append(new GuardianRecord { Owner = 5, Request = Fx.Id() }).ToList();
        Assert.Null(O(records, 5, Fx.Id(), true));
        records.AddRange(Live(1));
        Assert.Equal("limit", O(records, 5, Fx.Id(), true));
    }

    [Fact]
    public void PositionIsCheckedBeforeLimit()
    {
        // With the position refused, "position" is returned whether there are 9 guardians or none.
        Assert.Equal(("position", "position"), (O(Live(9), 5, Fx.Id(), false), O(Live(0), 5, Fx.Id(), false)));
    }
}

public class NetworkSessionTests
{
    private int registered, entered;
    private readonly object a = new object(), b = new object();
    private readonly NetworkSession<object> s = new NetworkSession<object>();
    /// <summary>
    /// Each test class instance gets a new session, and the counters count its register and enter
    /// callbacks.
    /// </summary>
    private bool Start(object t, long? world, bool connected = true) =>
        s.Start(t, world, connected, _ => registered++, _ => entered++);

    [Fact]
    public void RegistersOncePerTransport()
    {
        Start(a, 1); Start(a, 1);
        Assert.Equal(1, registered);
        Start(b, 1);
        Assert.Equal(2, registered);
    }

    [Fact]
    public void EntersOncePerWorldAndNeedsEveryInput()
    {
        Assert.True(Start(a, 1) && Start(a, 1));
        Assert.Equal(1, entered);
        Start(a, 2);
        Assert.Equal((2, true), (entered, s.Ready));
        // A null transport, a missing world or a lost connection each return false and clear
        // Ready.
        Assert.False(Start(null, 2) || s.Ready || Start(a, null) || Start(a, 2, false) || s.Ready);
    }

    [Fact]
    public void WorldEntryIsRetriedAfterAThrow()
    {
        Assert.Throws<InvalidOperationException>(() => s.Start(a, 1, true, _ => { }, _ => throw new InvalidOperationException()));
        Assert.False(s.Ready);
        Assert.True(Start(a, 1) && s.Ready);
        // The throwing call registered a, so the retry only enters the world. registered stays 0
        // because that first callback did not count.
        Assert.Equal((0, 1), (registered, entered));
    }
}
