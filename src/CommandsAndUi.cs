/*
 * Harmony patches that route boar deaths, saddle drops and two console commands through the
 * plugin. The death prefix hands a dying boar to the plugin before vanilla OnDeath runs. The
 * saddle patch replaces the dismount drop with the plugin's boar saddle item, thrown off the boar.
 * Both TryRunCommand prefixes read the raw console text and return false only when they fully
 * handle it, so other commands reach vanilla parsing unchanged. The test command writes level and
 * XP straight into the aimed boar's ZDO, then asks the plugin to reapply progression and clamps
 * health to the new maximum.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BoarRiding
{
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class FavouriteBoarDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            if (BoarRidingPlugin.Instance != null && BoarRidingPlugin.IsBoar(__instance))
            {
                BoarRidingPlugin.Instance.MarkFavouriteDead(__instance);
            }
        }
    }

    /// <summary>Replaces Valheim's spawnable equipped Saddle preset with the boar item on dismount.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
    internal static class BoarSaddleDropPatch
    {
        /// <summary>
        /// Returning false after spawning the boar saddle suppresses the vanilla drop, so only one
        /// saddle appears. The replacement path is taken only for objects whose name starts with
        /// "Boar" (case-insensitive), and only while the saddle prefab is loaded.
        /// </summary>
        private static bool Prefix(Tameable __instance, Vector3 flyDirection)
        {
            if (__instance == null || !__instance.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase) || !BoarRidingPlugin.SaddleItemPrefab)
            {
                return true;
            }
            // m_dropSaddleOffset is local to the boar, so the drop follows the boar's current
            // position and facing.
            Vector3 dropPosition = __instance.transform.TransformPoint(__instance.m_dropSaddleOffset);
            GameObject saddle = UnityEngine.Object.Instantiate(BoarRidingPlugin.SaddleItemPrefab);
            saddle.transform.position = dropPosition;
            saddle.transform.rotation = Quaternion.identity;
            saddle.SetActive(true);
            Rigidbody body = saddle.GetComponent<Rigidbody>();
            if (body)
            {
                Vector3 throwDirection = Vector3.up;
                // The throw goes straight up unless a fly direction is given; its vertical part is
                // then dropped and the rest normalised, e.g. (3, 2, 0) becomes (1, 0, 0) and the
                // throw (1, 1, 0) times m_dropItemVel. A vector such as (0, 0.5, 0) passes the
                // check but flattens to zero, so the throw stays vertical.
                if (flyDirection.magnitude > 0.1f)
                {
                    flyDirection.y = 0f;
                    flyDirection.Normalize();
                    throwDirection += flyDirection;
                }
                body.AddForce(throwDirection * __instance.m_dropItemVel, ForceMode.VelocityChange);
            }
            BoarRidingPlugin.LogInfo("Removed Boar Saddle was dropped into the world.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    internal static class BoarLevelTestCommandPatch
    {
        /// <summary>
        /// Only text whose first word is rbboar is consumed; everything else returns true so
        /// vanilla command handling still runs.
        /// </summary>
        private static bool Prefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || !args[0].Equals("rbboar", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (args.Length == 1 || args[1].Equals("help", StringComparison.OrdinalIgnoreCase))
            {
                Print("Rideable Boars test commands (aim at a tamed boar):");
                Print("rbboar info | level <1-200> | xp <amount> | setxp <amount>");
                Print("rbboar heal | damage <amount> | reset | favourite");
                return false;
            }

            Player player = Player.m_localPlayer;
            GameObject hover = player ? player.GetHoverObject() : null;
            // The target is whatever the local player hovers over, resolved up to its parent
            // Character so a child collider still counts.
            Character boar = hover ? hover.GetComponentInParent<Character>() : null;
            Tameable tameable = boar ? boar.GetComponent<Tameable>() : null;
            ZNetView view = boar ? boar.GetComponent<ZNetView>() : null;
            // Every action past help needs a tamed boar with a valid network view, because each
            // one reads or writes the boar's ZDO.
            if (!BoarRidingPlugin.IsBoar(boar) || !tameable || !tameable.IsTamed() || !view || !view.IsValid())
            {
                Print("Aim directly at a tamed boar and run the command again.");
                return false;
            }
            // Ownership is taken first so the ZDO writes below are made by the owner.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            BoarRidingPlugin.EnsureBoarProgression(boar);
            ZDO zdo = view.GetZDO();
            string action = args[1].ToLowerInvariant();
            float value;
            if (action == "info")
            {
                int level = BoarRidingPlugin.GetBoarProgressionLevel(boar);
                float xp = zdo.GetFloat(BoarRidingPlugin.BoarExperienceKey, 0f);
                Print(boar.GetHoverName() + " | XP " + xp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "/" + BoarRidingPlugin.GetExperienceRequiredForLevel(level).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " | HP " + boar.GetHealth().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "/" + boar.GetMaxHealth().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                return false;
            }
            if (action == "favourite")
            {
                BoarRidingPlugin.Instance.SetFavouriteForTesting(boar);
                Print("Favourite boar set to " + boar.GetHoverName() + ".");
                return false;
            }
            if (action == "heal")
            {
                boar.Heal(boar.GetMaxHealth(), true);
                Print("Boar fully healed.");
                return false;
            }
            if (action == "reset")
            {
                zdo.Set(BoarRidingPlugin.BoarLevelKey, 1);
                zdo.Set(BoarRidingPlugin.BoarExperienceKey, 0f);
                BoarRidingPlugin.EnsureBoarProgression(boar);
                ClampHealth(boar);
                Print("Boar progression reset to level 1 and 0 XP.");
                return false;
            }
            // Unknown actions also land here, so "rbboar foo" without a number reports a missing
            // value rather than an unknown command.
            if (args.Length < 3)
            {
                Print("This command requires a numeric value. Use: rbboar help");
                return false;
            }
            // Invariant culture is tried first so "1.5" parses everywhere; current culture is the
            // fallback, so "1,5" works where a decimal comma is used.
            if (!float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) &&
                !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                Print("Invalid number: " + args[2]);
                return false;
            }
            if (action == "level")
            {
                // Rounded then clamped to 1..BoarMaximumLevel, e.g. 3.6 becomes 4 and 500 becomes
                // the configured maximum; XP restarts at 0.
                int level = Mathf.Clamp(Mathf.RoundToInt(value), 1, BoarRidingPlugin.Instance.BoarMaximumLevel.Value);
                zdo.Set(BoarRidingPlugin.BoarLevelKey, level);
                zdo.Set(BoarRidingPlugin.BoarExperienceKey, 0f);
                BoarRidingPlugin.EnsureBoarProgression(boar);
                ClampHealth(boar);
                Print("Boar level set to " + level + ".");
            }
            else if (action == "xp")
            {
                BoarRidingPlugin.AwardBoarExperience(boar, Mathf.Max(0f, value));
                Print("Added " + Mathf.Max(0f, value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " XP.");
            }
            else if (action == "setxp")
            {
                // Unlike xp, this writes the key directly without going through
                // AwardBoarExperience; negative values become 0 in both.
                zdo.Set(BoarRidingPlugin.BoarExperienceKey, Mathf.Max(0f, value));
                Print("Current-level XP set to " + Mathf.Max(0f, value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ".");
            }
            else if (action == "damage")
            {
                // Damage never kills: health 10 with damage 50 gives max(1, -40) = 1.
                SetHealth(boar, Mathf.Max(1f, boar.GetHealth() - Mathf.Max(0f, value)));
                Print("Boar health is now " + boar.GetHealth().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ".");
            }
            else
            {
                Print("Unknown command. Use: rbboar help");
            }
            return false;
        }

        private static void ClampHealth(Character boar)
        {
            if (boar.GetHealth() > boar.GetMaxHealth())
            {
                SetHealth(boar, boar.GetMaxHealth());
            }
        }

        private static void SetHealth(Character boar, float health)
        {
            // Character.SetHealth is looked up by reflection on each call; if it is not found,
            // nothing happens.
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
            if (method != null)
            {
                method.Invoke(boar, new object[] { health });
            }
        }

        private static void Print(string message)
        {
            if (Console.instance != null)
            {
                Console.instance.Print(message);
            }
        }
    }

    /// <summary>Provides a local test spawn command for boar training commands without recompiling.</summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    internal static class BoarSaddleSpawnCommandPatch
    {
        /// <summary>
        /// Handles "spawn" followed by the plugin's item prefab name. Without the prefab or a local
        /// player it returns true and leaves the command to vanilla.
        /// </summary>
        private static bool Prefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 2 || !args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase) || !args[1].Equals(BoarRidingPlugin.ItemPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!BoarRidingPlugin.SaddleItemPrefab || Player.m_localPlayer == null)
            {
                return true;
            }
            int quantity = 1;
            if (args.Length >= 3)
            {
                // A failed parse sets quantity to 0, which the clamp turns into 1; the clamp also
                // caps a batch at 100.
                int.TryParse(args[2], out quantity);
            }
            quantity = Mathf.Clamp(quantity, 1, 100);
            Transform player = Player.m_localPlayer.transform;
            // Items start 2 units ahead of the player and 1 up, each next one 0.25 units further
            // right, so 4 saddles span 0.75 units.
            Vector3 spawnPosition = player.position + player.forward * 2f + Vector3.up;
            for (int i = 0; i < quantity; i++)
            {
                GameObject saddle = UnityEngine.Object.Instantiate(BoarRidingPlugin.SaddleItemPrefab);
                saddle.transform.position = spawnPosition + player.right * (i * 0.25f);
                saddle.transform.rotation = Quaternion.identity;
                saddle.SetActive(true);
            }
            if (Console.instance != null)
            {
                Console.instance.Print("Spawned " + quantity + " BoarSaddle");
            }
            return false;
        }
    }

    internal enum BoarCommand
    {
        Follow = 0,
        Wait = 1,
        Recall = 2,
        Roam = 3,
        EjectRider = 4,
        TargetFavourite = 5,
        TargetAll = 6
    }
}
