/*
 * Tests for riding: saddling a tamed boar, mounting by saddle or bare back with E or a configured
 * shortcut, and dismounting. They also cover removing the saddle with Shift+E, steering and
 * jumping through the boar, riding-skill stamina regeneration, camera behaviour while mounted, and
 * star-level speed and saddle placement. Each test spawns a boar, usually 2.5 m ahead of the
 * player at the origin. It then drives the game through key taps and frame steps and checks the
 * player's controller, the boar's transform and body, and private plug-in state reached by
 * reflection.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

/// <summary>B1–B11: saddling, mounting, bareback, dismounting, saddle removal, steering, jump, stamina, camera, aim, star levels.</summary>
public sealed class RidingTests : GameTest
{
    public RidingTests(GameFixture game) : base(game) { }

    /// <summary>
    /// 2.5 m ahead of the player at the origin: close enough to aim at and use without moving.
    /// </summary>
    private static readonly Vector3 Ahead = new Vector3(0f, 0f, 2.5f);

    /// <summary>
    /// The bare-back interaction object sits under the saddle mount.
    /// </summary>
    private static Transform Back(Character boar) => boar.transform.Find("BoarSaddleMount/BoarBarebackInteraction");
    /// <summary>
    /// Found by type name because the component type belongs to the plug-in assembly; inactive
    /// children are included.
    /// </summary>
    private static Component StarSpeed(Character boar) => boar.GetComponentsInChildren<Component>(true).First(c => c.GetType().Name == "BoarStarSpeed");

    [Fact]
    public void UsingASaddleItemOnATamedBoarShowsTheSaddle()
    {
        Character boar = Boar(Ahead);
        Tameable tameable = boar.GetComponent<Tameable>();
        Sadle saddle = tameable.m_saddle;
        Assert.True(saddle.gameObject.activeInHierarchy);
        // Before saddling, the saddle object is active but none of its renderers are drawn.
        Assert.All(saddle.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Aim(boar.transform.position + Vector3.up * 0.5f);
        Engine.Step();
        Assert.True(Player.UseItem(SaddleItem));
        Engine.Step();
        Assert.True(tameable.HaveSaddle());
        Assert.NotEmpty(saddle.GetComponentsInChildren<Renderer>(true));
        Assert.All(saddle.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.True(saddle.GetComponent<BoxCollider>().enabled);
        // Once saddled, the bare-back interaction's collider is off, so aiming hits the saddle
        // instead.
        Assert.False(Back(boar).GetComponent<Collider>().enabled);
    }

    [Fact]
    public void EAimedAtTheSaddleMountsAndTheRiderSitsAtTheRiderPoint()
    {
        Character boar = Boar(Ahead, saddled: true);
        Sadle saddle = boar.GetComponent<Tameable>().m_saddle;
        Aim(Center(saddle));
        Engine.Step();
        Assert.Same(saddle.gameObject, Player.GetHoverObject());
        Tap(KeyCode.E);
        Assert.Same(saddle, Player.GetDoodadController());
        Assert.True(Player.IsAttached());
        // The rider is placed exactly on the boar's rider attach point.
        Assert.Equal(boar.transform.Find("BoarRiderAttachPoint").position, Player.transform.position);
    }

    [Fact]
    public void ARiderUpToSixMetresFromTheBoarIsInUseRange()
    {
        Character boar = Boar(new Vector3(0f, 0f, 5.9f), saddled: true);
        Sadle saddle = boar.GetComponent<Tameable>().m_saddle;
        // 5.9 m is within the 6 m use range; moving the player to z = −0.2 makes the distance 6.1
        // m.
        Assert.True(saddle.InUseDistance(Player));
        Player.transform.position = new Vector3(0f, 0f, -0.2f);
        Assert.False(saddle.InUseDistance(Player));
    }

    [Fact]
    public void AMountShortcutOtherThanEMountsThroughThePlugin()
    {
        ConfigEntry<KeyboardShortcut> mount = Setting<KeyboardShortcut>("MountShortcut");
        KeyboardShortcut old = mount.Value;
        // With the shortcut moved to F, mounting works through the plug-in's own key handling.
        mount.Value = new KeyboardShortcut(KeyCode.F);
        try
        {
            Character boar = Boar(Ahead, saddled: true);
            Aim(Center(boar.GetComponent<Tameable>().m_saddle));
            Engine.Step();
            Tap(KeyCode.F);
            Assert.Same(boar.GetComponent<Tameable>().m_saddle, Player.GetDoodadController());
        }
        finally
        {
            mount.Value = old;
        }
    }

    [Fact]
    public void AnUnsaddledBoarIsRiddenBarebackWithEButNotWithShiftOrAHold()
    {
        Character boar = Boar(Ahead);
        Transform back = Back(boar);
        Aim(Center(back));
        Engine.Step();
        Assert.Same(back.gameObject, Player.GetHoverObject());
        // The hover text is the boar's level name followed by the prompt.
        Assert.Equal("Boar – Level 1\n[<color=yellow><b>E</b></color>] Ride bareback", back.GetComponent<Hoverable>().GetHoverText());

        // E with Shift held does not mount bare back.
        Tap(KeyCode.E, KeyCode.LeftShift);
        Assert.Null(Player.GetDoodadController());
        Player.SetLookDir(Vector3.up);
        // E was pressed while looking away and held over 15 frames after aiming back, so a hold
        // that began off the boar does not mount.
        Input.Press(KeyCode.E);
        Engine.Step();
        Aim(Center(back));
        Engine.Run(15);
        Input.Release(KeyCode.E);
        Engine.Step();
        Assert.Null(Player.GetDoodadController());

        Tap(KeyCode.E);
        // Bare-back riding also uses the boar's saddle component as the controller.
        Assert.Same(boar.GetComponent<Tameable>().m_saddle, Player.GetDoodadController());
    }

    [Fact]
    public void AWildBoarThrowsItsRiderOffTenSecondsAfterTheFirstRide()
    {
        Character boar = Boar(Ahead, tamed: false);
        int thrown = LogCount("The wild boar threw off its rider after 10 seconds.");
        Aim(Center(Back(boar)));
        Engine.Step();
        Tap(KeyCode.E);
        Assert.NotNull(Player.GetDoodadController());
        // The ride time carries across dismounting: 5 s on the first ride plus 5 s on the second
        // reach 10 s and the boar throws the rider.
        Engine.RunSeconds(5f);
        Player.StopDoodadControl();
        Player.transform.position = Vector3.zero;
        Aim(Center(Back(boar)));
        Engine.Step();
        Tap(KeyCode.E);
        Assert.NotNull(Player.GetDoodadController());
        Engine.RunSeconds(5f);
        Assert.Null(Player.GetDoodadController());
        Assert.False(Player.IsAttached());
        Engine.RunSeconds(10f);
        // Ten more seconds add no further throw message, so the throw is logged once.
        Assert.Equal(thrown + 1, LogCount("The wild boar threw off its rider after 10 seconds."));
    }

    [Fact]
    public void PlainEWithNothingAimedAtDismountsAndAChangedBindingDismountsToo()
    {
        Character boar = Boar(Ahead, saddled: true);
        Ride(boar);
        // Looking straight up leaves nothing aimed at, so plain E dismounts.
        Player.SetLookDir(Vector3.up);
        Tap(KeyCode.E);
        Assert.Null(Player.GetDoodadController());
        Assert.False(Player.IsAttached());

        ConfigEntry<KeyboardShortcut> dismount = Setting<KeyboardShortcut>("DismountShortcut");
        KeyboardShortcut old = dismount.Value;
        dismount.Value = new KeyboardShortcut(KeyCode.G);
        try
        {
            Player.transform.position = Vector3.zero;
            Ride(boar);
            // After the dismount binding changes to G, G dismounts.
            Tap(KeyCode.G);
            Assert.Null(Player.GetDoodadController());
        }
        finally
        {
            dismount.Value = old;
        }
    }

    [Fact]
    public void WhileRidingTheRiderAimsAndUsesOtherThingsWithoutDismounting()
    {
        Character boar = Boar(Ahead, saddled: true);
        Character other = Boar(new Vector3(3f, 0f, 5f));
        Ride(boar);
        Aim(other.transform.position + Vector3.up * 0.5f);
        Engine.Step();
        Assert.Same(other.gameObject, Player.GetHoverObject());
        // E on another boar acts on that boar, making it follow the player, while the ride
        // continues.
        Tap(KeyCode.E);
        Assert.Same(Player.gameObject, other.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.NotNull(Player.GetDoodadController());
    }

    [Fact]
    public void ShiftEAimedAtTheSaddleDropsABoarSaddleWithAThrow()
    {
        Character boar = Boar(Ahead, saddled: true);
        Tameable tameable = boar.GetComponent<Tameable>();
        Aim(Center(tameable.m_saddle));
        Engine.Step();
        GameObject[] before = Engine.SceneObjects.ToArray();
        Tap(KeyCode.E, KeyCode.LeftShift);
        Assert.False(tameable.HaveSaddle());
        Assert.Null(Player.GetDoodadController());
        GameObject dropped = Track(Engine.SceneObjects.Except(before).Single(o => o.name == "BoarSaddle(Clone)"));
        Assert.True(dropped.activeInHierarchy);
        Assert.Equal("$boarriding_saddle_name", dropped.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The dropped saddle is thrown at 5 m/s up and 5 m/s back along −z, away from the boar
        // toward the player.
        Assert.Equal(new Vector3(0f, 5f, -5f), dropped.GetComponent<Rigidbody>().linearVelocity);
    }

    [Fact]
    public void TheRiddenBoarHoldsWithoutInputTurnsOnSidewaysKeysAndMovesForward()
    {
        Character boar = Boar(Ahead, saddled: true);
        System.Type waitType = PluginType.Assembly.GetType("BoarRiding.BoarWaitState");
        // A waiting flag set before mounting must be cleared by mounting.
        Component wait = boar.gameObject.AddComponent(waitType);
        waitType.GetField("Waiting", All).SetValue(wait, true);
        Ride(boar);
        Assert.False((bool)waitType.GetField("Waiting", All).GetValue(wait));

        Engine.Run(25);
        // With no input the boar stays exactly where it was spawned.
        Assert.Equal(Ahead, boar.transform.position);
        Input.Press(KeyCode.D);
        Engine.Run(25);
        Input.Release(KeyCode.D);
        Assert.Equal(Ahead, boar.transform.position);
        // Holding D turns the boar to face +x without moving it.
        Assert.True(boar.transform.forward.x > 0.99f);

        Input.Press(KeyCode.W);
        Engine.Run(50);
        Input.Release(KeyCode.W);
        Engine.Run(25);
        // Fifty frames of W plus twenty-five to settle carry the boar about 4 m along x.
        Assert.Equal(4f, boar.transform.position.x, 1);
    }

    [Fact]
    public void JumpWhileRidingMakesTheBoarJumpByRidingSkillAndNotThePlayer()
    {
        Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, 100f);
        try
        {
            Character boar = Boar(Ahead, saddled: true);
            Ride(boar);
            Player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            Tap(KeyCode.Space);
            // At riding skill 100 the jump gives 7.5 upward, 1.25 × the jump force of 6, while
            // m_jumpForce itself stays 6.
            Assert.Equal(7.5f, boar.GetComponent<Rigidbody>().linearVelocity.y, 3);
            Assert.Equal(6f, boar.m_jumpForce);
            // The jump goes to the boar only; the player's body gets no upward velocity.
            Assert.Equal(0f, Player.GetComponent<Rigidbody>().linearVelocity.y);
        }
        finally
        {
            Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, 0f);
        }
    }

    [Fact]
    public void RidingRegainsExtraStaminaByRidingSkillCappedAndOnlyOnTheOwner()
    {
        Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, 50f);
        try
        {
            Character boar = Boar(Ahead, saddled: true);
            Sadle saddle = Ride(boar);
            MethodInfo setStamina = typeof(Sadle).GetMethod("SetStamina", All);
            setStamina.Invoke(saddle, new object[] { 50f });
            Engine.RunSeconds(1f);
            // At skill 50 the owner regains 4.5 per second, and regeneration stops at 100.
            Assert.Equal(54.5f, saddle.GetStamina(), 2);
            setStamina.Invoke(saddle, new object[] { 99.99f });
            Engine.Step();
            Assert.Equal(100f, saddle.GetStamina());

            // Giving the ZDO another owner stops the skill extra: one second now regains only 2.
            boar.GetComponent<ZNetView>().GetZDO().SetOwner(StandInWorld.LocalSession + 1);
            setStamina.Invoke(saddle, new object[] { 50f });
            typeof(Sadle).GetMethod("UpdateStamina", All).Invoke(saddle, new object[] { 1f });
            Assert.Equal(52f, saddle.GetStamina(), 2);
        }
        finally
        {
            Player.GetSkills().SetSkillLevel(Skills.SkillType.Riding, 0f);
        }
    }

    [Fact]
    public void WhileRidingCameraShakeAndDriftAreScaledByTheMultiplier()
    {
        GameCamera camera = GameCamera.instance;
        Engine.Step();
        camera.m_shake = 0f;
        camera.AddShake(camera.transform.position, 10f, 1f, false);
        Assert.Equal(1f, camera.m_shake);

        Ride(Boar(Ahead, saddled: true));
        camera.m_shake = 0f;
        camera.AddShake(camera.transform.position, 10f, 1f, false);
        // While riding, the camera shake multiplier reduces the same shake to 0.
        Assert.Equal(0f, camera.m_shake);

        Vector3 seat = Player.transform.position;
        // Raising the player 0.2 m above the seat still leaves the camera anchored at 2 m above
        // the seat and 4 m behind the look direction, so seat drift does not move the camera.
        Player.transform.position = seat + Vector3.up * 0.2f;
        typeof(GameCamera).GetMethod("UpdateCamera", All).Invoke(camera, new object[] { 0.02f });
        Assert.Equal(seat + Vector3.up * 2f - Player.GetLookDir() * 4f, camera.transform.position);
    }

    [Fact]
    public void StarLevelsSetSpeedSaddleFitAndVisualAndTheSaddleAnchorsToTheSpine()
    {
        Character boar = Boar(new Vector3(3f, 0f, 3f));
        Transform mount = boar.transform.Find("BoarSaddleMount");
        boar.SetLevel(2);
        Engine.Step();
        // Two stars multiply walk speed (4) and run speed (7) by 1.2; three stars multiply run
        // speed by 1.4.
        Assert.Equal(4f * 1.2f, boar.m_speed, 3);
        Assert.Equal(7f * 1.2f, boar.m_runSpeed, 3);
        Assert.Equal(1.015f, mount.localPosition.y, 3);
        // Each star level shows its own saddle visual and hides the others.
        Assert.True(mount.Find("BoarSaddleVisual_Custom_1").gameObject.activeSelf);
        Assert.False(mount.Find("BoarSaddleVisual_Custom_0").gameObject.activeSelf);

        boar.SetLevel(3);
        Engine.Run(30);
        Assert.Equal(7f * 1.4f, boar.m_runSpeed, 3);
        Assert.Equal(1.11f, mount.localPosition.y, 3);
        Assert.True(mount.Find("BoarSaddleVisual_Custom_2").gameObject.activeSelf);
        // The saddle mount follows the boar's "Spine" bone: raising the bone by 0.1 raises the
        // mount from 1.11 to 1.21.
        Transform bone = (Transform)Get(StarSpeed(boar), "_animationBone");
        Assert.Equal("Spine", bone.name);
        bone.localPosition += Vector3.up * 0.1f;
        Engine.Step();
        Assert.Equal(1.21f, mount.localPosition.y, 3);
    }
}
