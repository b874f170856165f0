/*
 * Tests for the plug-in's boar command wheel, boar commands and favourite boar, run against the
 * in-code world with simulated input. Tap opens the wheel with B, Point moves the mouse onto a
 * slot and Click presses and steps the engine; Choose chains the three. Private plug-in fields,
 * keys and methods are reached by reflection through the base class's Get, Call and PluginType.
 * Tests that change a setting or the command scope restore it in a finally block, so later tests
 * start from the defaults.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using Valheim.UI;
using Xunit;

/// <summary>C1–C6: the command wheel, the boar commands and the favourite boar.</summary>
public sealed class CommandTests : GameTest
{
    /// <summary>
    /// Slot indices in wheel order, matching the element names asserted in C1; Empty is the unnamed
    /// eighth slot.
    /// </summary>
    private const int Follow = 0, Wait = 1, Recall = 2, Roam = 3, Eject = 4, FavouriteOnly = 5, AllBoars = 6, Empty = 7;
    /// <summary>
    /// The 42 and 7 are Boot's default world UID and player ID, just as 42 and "Tester" in
    /// ByNameKey are its world and player name.
    /// </summary>
    private const string IdKey = "RideableBoars.Favourite.42.7";
    private static readonly Vector3 Home = new Vector3(100f, 0f, 0f);

    public CommandTests(GameFixture game) : base(game)
    {
        // The player is moved to Home, and one step runs before each test begins.
        Player.transform.position = Home;
        Engine.Step();
    }

    /// <summary>
    /// The radial menu and its centre info are private fields, so they are read by reflection;
    /// Centre is the title in the middle of the wheel, which C1 sees change from "Boar Commands" to
    /// the name of the hovered slot.
    /// </summary>
    private static RadialBase Radial => (RadialBase)typeof(Hud).GetField("m_radialMenu", All).GetValue(Hud.instance);
    private static string Centre => ((ElementInfo)typeof(RadialBase).GetField("m_elementInfo", All).GetValue(Radial)).Title;
    /// <summary>
    /// True only when the open wheel is the plug-in's own _commandRadial, not just any radial
    /// config.
    /// </summary>
    private bool WheelOpen => Radial.Active && ReferenceEquals(Radial.CurrentConfig, Get(Game.Plugin, "_commandRadial"));
    private int OwnerKey => (int)Get(PluginType, "FavouriteOwnerKey");
    private int StateKey => (int)Get(PluginType, "FavouriteMountStateKey");
    private static string ByNameKey => "RideableBoars.Favourite.ByName.42." + B64("Tester");
    private static Minimap.PinData Pin => Minimap.instance.m_pins.Single(p => p.m_name.StartsWith("Favourite Boar"));
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    private static GameObject Following(Character boar) => boar.GetComponent<MonsterAI>().GetFollowTarget();
    /// <summary>
    /// Experience is a float kept on the boar's ZDO under the plug-in's key.
    /// </summary>
    private float Xp(Character boar) => Zdo(boar).GetFloat((int)Get(PluginType, "BoarExperienceKey"));

    /// <summary>Points the mouse at a slot of an eight-slot wheel: slot i lies i × 45° clockwise from the top.</summary>
    private static void Point(int slot)
    {
        // Positions are on a circle of radius 200 around (960, 540), the point C1 uses for
        // "nothing hovered". For slot 2 the angle is π/2, so sin = 1 and cos = 0 and the mouse
        // goes to (1160, 540); for slot 4 the angle is π and it goes to (960, 340).
        double angle = slot * Math.PI / 4;
        Input.SetMousePosition(new Vector3(960f + 200f * (float)Math.Sin(angle), 540f + 200f * (float)Math.Cos(angle), 0f));
    }

    private static void Click()
    {
        Input.ClickMouse(0);
        Engine.Step();
    }

    private static void Choose(int slot)
    {
        // Choose assumes the wheel is closed: B toggles it, and C1 shows a second B closing it.
        Tap(KeyCode.B);
        Point(slot);
        Click();
    }

    /// <summary>A new boar as the only favourite: the previous one's record (and its position) is forgotten first.</summary>
    private Character Favourite(Vector3 at, bool saddled = false, string name = null)
    {
        Character boar = Boar(at, true, saddled);
        if (name != null) boar.GetComponent<Tameable>().SetText(name);
        // The old record is forgotten before the new boar is set, so it cannot take over the old
        // boar's stored position or name.
        Call("ForgetFavourite");
        Call("SetFavouriteForTesting", boar);
        return boar;
    }

    [Fact]
    public void C1_BOpensTheWheelAMouseChoiceRunsAndClosesItAndTheGamesWheelLeadsToIt()
    {
        // With the mouse at the centre no slot is hovered, so Centre shows the wheel's title.
        Input.SetMousePosition(new Vector3(960f, 540f, 0f));
        Tap(KeyCode.B);
        Assert.True(WheelOpen);
        Assert.Equal(new[] { "Follow", "Wait", "Recall", "Roam freely", "Eject other rider", "Favourite boar only", "All tamed boars", "" }, Radial.Elements.Select(e => e.Name));
        Assert.Equal("Boar Commands", Centre);
        Point(Wait);
        Engine.Step();
        Assert.Equal("Wait", Centre);
        // Clicking the empty slot runs nothing and leaves the wheel open.
        Point(Empty);
        Click();
        Assert.True(WheelOpen);
        Tap(KeyCode.Escape);
        Assert.False(Radial.Active);
        Tap(KeyCode.B);
        Assert.True(WheelOpen);
        Tap(KeyCode.B);
        Assert.False(Radial.Active);

        Choose(FavouriteOnly);
        Assert.False(Radial.Active);
        Assert.Equal("Commands now target the favourite boar only", Messages.Last());

        // A fresh game wheel gets a single "Boar Commands" entry added by the plug-in. Clicking it
        // at the top position swaps in the plug-in's eight-slot wheel.
        Radial.Open(ScriptableObject.CreateInstance<ValheimRadialConfig>());
        Assert.Equal("Boar Commands", Assert.Single(Radial.Elements).Name);
        Point(Follow);
        Click();
        Assert.True(WheelOpen);
        Assert.Equal(8, Radial.Elements.Count);
        Tap(KeyCode.Escape);
        Assert.False(Radial.Active);
    }

    [Fact]
    public void C2_FollowBringsTheFavouriteTellsOtherFollowersToWaitAndGivesCommandXp()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 10f));
        Character other = Boar(Home + new Vector3(5f, 0f, 0f));
        // The second boar is made to follow first, so the test can see Follow tell it to wait.
        other.GetComponent<Tameable>().Command(Player);
        Choose(Follow);
        Assert.Equal("The boar is following you.", Messages.Last());
        Assert.Same(Player.gameObject, Following(boar));
        Assert.Null(Following(other));
        Assert.True(Xp(boar) > 0f);
        // The follower is moved by hand, and 3 s later it must still be within 0.5 of that spot
        // while the favourite has closed to within 3.5 of the player.
        Vector3 aside = Home + new Vector3(8f, 0f, 0f);
        other.transform.position = aside;
        Engine.RunSeconds(3f);
        Assert.InRange(Vector3.Distance(boar.transform.position, Player.transform.position), 0f, 3.5f);
        Assert.InRange(Vector3.Distance(aside, other.transform.position), 0f, 0.5f);
    }

    [Fact]
    public void FollowPastFollowRangeAndRecallPastRecallRangeAreRefused()
    {
        // At 20 away Follow is refused. Recall is then tried with its range lowered to 10 and
        // refused, and succeeds once the range is back at 200.
        Character boar = Favourite(Home + new Vector3(0f, 0f, 20f));
        Choose(Follow);
        Assert.Equal("The boar is too far away to follow", Messages.Last());
        Setting<float>("RecallRange").Value = 10f;
        try
        {
            Choose(Recall);
        }
        finally
        {
            Setting<float>("RecallRange").Value = 200f;
        }
        Assert.Equal("The boar is too far away.", Messages.Last());
        Assert.Null(Following(boar));
        Choose(Recall);
        Assert.Equal("The boar was recalled.", Messages.Last());
        Assert.Same(Player.gameObject, Following(boar));
    }

    [Fact]
    public void AWaitingBoarStaysWherePutUnlessAlertedAndARoamingOneRoamsFromWhereItStands()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 10f));
        MonsterAI ai = boar.GetComponent<MonsterAI>();
        Vector3 moved = Home + new Vector3(0f, 0f, 14f);
        Choose(Wait);
        Assert.Equal("The boar is waiting.", Messages.Last());
        // A waiting boar moved by hand stays exactly where it was put.
        boar.transform.position = moved;
        Engine.RunSeconds(1f);
        Assert.Equal(moved, boar.transform.position);
        // Half a second of alert lets the game's AI move it off z = 14.
        ai.SetAlerted(true);
        Engine.RunSeconds(0.5f);
        ai.SetAlerted(false);
        Assert.True(boar.transform.position.z < 13f, "an alerted boar is left to the game's AI");

        Choose(Roam);
        Assert.Equal("The boar is roaming freely again", Messages.Last());
        Assert.Equal(boar.transform.position, ai.GetPatrolPoint());
        boar.transform.position = moved;
        Engine.RunSeconds(1f);
        Assert.InRange(Vector3.Distance(moved, boar.transform.position), 0f, 0.5f);
        Assert.Equal(boar.transform.position, ai.GetPatrolPoint());
    }

    [Fact]
    public void CommandXpComesOncePerThirtySecondsForEachBoar()
    {
        // Trace of the XP rule: the first Wait gives `once`, and an immediate second Wait gives
        // nothing. The second boar, on its first command, gets its own `once`. After 30 s the
        // first boar earns again, for 2 × once.
        Character first = Favourite(Home + new Vector3(0f, 0f, 5f));
        Character second = Boar(Home + new Vector3(5f, 0f, 0f));
        Choose(Wait);
        float once = Xp(first);
        Assert.True(once > 0f);
        Choose(Wait);
        Assert.Equal(once, Xp(first));
        Call("SetFavouriteForTesting", second);
        Choose(Wait);
        Assert.Equal(once, Xp(second));
        Engine.RunSeconds(30f);
        Call("SetFavouriteForTesting", first);
        Choose(Wait);
        Assert.Equal(2f * once, Xp(first));
    }

    [Fact]
    public void C3_RecallMovesAnUnloadedFavouritesZdoBehindThePlayerOntoTheGround()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 10f));
        ZDO zdo = Zdo(boar);
        // At 150 away the boar is out of the loaded area and its object is destroyed; Unity's
        // destroyed-object test makes Assert.False(boar) pass.
        Player.transform.position = Home + new Vector3(0f, 2f, 150f);
        Engine.Step();
        Assert.False(boar);
        Choose(Recall);
        Assert.Equal("The boar was recalled.", Messages.Last());
        Transform player = Player.transform;
        // The expected spot is 3 behind and 1.5 to the right of the player, at the height 0.2 the
        // plug-in uses in this world.
        Vector3 expected = player.position - player.forward * 3f + player.right * 1.5f;
        Assert.Equal(new Vector3(expected.x, 0.2f, expected.z), zdo.GetPosition());
        Engine.Step();
        Assert.NotNull(ZNetScene.instance.FindInstance(zdo.m_uid));
    }

    [Fact]
    public void AGoneFavouriteIsFoundByItsNameBeforeABoarOfItsOwner()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 10f), name: "Grunt");
        boar.GetComponent<ZNetView>().Destroy();
        Player.transform.position = Home + new Vector3(0f, 0f, -90f);
        // The named ZDO has owner 0 and lies 150 from the player, while the owned one is named
        // "Other". Recall picks the name and lands it about √(3² + 1.5²) ≈ 3.35 from the player,
        // inside 3–3.5, and leaves the owned one untouched.
        ZDO named = Stored(Home + new Vector3(0f, 0f, 60f), "Grunt", 0L);
        ZDO owned = Stored(Home + new Vector3(5f, 0f, 10f), "Other", Player.GetPlayerID());
        Choose(Recall);
        Assert.Equal("The boar was recalled.", Messages.Last());
        Assert.InRange(Vector3.Distance(named.GetPosition(), Player.transform.position), 3f, 3.5f);
        Assert.Equal(Home + new Vector3(5f, 0f, 10f), owned.GetPosition());
    }

    private ZDO Stored(Vector3 at, string name, long owner)
    {
        // A bare ZDO with no game object behind it, marked tamed, named and given an owner under
        // the plug-in's key.
        ZDO zdo = TrackZdo(ZDOMan.instance.CreateNewZDO(at, "Boar".GetStableHashCode()));
        zdo.Set(ZDOVars.s_tamed, true);
        zdo.Set(ZDOVars.s_tamedName, name);
        zdo.Set(OwnerKey, owner);
        return zdo;
    }

    [Fact]
    public void C4_WithAllTamedBoarsInScopeMovementCommandsGoToEveryLoadedTamedBoarInRange()
    {
        // The favourite at 30 is out of range and the near boar is wild, so the first Follow in
        // all-boars scope finds none. Once two tamed boars spawn within 5, Follow reaches both of
        // them.
        Character far = Favourite(Home + new Vector3(0f, 0f, 30f));
        Character wild = Boar(Home + new Vector3(-5f, 0f, 0f), tamed: false);
        try
        {
            Choose(AllBoars);
            Assert.Equal("Commands now target all loaded tamed boars", Messages.Last());
            Choose(Follow);
            Assert.Equal("No loaded tamed boars found", Messages.Last());
            Character[] near = { Boar(Home + new Vector3(0f, 0f, 5f)), Boar(Home + new Vector3(5f, 0f, 0f)) };
            Choose(Follow);
            Assert.Equal("The boar is following you.", Messages.Last());
            Assert.All(near, b => Assert.Same(Player.gameObject, Following(b)));
            Assert.Null(Following(far));
            Assert.Null(Following(wild));
            Choose(FavouriteOnly);
            Assert.Equal("Commands now target the favourite boar only", Messages.Last());
            // Switching back to favourite-only also clears the follow on the near boars.
            Assert.All(near, b => Assert.Null(Following(b)));
        }
        finally
        {
            // The scope is a plug-in field, so it is reset directly even if an assert fails.
            PluginType.GetField("_commandAllTamedBoars", All).SetValue(Game.Plugin, false);
        }
    }

    [Fact]
    public void C5_TheOwnerEjectsAnotherPlayerRidingTheirBoar()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 3f), saddled: true);
        // Session 2002 and player ID 8 make the rider a different peer and player from the local
        // 1001 and 7.
        Player rider = StandInWorld.SpawnPlayer("Rider", 8L, 2002L, Home + new Vector3(1f, 0f, 3f));
        Track(rider.gameObject);
        Sadle saddle = boar.GetComponent<Tameable>().m_saddle;
        saddle.Interact(rider, false, false);
        Assert.Same(saddle, rider.GetDoodadController());
        Choose(Eject);
        Assert.Equal("The other rider is being ejected.", Messages.Last());
        // The ejection takes effect only on the next step; until then the rider is still attached.
        Assert.Same(saddle, rider.GetDoodadController());
        Engine.Step();
        Assert.Null(rider.GetDoodadController());
        Assert.False(rider.IsAttached());
        Assert.Equal("The owner ejected you from the boar.", Messages.Last());
    }

    [Fact]
    public void EjectIsRefusedWithNoOtherRiderAndForAnotherOwnersBoar()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 3f), saddled: true);
        Choose(Eject);
        Assert.Equal("No other rider is using your boar.", Messages.Last());
        // The player's own ride does not count as another rider.
        Ride(boar);
        Choose(Eject);
        Assert.Equal("No other rider is using your boar.", Messages.Last());
        // Setting the owner key to 99 makes the boar someone else's, so Eject is refused and the
        // player stays mounted.
        Zdo(boar).Set(OwnerKey, 99L);
        Choose(Eject);
        Assert.Equal("This boar does not belong to you.", Messages.Last());
        Assert.True(Player.IsAttached());
    }

    [Fact]
    public void C6_TheBoarLastRiddenIsSavedAsFavouriteAndPinnedOnTheMapFollowingIt()
    {
        Character boar = Boar(Home + new Vector3(0f, 0f, 2f), saddled: true);
        Call("ForgetFavourite");
        Ride(boar);
        PlayerPrefs.Reload();
        string record = PlayerPrefs.GetString(IdKey, string.Empty);
        string[] fields = record.Split('|');
        string id = boar.GetZDOID().UserID + "|" + boar.GetZDOID().ID;
        Assert.Equal(id + "|" + id + "|" + B64("Boar – Level 1") + "|100|0|2", string.Join("|", fields.Take(8)));
        Assert.InRange(new DateTime(long.Parse(fields[8]), DateTimeKind.Utc), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal(new[] { "42", "0" }, fields.Skip(9));
        Assert.Equal(record, PlayerPrefs.GetString(ByNameKey, string.Empty));
        Assert.Equal(record, Zdo(Player).GetString(StateKey));

        // The pin appears within a second; after the boar is moved it follows within 1.1 s.
        Engine.RunSeconds(1f);
        Assert.Equal("Favourite Boar: Boar – Level 1", Pin.m_name);
        Assert.Equal(64, Pin.m_icon.texture.width);
        boar.transform.position = Home + new Vector3(20f, 0f, 2f);
        Engine.RunSeconds(1.1f);
        Assert.Equal(boar.transform.position, Pin.m_pos);
    }

    [Fact]
    public void TheFavouriteIsRestoredAfterARestart()
    {
        string dir = NewDir();
        // Two host runs share one directory, so the second run must restore the favourite that the
        // first run's console command saved.
        Assert.Contains("Favourite boar set to Boar – Level 1.", RunHost(dir, "rbboar favourite\n"));
        string output = RunHost(dir, string.Empty);
        Assert.Contains("Favourite mount restored from local player ID storage", output);
        Assert.Contains("name=Boar – Level 1", output);
        Assert.Contains("Favourite map pin created", output);
    }

    /// <summary>
    /// An 11-field record whose ZDOID and position come from `id` (position `id`, 0, 0), with the
    /// given ticks and world and an alive flag of 0.
    /// </summary>
    private static string Record(string name, int id, long ticks, long world) => $"555|{id}|555|{id}|{B64(name)}|{id}|0|0|{ticks}|{world}|0";

    [Fact]
    public void OnLoadingTheNewestRecordOfThisWorldWinsAndAnotherWorldsIsIgnored()
    {
        int restored = LogCount("Favourite mount restored from character-name fallback storage");
        // The three sources carry ticks 100, 300 and 900, but the 900 one is for world 43 and is
        // ignored. So the by-name record (300) wins, with its pin at (2, 0, 0). Clearing
        // _favouritePreferenceKey makes the plug-in load the favourite again.
        PlayerPrefs.SetString(IdKey, Record("Old", 1, 100L, 42L));
        PlayerPrefs.SetString(ByNameKey, Record("Newest", 2, 300L, 42L));
        Zdo(Player).Set(StateKey, Record("Elsewhere", 3, 900L, 43L));
        PluginType.GetField("_favouritePreferenceKey", All).SetValue(Game.Plugin, null);
        Engine.RunSeconds(1.1f);
        Assert.Equal(restored + 1, LogCount("Favourite mount restored from character-name fallback storage"));
        Assert.Equal("Favourite Boar: Newest", Pin.m_name);
        Assert.Equal(new Vector3(2f, 0f, 0f), Pin.m_pos);
        string[] saved = Zdo(Player).GetString(StateKey).Split('|');
        // The winner is written back to the player's ZDO for world 42.
        Assert.Equal(new[] { "555", "2", B64("Newest"), "42" }, new[] { saved[0], saved[1], saved[4], saved[9] });
    }

    [Fact]
    public void AFavouriteThatDiesIsPinnedAsDeadAndMovementCommandsSaySo()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 5f));
        Engine.RunSeconds(1.1f);
        Assert.Equal("Favourite Boar: Boar – Level 1", Pin.m_name);
        // 1000 damage kills a boar with 10 health.
        boar.Damage(new HitData { m_damage = 1000f });
        Engine.RunSeconds(1.1f);
        Assert.Equal("Favourite Boar died: Boar – Level 1", Pin.m_name);
        Assert.EndsWith("|1", PlayerPrefs.GetString(IdKey, string.Empty));
        Choose(Follow);
        Assert.Equal("Your favourite boar has died.", Messages.Last());
    }

    [Fact]
    public void TheFavouriteRegainsAPointASecondForItsOwnerButNotInCombat()
    {
        Character boar = Favourite(Home + new Vector3(0f, 0f, 5f));
        MonsterAI ai = boar.GetComponent<MonsterAI>();
        // 8 damage leaves 2 health. Over 3 s about one point a second comes back, with ±0.5
        // allowed for frame timing. After that, having a target, being in an attack or having
        // another owner each stop the regain for 2 s.
        boar.Damage(new HitData { m_damage = 8f });
        float hurt = boar.GetHealth();
        Engine.RunSeconds(3f);
        Assert.InRange(boar.GetHealth() - hurt, 2.5f, 3.5f);
        float health = boar.GetHealth();
        ai.SetTarget(Player);
        Engine.RunSeconds(2f);
        ai.SetTarget(null);
        boar.m_inAttack = true;
        Engine.RunSeconds(2f);
        boar.m_inAttack = false;
        Zdo(boar).Set(OwnerKey, 99L);
        Engine.RunSeconds(2f);
        Assert.Equal(health, boar.GetHealth());
    }
}
