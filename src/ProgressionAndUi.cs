/*
 * Harmony patches for boar progression from combat, riding stamina, saddle visuals, mount reach,
 * steering, camera, jumping and portal travel while mounted. Several patches share static state
 * across calls. The camera stabilization patch keeps a baseline for the current saddle. The hover
 * patch removes the player's doodad controller for the length of UpdateHover and exposes the
 * hidden saddle through GetSuppressedSaddle. The TeleportTo postfix stores a pending
 * MountedBoarPortalState and freezes the boar. The UpdateTeleport postfix then reads that state
 * each update, moves or rolls back the boar, unlocks it and clears the pending state, so a trip
 * only works when TeleportTo succeeds first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoarRiding
{
    /// <summary>Awards boar progression for combat participation and reward only the kill blow.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BoarProgressionCombatPatch
    {
        /// <summary>
        /// Records each target whose kill bonus has been paid, so later Damage calls on the same
        /// dead target add only the per-damage XP; entries are not removed here.
        /// </summary>
        private static readonly HashSet<ZDOID> RewardedKills = new HashSet<ZDOID>();

        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || BoarRidingPlugin.Instance == null)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            float damage = hit.GetTotalDamage();
            // A boar attacker earns damage × combat multiplier, plus kill XP × target level (at
            // least 1) the first time it hits a dead target. For example, 40 damage at multiplier
            // 0.5 on a level 3 target with kill XP 10 gives 20 + 30 = 50. The attacker != instance
            // check stops a boar earning from hurting itself.
            if (BoarRidingPlugin.IsBoar(attacker) && attacker != __instance)
            {
                float xp = damage * BoarRidingPlugin.Instance.BoarCombatExperienceMultiplier.Value;
                ZDOID targetID = __instance.GetZDOID();
                if (__instance.IsDead() && !targetID.IsNone() && RewardedKills.Add(targetID))
                {
                    xp += BoarRidingPlugin.Instance.BoarKillExperience.Value * Mathf.Max(1, __instance.GetLevel());
                }
                BoarRidingPlugin.AwardBoarExperience(attacker, xp);
            }

            // A boar that takes damage and is still alive earns damage × survival multiplier.
            if (BoarRidingPlugin.IsBoar(__instance) && !__instance.IsDead())
            {
                BoarRidingPlugin.AwardBoarExperience(__instance, damage * BoarRidingPlugin.Instance.BoarSurvivalExperienceMultiplier.Value);
            }
        }
    }

    /// <summary>Adds Riding's self-buff without leaking gameplay changes to other characters.</summary>
    [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
    internal static class BoarRidingSkillStaminaRegenerationPatch
    {
        /// <summary>
        /// Private Sadle members are resolved once by reflection; if one is null, the postfix skips
        /// or returns at the step that needs it.
        /// </summary>
        private static readonly FieldInfo RegenTimer = AccessTools.Field(typeof(Sadle), "m_staminaRegenTimer");
        private static readonly FieldInfo NetworkView = AccessTools.Field(typeof(Sadle), "m_nview");
        private static readonly MethodInfo SetStamina = AccessTools.Method(typeof(Sadle), "SetStamina");

        /// <summary>
        /// Adds regeneration after the vanilla stamina update, only for a boar that is neither
        /// attacking nor swimming. It also waits until the regen delay timer has run out and runs
        /// only on the owning peer, so the write happens once.
        /// </summary>
        private static void Postfix(Sadle __instance, float dt)
        {
            if (__instance == null || BoarRidingPlugin.Instance == null || dt <= 0f)
            {
                return;
            }
            Character boar = __instance.GetCharacter();
            if (!BoarRidingPlugin.IsBoar(boar) || boar.InAttack() || boar.IsSwimming())
            {
                return;
            }
            if (RegenTimer != null && (float)RegenTimer.GetValue(__instance) > 0f)
            {
                return;
            }

            ZNetView view = NetworkView != null ? NetworkView.GetValue(__instance) as ZNetView : null;
            if (!view || !view.IsValid() || !view.IsOwner() || SetStamina == null)
            {
                return;
            }
            // Rider skill is clamped to 0..1 and scaled to 0..100, then extra = per-level rate ×
            // percent × dt. For example, rate 0.01, skill 0.5 and dt 0.02 give 0.01 × 50 × 0.02 =
            // 0.01 stamina this frame, capped at max stamina.
            float ridingPercent = Mathf.Clamp01(__instance.GetRiderSkill()) * 100f;
            float extra = BoarRidingPlugin.Instance.RidingSkillStaminaRegenPerLevel.Value * ridingPercent * dt;
            if (extra > 0f)
            {
                SetStamina.Invoke(__instance, new object[] { Mathf.Min(__instance.GetMaxStamina(), __instance.GetStamina() + extra) });
            }
        }
    }

    /// <summary>Avoids the vanilla saddle-material error for barebacked boars.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.SetSaddle))]
    internal static class BoarSetSaddlePatch
    {
        /// <summary>
        /// Runs after vanilla SetSaddle and points m_saddle at the first Sadle under the boar,
        /// inactive ones included, keeping that object active whether or not a saddle is equipped.
        /// </summary>
        private static void Postfix(Tameable __instance, bool enabled)
        {
            if (__instance == null || !__instance.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Sadle[] saddles = __instance.GetComponentsInChildren<Sadle>(true);
            if (saddles.Length == 0)
            {
                return;
            }
            __instance.m_saddle = saddles[0];
            saddles[0].gameObject.SetActive(true);
            // Renderers and colliders follow the saddled state, so an unsaddled boar keeps a
            // working Sadle with nothing visible.
            foreach (Renderer renderer in saddles[0].GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = enabled;
            }
            foreach (Collider collider in saddles[0].GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = enabled;
            }
            // The loop above also switched this collider; it is then set to the opposite state, so
            // bareback mounting is usable only when no saddle is equipped.
            Transform mountInteraction = saddles[0].transform.Find("BoarBarebackInteraction");
            if (mountInteraction)
            {
                Collider collider = mountInteraction.GetComponent<Collider>();
                if (collider)
                {
                    collider.enabled = !enabled;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.InUseDistance))]
    internal static class BoarSaddleDistancePatch
    {
        /// <summary>
        /// Only widens the check. A result vanilla already accepted is kept, and a failed check on
        /// a boar passes when the human is within 6 units of the boar's root rather than the
        /// saddle.
        /// </summary>
        private static void Postfix(Sadle __instance, Humanoid human, ref bool __result)
        {
            if (__result || __instance == null || human == null)
            {
                return;
            }
            Character boar = __instance.GetComponentInParent<Character>();
            if (!boar || !boar.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            __result = Vector3.Distance(human.transform.position, boar.transform.position) <= 6f;
        }
    }

    /// <summary>Holds a boar between inputs and lets directional keys drive it while mounted.</summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class BoarHoldToMovePatch
    {
        /// <summary>
        /// Any control input clears the boar's waiting and free-roam flags, so riding takes over
        /// from earlier commands.
        /// </summary>
        private static void Prefix(Sadle __instance, Vector3 moveDir, ref Vector3 lookDir, bool run, bool autoRun, ref bool block)
        {
            if (__instance == null)
            {
                return;
            }
            Character boar = __instance.GetComponentInParent<Character>();
            if (!boar || !boar.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            BoarWaitState wait = boar.GetComponent<BoarWaitState>();
            if (wait != null)
            {
                wait.Waiting = false;
                wait.FreeRoam = false;
            }
            if (BoarRidingPlugin.Instance != null && BoarRidingPlugin.Instance.MovementKeySteering.Value)
            {
                // With key steering, input is mapped into the boar's own frame and used as the
                // look direction; pure right input (1, 0, 0) makes the boar face its current
                // right.
                Vector3 input = boar.transform.forward * moveDir.z + boar.transform.right * moveDir.x;
                input.y = 0f;
                if (input.sqrMagnitude > 0.01f)
                {
                    lookDir = input.normalized;
                }
                // Sideways input with no forward input sets block, so the boar turns in place
                // instead of walking.
                if (Mathf.Abs(moveDir.x) > 0.1f && Mathf.Abs(moveDir.z) < 0.1f)
                {
                    block = true;
                }
            }
            // No forward input and neither run nor autorun also sets block, holding the boar still
            // between inputs.
            if (Mathf.Abs(moveDir.z) < 0.1f && !run && !autoRun)
            {
                block = true;
            }
        }
    }

    /// <summary>Scales vanilla gameplay shake without removing weapon/attack feedback.</summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
    internal static class BoarMountedCameraShakePatch
    {
        /// <summary>
        /// Applies only while the local player sits on a boar's saddle. The multiplier is clamped
        /// to 0..1, so 0.4 keeps 40% of each shake and values above 1 cannot amplify it.
        /// </summary>
        private static void Prefix(ref float strength)
        {
            Player player = Player.m_localPlayer;
            BoarRidingPlugin plugin = BoarRidingPlugin.Instance;
            if (!player || plugin == null)
            {
                return;
            }
            Sadle saddle = player.GetDoodadController() as Sadle;
            if (!BoarRidingPlugin.IsBoar(saddle ? saddle.GetCharacter() : null))
            {
                return;
            }
            strength *= Mathf.Clamp01(plugin.MountedCameraShakeMultiplier.Value);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class BoarMountedCameraStabilizationPatch
    {
        /// <summary>
        /// Kept across frames: the saddle the baseline was taken for, the rider's position in that
        /// boar's local space, and the last camera rotation seen outside the radial UI.
        /// </summary>
        private static Sadle _saddle;
        private static Vector3 _stableRiderLocalPosition;
        private static Quaternion _lastFreeRotation;
        private static bool _hasRotation;

        private static void Postfix(GameCamera __instance)
        {
            Player player = Player.m_localPlayer;
            BoarRidingPlugin plugin = BoarRidingPlugin.Instance;
            Sadle saddle = player ? player.GetDoodadController() as Sadle : null;
            Character boar = saddle ? saddle.GetCharacter() : null;
            // Leaving the boar clears the baseline so the next mount captures a fresh one.
            if (!player || plugin == null || !BoarRidingPlugin.IsBoar(boar))
            {
                _saddle = null;
                _hasRotation = false;
                return;
            }

            // Uses the same setting as the shake patch, inverted: multiplier 0.25 gives
            // stabilization 0.75. At 1 or more nothing is corrected, and the cached fields are
            // left unchanged.
            float blend = Mathf.Clamp01(plugin.MountedCameraShakeMultiplier.Value);
            float stabilization = 1f - blend;
            if (stabilization <= 0f)
            {
                return;
            }

            // Mounting a different saddle resets the baseline to the rider's current offset from
            // the boar.
            if (_saddle != saddle)
            {
                _saddle = saddle;
                _stableRiderLocalPosition = boar.transform.InverseTransformPoint(player.transform.position);
                _lastFreeRotation = __instance.transform.rotation;
                _hasRotation = true;
            }

            // Ask the vanilla camera for its intended view, record that rotation,
            // then remove only the part of its position displacement caused by
            // the whole boarback transform sharing the rider's pitch/roll.
            Vector3 rawRiderDelta = boar.transform.TransformPoint(_stableRiderLocalPosition) - player.transform.position;
            // The delta is where the baseline offset puts the rider now minus where the rider
            // actually is; at stabilization 0.75 a 0.4-unit drift shifts the camera 0.3 units.
            __instance.transform.position += rawRiderDelta * stabilization;

            // Full rotational shake applies outside the radial UI. The
            // raw rotation remains cached for one-frame UI transitions so moving
            // the mouse onto the interface cannot produce a camera flick.
            bool uiHasFocus = Hud.instance != null && Hud.InRadial();
            // Outside the radial menu the camera rotation is left alone and only cached;
            // LookRotation with Vector3.up stores it without roll.
            if (!uiHasFocus)
            {
                Vector3 forward = __instance.transform.forward;
                if (forward.sqrMagnitude > 0.001f)
                {
                    _lastFreeRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
                }
                _hasRotation = true;
            }
            else if (_hasRotation)
            {
                // Inside the radial menu the camera is slerped toward the cached rotation by the
                // stabilization fraction; a value of 1 would pin it there.
                __instance.transform.rotation = Quaternion.Slerp(__instance.transform.rotation, _lastFreeRotation, stabilization);
            }
        }
    }

    /// <summary>Restores the vanilla Jump key while mounted. The player doodad controller
    /// prioritises steering/use input and otherwise discards this controls.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class BoarMountedJumpPatch
    {
        /// <summary>
        /// Consumes the jump flag and performs the boar's jump directly.
        /// </summary>
        private static void Prefix(Player __instance, ref bool jump)
        {
            if (!jump || __instance == null)
            {
                return;
            }
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            if (!saddle)
            {
                return;
            }
            Character boar = saddle.GetComponentInParent<Character>();
            if (!boar || !boar.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Jump force scales from 0.75× at skill 0 to 1.25× at skill 1, so skill 0.5 leaves it
            // unchanged; Lerp clamps the skill to 0..1.
            float riding = (float)AccessTools.Method(typeof(Sadle), "GetRiderSkill").Invoke(saddle, null);
            float originalJumpForce = boar.m_jumpForce;
            boar.m_jumpForce = originalJumpForce * Mathf.Lerp(0.75f, 1.25f, riding);
            AccessTools.Method(typeof(Character), "Jump").Invoke(boar, new object[] { true });
            // The original force is restored right after the call, so the scaling affects only
            // this jump.
            boar.m_jumpForce = originalJumpForce;
            // Clearing jump stops the rider from also jumping through vanilla input.
            jump = false;
        }
    }

    /// <summary>Temporarily hides the doodad controller (and its hover prompt) while not using the primary mount/throw interaction.</summary>
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    internal static class BoarMountedInteractionPatch
    {
        /// <summary>
        /// Set only during one UpdateHover call, in the prefix, and cleared in the postfix, so
        /// GetSuppressedSaddle returns null at other times.
        /// </summary>
        private static Player _suppressedPlayer;
        private static Sadle _suppressedSaddle;

        internal static Sadle GetSuppressedSaddle(Player player)
        {
            return player == _suppressedPlayer ? _suppressedSaddle : null;
        }

        /// <summary>
        /// Nulls the private m_doodadController for the duration of UpdateHover, hiding the
        /// saddle's hover prompt; __state carries the saddle to the postfix.
        /// </summary>
        private static void Prefix(Player __instance, ref IDoodadController __state)
        {
            __state = null;
            if (__instance == null)
            {
                return;
            }
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            if (!saddle)
            {
                return;
            }
            Character boar = saddle.GetComponentInParent<Character>();
            if (!boar || !boar.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            __state = saddle;
            _suppressedPlayer = __instance;
            _suppressedSaddle = saddle;
            AccessTools.Field(typeof(Player), "m_doodadController").SetValue(__instance, null);
        }

        private static void Postfix(Player __instance, IDoodadController __state)
        {
            // Restored only if nothing set a new controller during the update, so a controller
            // chosen meanwhile is not overwritten.
            if (__state != null && __instance.GetDoodadController() == null)
            {
                AccessTools.Field(typeof(Player), "m_doodadController").SetValue(__instance, __state);
            }
            if (__instance == _suppressedPlayer)
            {
                _suppressedPlayer = null;
                _suppressedSaddle = null;
            }
        }
    }

    /// <summary>
    /// Snapshot of one mounted portal trip: the source pose for rollback, the target poses, and the
    /// rigidbody constraints to restore after the lock.
    /// </summary>
    internal sealed class MountedBoarPortalState
    {
        internal Player Player;
        internal Character Boar;
        internal Sadle Saddle;
        internal Vector3 SourcePosition;
        internal Quaternion SourceRotation;
        internal Vector3 TargetPlayerPosition;
        internal Quaternion TargetRotation;
        internal Vector3 TargetBoarPosition;
        internal bool BoarMoved;
        internal Rigidbody Body;
        internal RigidbodyConstraints PreviousConstraints;
        internal bool MovementLocked;
    }

    /// <summary>Captures the mounted relationship immediately before Valheim's ordinary portal teleport.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class MountedBoarPortalStartPatch
    {
        /// <summary>
        /// Only one trip is tracked at a time; the UpdateTeleport postfix clears it.
        /// </summary>
        internal static MountedBoarPortalState Pending;

        /// <summary>
        /// Tracks only a successful teleport of the local player, and only while mounted portal
        /// travel is enabled.
        /// </summary>
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool distantTeleport, bool __result)
        {
            if (!__result || __instance == null || __instance != Player.m_localPlayer || BoarRidingPlugin.Instance == null || !BoarRidingPlugin.Instance.AllowMountedPortalTravel.Value)
            {
                return;
            }
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            if (!saddle)
            {
                // Falls back to the saddle hidden by the hover patch, for a teleport started while
                // that patch has the controller cleared.
                saddle = BoarMountedInteractionPatch.GetSuppressedSaddle(__instance);
            }
            if (!saddle)
            {
                return;
            }
            Character boar = saddle.GetComponentInParent<Character>();
            if (!boar || !boar.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Quaternion sourceRotation = boar.transform.rotation;
            // The rider's offset is expressed in the boar's frame and replayed under the target
            // rotation, keeping rider and boar aligned. For example, with identity rotations and
            // the rider 1 unit above the boar, the boar's target is 1 unit below pos.
            Vector3 riderLocal = Quaternion.Inverse(sourceRotation) * (__instance.transform.position - boar.transform.position);
            Pending = new MountedBoarPortalState
            {
                Player = __instance,
                Boar = boar,
                Saddle = saddle,
                SourcePosition = boar.transform.position,
                SourceRotation = sourceRotation,
                TargetPlayerPosition = pos,
                TargetRotation = rot,
                TargetBoarPosition = pos - rot * riderLocal,
                BoarMoved = false
            };
            BoarRidingPlugin.Instance.PreserveFavouriteForPortal(boar, __instance);
            LockBoar(Pending);
            BoarRidingPlugin.LogInfo("Mounted boar portal travel prepared.");
        }

        internal static void LockBoar(MountedBoarPortalState state)
        {
            // The MovementLocked guard stops a second lock from saving the already frozen
            // constraints as the ones to restore.
            if (state == null || !state.Boar || state.MovementLocked)
            {
                return;
            }
            ZNetView view = state.Boar.GetComponent<ZNetView>();
            if (view && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            state.Body = state.Boar.GetComponent<Rigidbody>();
            if (state.Body)
            {
                state.PreviousConstraints = state.Body.constraints;
                state.Body.linearVelocity = Vector3.zero;
                state.Body.angularVelocity = Vector3.zero;
                // All position and rotation axes are frozen and velocities zeroed, so physics
                // cannot move the boar while the teleport is pending.
                state.Body.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ |
                                          RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
            }
            state.MovementLocked = true;
        }

        internal static void UnlockBoar(MountedBoarPortalState state)
        {
            if (state == null || !state.MovementLocked)
            {
                return;
            }
            if (state.Body)
            {
                state.Body.linearVelocity = Vector3.zero;
                state.Body.angularVelocity = Vector3.zero;
                state.Body.constraints = state.PreviousConstraints;
            }
            state.MovementLocked = false;
        }
    }

    /// <summary>Moves/rolls back the mounted boar before Player.UpdateTeleport removes the temporary rider doodad.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    internal static class MountedBoarPortalUpdatePatch
    {
        /// <summary>
        /// Runs on each teleport update while a trip is pending for this player; if the boar no
        /// longer exists, the lock and pending state are simply dropped.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            MountedBoarPortalState state = MountedBoarPortalStartPatch.Pending;
            if (state == null || state.Player != __instance)
            {
                return;
            }
            if (!state.Boar)
            {
                MountedBoarPortalStartPatch.UnlockBoar(state);
                MountedBoarPortalStartPatch.Pending = null;
                return;
            }

            // The boar is moved once, when the still-teleporting player is within 1.5 units of the
            // target position.
            if (!state.BoarMoved && __instance.IsTeleporting() && Vector3.Distance(__instance.transform.position, state.TargetPlayerPosition) < 1.5f)
            {
                MoveBoar(state.Boar, state.TargetBoarPosition, state.TargetRotation);
                state.BoarMoved = true;
                BoarRidingPlugin.LogInfo("Mounted boar travelled through the portal.");
            }

            if (__instance.IsTeleporting())
            {
                return;
            }

            // If the player remained at the source after teleport processing ended, roll back the prepaid boar move.
            if (state.BoarMoved && Vector3.Distance(__instance.transform.position, state.TargetPlayerPosition) >= 4f)
            {
                // The rollback threshold of 4 units is wider than the 1.5-unit move threshold, so
                // small drift after arrival does not undo the move.
                MoveBoar(state.Boar, state.SourcePosition, state.SourceRotation);
                BoarRidingPlugin.LogInfo("Mounted boar portal travel was rolled back.");
            }

            // Unlocking and clearing Pending happen whenever teleporting ends, moved or not; the
            // plugin restore runs only after a completed move.
            MountedBoarPortalStartPatch.UnlockBoar(state);
            MountedBoarPortalStartPatch.Pending = null;
            if (state.BoarMoved && BoarRidingPlugin.Instance != null)
            {
                BoarRidingPlugin.Instance.RestoreMountedBoarAfterPortal(state);
            }
        }

        /// <summary>
        /// Claims ownership, then writes the pose to the rigidbody, the transform and the ZDO.
        /// SyncNow then pushes the new transform at once.
        /// </summary>
        private static void MoveBoar(Character boar, Vector3 position, Quaternion rotation)
        {
            ZNetView view = boar.GetComponent<ZNetView>();
            if (view && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            Rigidbody body = boar.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = position;
                body.rotation = rotation;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            boar.transform.SetPositionAndRotation(position, rotation);
            if (view && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.SetPosition(position);
                    zdo.SetRotation(rotation);
                }
                ZSyncTransform sync = boar.GetComponent<ZSyncTransform>();
                if (sync)
                {
                    sync.SyncNow();
                }
            }
        }
    }
}
