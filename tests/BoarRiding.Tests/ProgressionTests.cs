/*
 * Tests for boar progression. They check stored levels and experience, level-based health,
 * experience from riding, fighting, taking damage and commands, and the "rbboar" and "spawn"
 * console commands, both in-process and through the host program. They also check that a mounted
 * boar travels through a teleport with its rider. Progress is read straight from the boar's ZDO
 * under hashed keys, and private plug-in methods such as AwardBoarExperience are called by
 * reflection. Settings and the riding skill are changed only inside With and WithRidingSkill,
 * which restore them even when an assertion throws.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

/// <summary>D1–D4: boar levels, experience, console commands and mounted portal travel.</summary>
public sealed class ProgressionTests : GameTest
{
    /// <summary>
    /// ZDO keys are the stable hashes of these names, matching how the values are read back from
    /// the boar's ZDO.
    /// </summary>
    private static readonly int LevelKey = "RideableBoars_Level".GetStableHashCode();
    private static readonly int XpKey = "RideableBoars_Experience".GetStableHashCode();
    private static readonly int BaseHealthKey = "RideableBoars_BaseHealth".GetStableHashCode();
    public ProgressionTests(GameFixture game) : base(game) { }

    private static int Level(Character boar) => Zdo(boar).GetInt(LevelKey);
    private static float Xp(Character boar) => Zdo(boar).GetFloat(XpKey);

    /// <summary>All experience a boar has earned: the cost of the levels it reached plus what is banked.</summary>
    private static float Earned(Character boar)
    {
        float total = Xp(boar);
        // Level n costs 25 × 1.1^(n−1): 25 to reach level 2, 27.5 for level 3, 30.25 for level 4.
        // A level-3 boar with 7.5 banked has earned 25 + 27.5 + 7.5 = 60.
        for (int level = 1; level < Level(boar); level++) total += 25f * Mathf.Pow(1.1f, level - 1);
        return total;
    }

    /// <summary>Moves the player 3 m behind the spot and spawns a boar there.</summary>
    private Character At(float x, float z, bool tamed = true, bool saddled = false)
    {
        // The player stands 3 m to the south, within reach, so saddling and mounting from the
        // helpers work.
        Player.transform.position = new Vector3(x, 0f, z - 3f);
        return Boar(new Vector3(x, 0f, z), tamed, saddled);
    }

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"{expected} != {actual}");
    private void Award(Character boar, float xp) => Call("AwardBoarExperience", boar, xp);
    private float Bonus(Character boar, int level) => (float)Call("GetBoarHealthBonus", boar, level);

    private static void Hit(Character target, float damage, Character attacker = null)
    {
        var hit = new HitData { m_damage = damage };
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    private static string[] Run(string command)
    {
        Printed.Clear();
        global::Console.instance.TryRunCommand(command);
        return Printed.ToArray();
    }

    /// <summary>
    /// The old value is put back in finally, so a failing assertion cannot leak the setting into
    /// later tests sharing the fixture.
    /// </summary>
    private void With<T>(string setting, T value, Action body)
    {
        ConfigEntry<T> entry = Setting<T>(setting);
        T kept = entry.Value;
        entry.Value = value;
        try { body(); }
        finally { entry.Value = kept; }
    }

    private void WithRidingSkill(float level, Action body)
    {
        // The skill factor is a 0–1 fraction, so multiplying by 100 recovers the level to restore
        // afterwards.
        float kept = Player.GetSkillFactor(Skills.SkillType.Riding) * 100f;
        Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, level);
        try { body(); }
        finally { Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, kept); }
    }

    [Fact]
    public void EveryBoarGetsALevelItsBaseHealthOnceAndTheLevelInItsName()
    {
        Character tamed = At(-100f, -100f);
        Assert.Equal(1, Level(tamed));
        // The unmodified maximum health is stored once under BaseHealthKey, and later level
        // changes are computed from it rather than from already-boosted health.
        Assert.Equal(10f, Zdo(tamed).GetFloat(BaseHealthKey));
        Assert.Equal(10f, tamed.GetMaxHealth());
        Assert.Equal("Boar – Level 1", tamed.GetHoverName());

        // A level written elsewhere (another peer, a save) is applied within the next 2 s to the stored base.
        Zdo(tamed).Set(LevelKey, 6);
        Engine.RunSeconds(2.1f);
        // Level 6 at one star: levels 2–5 add 1 each and level 6 adds 1.5, so 10 + 4 + 1.5 = 15.5.
        Assert.Equal(15.5f, tamed.GetMaxHealth());
        Assert.Equal(10f, Zdo(tamed).GetFloat(BaseHealthKey));
        With("ShowBoarLevel", false, () => Assert.Equal("Boar", tamed.GetHoverName()));

        // A wild boar rolls: each further level comes with the configured chance, up to the maximum.
        With("WildBoarNextLevelChance", 0.8f, () =>
        {
            // Replays the roll with the same seed: each draw below 0.8 adds a level, stopping at
            // the first failure or at 50. The assertion holds only if the engine's random seeded
            // with 11 yields the same draws.
            var replay = new System.Random(11);
            int expected = 1;
            while (expected < 50 && replay.NextDouble() < 0.8) expected++;
            UnityEngine.Random.InitState(11);
            Character wild = Boar(new Vector3(-96f, 0f, -100f), tamed: false);
            Assert.True(expected > 1);
            Assert.Equal(expected, Level(wild));
            // The wild boar's health is its base of 10 plus the same bonus the plug-in reports for
            // the rolled level.
            Assert.Equal(10f + Bonus(wild, expected), wild.GetMaxHealth());
        });
    }

    [Fact]
    public void RidingFightingAndSurvivingEarnExperienceAndALevelUpShows()
    {
        Character boar = At(-100f, -120f, saddled: true);
        boar.GetComponent<Tameable>().SetText("Tusk");
        WithRidingSkill(0f, () =>
        {
            Ride(boar);
            Input.Press(KeyCode.W);
            // Holds W for 61 s in half-second steps so the boar moves steadily and both distance
            // and time experience accrue.
            Engine.RunSeconds(61f, 0.5f);
            Input.Release(KeyCode.W);
            Engine.Step();
            // About 242 m in 60.5 s of moving: nine 25 m units (4 each) and one minute (5), at rate 1.25.
            Assert.Equal(51.25f, Earned(boar), 3);
            Assert.Equal(2, Level(boar));
            // Levelling to 2 raises maximum health to 11 and fills current health to match.
            Assert.Equal(11f, boar.GetMaxHealth());
            Assert.Equal(11f, boar.GetHealth());
            Assert.Contains("Tusk - reached Level 2", Messages);
            // A level-up also spawns this effect as a child of the boar.
            Assert.Contains(boar.GetComponentsInChildren<Transform>(), t => t.name == "vfx_creature_soothed(Clone)");

            Character prey = Boar(boar.transform.position + new Vector3(3f, 0f, 0f), tamed: false);
            prey.SetLevel(2);
            Hit(prey, 1000f, boar);
            Assert.True(prey.IsDead());
            // 1000 damage × 0.1 plus the kill (20 × two stars), at rate 1.25.
            Assert.Equal(51.25f + 175f, Earned(boar), 3);

            Hit(boar, 5f);
            // Damage taken pays 0.02 per point: 5 × 0.02 × 1.25 = 0.125.
            Assert.Equal(51.25f + 175f + 5f * 0.02f * 1.25f, Earned(boar), 3);
        });
    }

    [Fact]
    public void TheHealthBonusGrowsByStarTierAndByFiveLevelBand()
    {
        Character boar = At(-100f, -140f);
        Assert.Equal(0f, Bonus(boar, 1));
        // At one star, levels 2–5 add 1 each and levels 6–7 add 1.5 each: 4 + 3 = 7.
        Assert.Equal(7f, Bonus(boar, 7));
        boar.SetLevel(2);
        Assert.Equal(4 * 2f + 2 * 2.5f, Bonus(boar, 7));
        boar.SetLevel(3);
        // At three stars the per-level bonus is 3 for levels 2–5, 3.5 for levels 6–10 and 4 for
        // level 11, so each five-level band adds 0.5.
        Assert.Equal(4 * 3f + 5 * 3.5f + 4f, Bonus(boar, 11));
    }

    [Fact]
    public void OneAwardCanRaiseSeveralLevelsAndTheMaximumLevelStopsGains()
    {
        Character boar = At(-100f, -160f);
        WithRidingSkill(0f, () =>
        {
            int messages = Messages.Count;
            // 48 × 1.25 = 60 passes levels 2 (25) and 3 (27.5), leaving 7.5 banked, yet only the
            // final level is announced.
            Award(boar, 48f);
            Assert.Equal(3, Level(boar));
            Assert.Equal(7.5f, Xp(boar), 3);
            Assert.Equal(new[] { "Boar - reached Level 3" }, Messages.Skip(messages));

            With("BoarMaximumLevel", 4, () =>
            {
                Award(boar, 100f);
                Assert.Equal(4, Level(boar));
                float banked = Xp(boar);
                // 100 × 1.25 = 125 added to 7.5 pays level 4 (30.25) and leaves 102.25 banked at
                // the cap.
                Assert.Equal(7.5f + 125f - 27.5f * 1.1f, banked, 3);
                Award(boar, 100f);
                // At the maximum level, further awards leave the banked amount unchanged.
                Assert.Equal(banked, Xp(boar));
            });
        });
    }

    [Fact]
    public void TheRidersSkillAddsACatchUpBonusThatFadesAsTheBoarNearsIt()
    {
        Character boar = At(-100f, -180f);
        // Riding 40 compares with boar level 21: 15 or more levels behind doubles the extra bonus.
        WithRidingSkill(40f, () =>
        {
            // Extra rate is 2 × levels behind / 15, capped at 2: level 6 is 15 behind (1.25 + 2),
            // level 14 is 7 behind, and levels 21 and 30 get the base 1.25 only.
            foreach (var (level, rate) in new[] { (6, 3.25f), (14, 1.25f + 2f * 7f / 15f), (21, 1.25f), (30, 1.25f) })
            {
                Zdo(boar).Set(LevelKey, level);
                Zdo(boar).Set(XpKey, 0f);
                Award(boar, 4f);
                Assert.Equal(4f * rate, Xp(boar), 3);
            }
        });
    }

    [Fact]
    public void TheKillBonusIsPaidOncePerTargetAndCommandsPayOncePer30Seconds()
    {
        Character boar = At(-100f, -200f);
        Character prey = Boar(new Vector3(-97f, 0f, -200f), tamed: false);
        WithRidingSkill(0f, () =>
        {
            Hit(prey, 1000f, boar);
            float afterKill = Earned(boar);
            // First kill of this prey: 1000 × 0.1 damage plus 20 for the kill, at rate 1.25 gives
            // 150.
            Assert.Equal((100f + 20f) * 1.25f, afterKill, 3);
            Hit(prey, 1000f, boar);
            // A second hit on the same target pays damage experience only, not the kill bonus
            // again.
            Assert.Equal(afterKill + 100f * 1.25f, Earned(boar), 3);

            Call("AwardCommandExperience", boar);
            Call("AwardCommandExperience", boar);
            // Two commands inside 30 s pay once: 1 × 1.25 on top of the 125 from the second hit.
            Assert.Equal(afterKill + 126.25f, Earned(boar), 3);
            Engine.RunSeconds(30.5f, 0.5f);
            Call("AwardCommandExperience", boar);
            // After 30.5 s a command pays again, another 1.25.
            Assert.Equal(afterKill + 127.5f, Earned(boar), 3);
        });
    }

    [Fact]
    public void ConsoleCommandsWorkOnTheAimedTamedBoar()
    {
        Assert.Equal(new[] { "Rideable Boars test commands (aim at a tamed boar):", "rbboar info | level <1-200> | xp <amount> | setxp <amount>",
            "rbboar heal | damage <amount> | reset | favourite" }, Run("rbboar help"));
        Character boar = At(-120f, -100f);
        Aim(Center(boar));
        Engine.Step();
        WithRidingSkill(0f, () =>
        {
            // The XP figure after the slash is the cost of the next level: 25 at level 1.
            Assert.Equal(new[] { "Boar – Level 1 | XP 0/25 | HP 10/10" }, Run("rbboar info"));
            Assert.Equal(new[] { "Boar level set to 5." }, Run("rbboar level 5"));
            Assert.Equal(14f, boar.GetMaxHealth());
            Assert.Equal(new[] { "Added 8 XP." }, Run("rbboar xp 8"));
            Assert.Equal(10f, Xp(boar));
            Assert.Equal(new[] { "Current-level XP set to 3.5." }, Run("rbboar setxp 3.5"));
            Assert.Equal(new[] { "Boar fully healed." }, Run("rbboar heal"));
            // 25 × 1.1^4 = 36.6025, shown as 36.6. The 8 XP added earlier became 10 banked at rate
            // 1.25 before setxp replaced it with 3.5.
            Assert.Equal(new[] { "Boar – Level 5 | XP 3.5/36.6 | HP 14/14" }, Run("rbboar info"));
            Assert.Equal(new[] { "Boar health is now 9." }, Run("rbboar damage 5"));
            Assert.Equal(new[] { "Boar progression reset to level 1 and 0 XP." }, Run("rbboar reset"));
            // Reset returns level and experience to their start and maximum health to 10, while
            // current health stays at 9, as the damage command left it.
            Assert.Equal((1, 0f, 10f, 9f), (Level(boar), Xp(boar), boar.GetMaxHealth(), boar.GetHealth()));
            Assert.Equal(new[] { "Favourite boar set to Boar – Level 1." }, Run("rbboar favourite"));
        });
    }

    [Fact]
    public void ConsoleErrorsNameWhatIsMissing()
    {
        const string aim = "Aim directly at a tamed boar and run the command again.";
        Player.transform.position = new Vector3(-120f, 0f, -123f);
        // Aimed down a line with no boar on it, so the command finds no target.
        Aim(new Vector3(-120f, 0.45f, -150f));
        Engine.Step();
        Assert.Equal(new[] { aim }, Run("rbboar info"));
        Character wild = Boar(new Vector3(-120f, 0f, -120f), tamed: false);
        Aim(Center(wild));
        Engine.Step();
        // A wild boar under the crosshair is rejected with the same message as no boar at all.
        Assert.Equal(new[] { aim }, Run("rbboar level 3"));
        wild.GetComponent<Tameable>().Tame();
        // The wild boar is tamed in place, so the remaining errors come from parsing the command
        // rather than from the target.
        Assert.Equal(new[] { "This command requires a numeric value. Use: rbboar help" }, Run("rbboar level"));
        Assert.Equal(new[] { "Invalid number: five" }, Run("rbboar level five"));
        Assert.Equal(new[] { "Unknown command. Use: rbboar help" }, Run("rbboar dance 2"));
    }

    [Fact]
    public void NumbersAreRoundedAndClampedAndSaddleSpawnsStayWithin1To100()
    {
        Character boar = At(-140f, -100f);
        Aim(Center(boar));
        Engine.Step();
        // 2.6 rounds to 3, 250 clamps to the maximum level of 50, and 0 clamps to 1.
        Run("rbboar level 2.6");
        Assert.Equal(3, Level(boar));
        Run("rbboar level 250");
        Assert.Equal(50, Level(boar));
        Run("rbboar level 0");
        Assert.Equal(1, Level(boar));
        // A negative amount is clamped to zero before being added.
        Assert.Equal(new[] { "Added 0 XP." }, Run("rbboar xp -5"));
        // Damage leaves at least 1 health, so 80 on a 10-health boar reports 1.
        Assert.Equal(new[] { "Boar health is now 1." }, Run("rbboar damage 80"));

        // Saddle spawn counts are clamped to 1–100: 500 becomes 100, while "lots" and 0 both
        // become 1.
        foreach (var (command, count) in new[] { ("spawn BoarSaddle 3", 3), ("spawn boarsaddle 500", 100), ("spawn BoarSaddle lots", 1), ("spawn BoarSaddle 0", 1) })
        {
            var before = Engine.SceneObjects.ToHashSet();
            Assert.Equal(new[] { "Spawned " + count + " BoarSaddle" }, Run(command));
            // New root objects are registered with Track so Dispose removes them, and only active
            // saddle clones are counted.
            GameObject[] saddles = Engine.SceneObjects.Where(o => !before.Contains(o) && !o.transform.parent).Select(Track).ToArray();
            Assert.Equal(count, saddles.Count(s => s.name == "BoarSaddle(Clone)" && s.activeInHierarchy));
            // Spawns land 2 m ahead of the player and 1 m up.
            Assert.Equal(Player.transform.position + Player.transform.forward * 2f + Vector3.up, saddles[0].transform.position);
        }
        var others = Engine.SceneObjects.ToHashSet();
        // Prefabs other than the saddle print the ordinary spawn message and spawn the requested
        // count unclamped.
        Assert.Equal(new[] { "Spawning object DeerHide" }, Run("spawn DeerHide 2"));
        Assert.Equal(2, Engine.SceneObjects.Where(o => !others.Contains(o) && !o.transform.parent).Select(Track).Count(o => o.name == "DeerHide(Clone)"));
    }

    [Fact]
    public void TheConsoleCommandsRunFromTheHostExample()
    {
        // Every command line runs in one fresh host process; the output mixes standard output and
        // error.
        string output = RunHost(NewDir(), "rbboar help\nrbboar level 4\nrbboar info\nrbboar dance 1\nspawn BoarSaddle 2\n");
        Assert.Contains("rbboar heal | damage <amount> | reset | favourite", output);
        Assert.Contains("Boar level set to 4.", output);
        // Level 4 shows a maximum of 13 (10 + 3) and a next-level cost of 25 × 1.1³ = 33.275,
        // while current health stays at 10.
        Assert.Contains("Boar – Level 4 | XP 0/33.28 | HP 10/13", output);
        Assert.Contains("Unknown command. Use: rbboar help", output);
        Assert.Contains("Spawned 2 BoarSaddle", output);
    }

    [Fact]
    public void RidingThroughAPortalTakesTheBoarAlongLockedAndRestoresControl()
    {
        Character boar = At(-100f, -220f, saddled: true);
        Sadle saddle = Ride(boar);
        // Offset of the rider from the boar, expected to be kept after travel, turned by the
        // arrival rotation.
        Vector3 offset = Player.transform.position - boar.transform.position;
        Rigidbody body = boar.GetComponent<Rigidbody>();
        RigidbodyConstraints free = body.constraints;
        int restored = LogCount("Mounted boar control restored after portal travel.");
        var target = new Vector3(-300f, 5f, -300f);
        Assert.True(Player.TeleportTo(target, Quaternion.Euler(0f, 90f, 0f), true));
        // While the teleport is under way, the boar's rigid body is held under a different set of
        // constraints than when it was free.
        Assert.Equal((RigidbodyConstraints)126, body.constraints);

        while (Player.IsTeleporting()) Engine.Step();
        // The boar lands where the rider's offset, turned 90° about the vertical, places the
        // player on the target point.
        Near(target - Quaternion.Euler(0f, 90f, 0f) * offset, boar.transform.position);
        Assert.Equal(boar.transform.position, Zdo(boar).GetPosition());
        Assert.Equal(free, body.constraints);
        // Control is handed back after a short delay, so half a second passes before checking the
        // saddle, seat and log line.
        Engine.RunSeconds(0.5f);
        Assert.Same(saddle, Player.GetDoodadController());
        Assert.True(Player.IsAttached());
        Near(boar.transform.position + boar.transform.rotation * offset, Player.transform.position);
        // Exactly one new log line shows control was restored once.
        Assert.Equal(restored + 1, LogCount("Mounted boar control restored after portal travel."));
    }

    [Fact]
    public void APortalThatSendsThePlayerBackRollsTheBoarBack()
    {
        Character boar = At(-100f, -240f, saddled: true);
        Sadle saddle = Ride(boar);
        Vector3 source = boar.transform.position;
        // The destination is far off in x; the boar follows there while travel is in progress.
        Assert.True(Player.TeleportTo(new Vector3(20000f, 0f, 0f), Quaternion.identity, true));
        Engine.RunSeconds(1f);
        Assert.Equal(20000f, boar.transform.position.x, 1);
        while (Player.IsTeleporting()) Engine.Step();
        // When the player is sent back instead, the boar is returned exactly to where it started.
        Assert.Equal(source, boar.transform.position);
        Engine.RunSeconds(0.5f);
        Assert.Same(saddle, Player.GetDoodadController());
    }
}
