/*
 * Makes boars rideable as a BepInEx plugin. Scene registration clones the Lox saddle item and
 * mount onto the Boar prefab, then adds a Boar Saddle item and workbench recipe. On each client
 * frame, Update tracks what the local player rides and keeps it as a per-world favourite saved to
 * PlayerPrefs and the player ZDO. It also moves the favourite's map pin, heals it, turns riding
 * into boar experience, and runs the command wheel and shortcuts. Levels, experience and base
 * health sit on each boar's ZDO and set its maximum health. Awake must run first, because the
 * static helpers read Instance and its config entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BoarRiding;

/// <summary>
/// Plugin entry component. Awake stores it in Instance, which the static helpers below dereference,
/// so until Awake has run those helpers either return a fallback value or throw.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class BoarRidingPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "selvero.rideableboars";
    public const string PluginName = "Rideable Boars";
    public const string PluginVersion = "1.0.4";

    /// <summary>
    /// True when Unity reports a null graphics device. Awake sets it before loading assets, and it
    /// then skips saddle graphics, the command radial and all of Update.
    /// </summary>
    internal static bool HeadlessServer;
    /// <summary>
    /// Name given to the cloned saddle item. Its stable hash is also the key under which the item
    /// is put into ZNetScene's named-prefab table.
    /// </summary>
    internal const string ItemPrefabName = "BoarSaddle";
    internal static BoarRidingPlugin Instance;
    internal static GameObject SaddleItemPrefab;
    internal static Recipe SaddleRecipe;
    /// <summary>
    /// One custom saddle model per star tier, matched by asset name: slot 0 no stars, slot 1 one
    /// star, slot 2 two stars. The custom models are used only when all three slots are filled.
    /// </summary>
    internal static readonly GameObject[] CustomSaddleVisuals = new GameObject[3];
    internal static AssetBundle SaddleAssetBundle;
    /// <summary>
    /// Instance IDs of saddles with a running buck-off timer, so a second bareback start on the
    /// same wild boar does not start a second timer.
    /// </summary>
    private static readonly HashSet<int> WildBarebackRides = new();
    /// <summary>
    /// Accessor for Hud's private radial menu field, read every frame to open, refresh or close the
    /// command wheel.
    /// </summary>
    private static readonly AccessTools.FieldRef<Hud, Valheim.UI.RadialBase> RadialMenu = AccessTools.FieldRefAccess<Hud, Valheim.UI.RadialBase>("m_radialMenu");

    /// <summary>
    /// Speed and placement settings bound in Awake. ConfigureBoarPrefab and AddVisibleSaddleModel
    /// read the saddle and rider values when they build the mount.
    /// </summary>
    internal ConfigEntry<float>
        OneStarSpeed,
        TwoStarSpeed,
        SaddleX,
        SaddleY,
        SaddleZ,
        SaddleScale,
        RiderX,
        RiderY,
        RiderZ,
        RiderForwardCorrection,
        RiderExtraForwardOffset,
        NormalBoarSaddleYOffset,
        NormalBoarSaddleScale,
        CustomSaddleSizeMultiplier,
        CustomSaddleZ,
        CustomSaddleZTwoStars,
        CustomSaddleYNoStars,
        CustomSaddleYOneStar,
        CustomSaddleYTwoStars,
        CustomSaddlePitchOneStar;
    internal ConfigEntry<bool> AllowMountedPortalTravel;
    internal ConfigEntry<bool> MovementKeySteering;
    internal ConfigEntry<float> MountedCameraShakeMultiplier;
    internal ConfigEntry<KeyboardShortcut>
        CommandWheelShortcut,
        MountShortcut,
        DismountShortcut,
        BarebackShortcut,
        RemoveSaddleShortcut;
    internal ConfigEntry<float> RecallRange;
    internal ConfigEntry<float> FollowRange;
    internal ConfigEntry<float> RidingSkillStaminaRegenPerLevel;
    internal ConfigEntry<bool> BoarLevelSystemEnabled;
    internal ConfigEntry<int> BoarMaximumLevel;
    internal ConfigEntry<float> BoarHealthPerLevel;
    internal ConfigEntry<float> OneStarBoarHealthPerLevel;
    internal ConfigEntry<float> TwoStarBoarHealthPerLevel;
    internal ConfigEntry<float> BoarHealthIncreaseEveryFiveLevels;
    internal ConfigEntry<float> WildBoarNextLevelChance;
    internal ConfigEntry<float>
        BoarBaseExperience,
        BoarExperienceGrowth,
        BoarRidingDistanceExperience,
        BoarRidingTimeExperience,
        BoarCommandExperience,
        BoarCombatExperienceMultiplier,
        BoarKillExperience,
        BoarSurvivalExperienceMultiplier,
        BoarExperienceRate,
        BoarCatchUpMultiplier;
    internal ConfigEntry<float> FavouriteHealthRegeneration;
    internal ConfigEntry<bool>
        FavouriteRegenerationInCombat,
        ShowBoarLevel,
        ShowLevelUpEffect;

    /// <summary>
    /// Favourite identity. _lastRiddenAnimal is whatever was last ridden, while _lastRiddenBoar
    /// changes only when that was a boar, so after loading the favourite counts as a boar exactly
    /// when both IDs are equal.
    /// </summary>
    private ZDOID _lastRiddenBoar = ZDOID.None;
    private ZDOID _lastRiddenAnimal = ZDOID.None;
    /// <summary>
    /// ZDO the current map pin was built for; a different favourite makes the pin be rebuilt.
    /// </summary>
    private ZDOID _favouritePinAnimal = ZDOID.None;
    private string _favouriteAnimalName = string.Empty;
    private bool _favouriteAnimalIsBoar;
    private bool _favouriteAnimalDead;
    /// <summary>
    /// Last position known for the favourite. The flag separates a real origin from "unknown",
    /// since both are held in a Vector3.
    /// </summary>
    private Vector3 _favouriteLastKnownPosition;
    private bool _hasFavouriteLastKnownPosition;
    /// <summary>
    /// The pin and the Minimap it was added to, so it can be removed from the right map after the
    /// map instance changes.
    /// </summary>
    private Minimap.PinData _favouriteAnimalPin;
    private Minimap _favouritePinMap;
    private Sprite _favouriteBoarIcon;
    /// <summary>
    /// Throttle times: pin refresh every real-time second, healing every game-time second, and
    /// position saves at most every five real-time seconds.
    /// </summary>
    private float _nextFavouritePinUpdate;
    private float _nextFavouriteHeal;
    private float _nextFavouritePositionSave;
    /// <summary>
    /// Boar ZDO field holding the player ID of the first player who rode it. It gates regeneration,
    /// rider ejection and favourite resolution.
    /// </summary>
    private static readonly int FavouriteOwnerKey = "RideableBoars_FavouriteOwner".GetStableHashCode();
    /// <summary>
    /// Player ZDO field holding the same serialized favourite string that SaveFavourite writes to
    /// PlayerPrefs.
    /// </summary>
    private static readonly int FavouriteMountStateKey = "RideableBoars_FavouriteMountState".GetStableHashCode();
    /// <summary>
    /// PlayerPrefs keys: one built from world UID and player ID, and a fallback built from world
    /// UID and the Base64 character name.
    /// </summary>
    private string _favouritePreferenceKey;
    private string _favouriteFallbackPreferenceKey;
    /// <summary>
    /// Set once the three stored copies have been compared for the current key; cleared whenever
    /// the key changes.
    /// </summary>
    private bool _favouriteServerStateSynchronized;
    private long _favouriteSavedAtUtcTicks;
    private long _favouriteWorldUid;
    /// <summary>
    /// Limits the "different object" pin warning to one per mismatch.
    /// </summary>
    private bool _favouritePinMismatchReported;
    /// <summary>
    /// The ZRoutedRpc the kick handler was registered on; a different instance triggers a new
    /// registration.
    /// </summary>
    private ZRoutedRpc _registeredKickRpc;
    private const string KickRiderRpc = "RideableBoars_KickRider";

    /// <summary>
    /// Boar ZDO fields: the progression level (0 or missing means not yet assigned), unspent
    /// experience, and maximum health before level bonuses.
    /// </summary>
    internal static readonly int BoarLevelKey = "RideableBoars_Level".GetStableHashCode();
    internal static readonly int BoarExperienceKey = "RideableBoars_Experience".GetStableHashCode();
    internal static readonly int BoarBaseHealthKey = "RideableBoars_BaseHealth".GetStableHashCode();
    /// <summary>
    /// Per-ride accumulators. They reset when the ridden boar changes or riding stops, so partial
    /// 25 m or 60 s amounts are lost then.
    /// </summary>
    private ZDOID _progressionRiddenBoar = ZDOID.None;
    private Vector3 _progressionLastPosition;
    private float _progressionDistance;
    private float _progressionRideTime;
    /// <summary>
    /// Per boar, the earliest Time.time at which a command may award experience again.
    /// </summary>
    private readonly Dictionary<ZDOID, float> _nextCommandExperience = new();
    internal BoarCommandRadialConfig _commandRadial;
    /// <summary>
    /// Set when the wheel shortcut is pressed. Update keeps retrying the open until the radial
    /// shows this config.
    /// </summary>
    private bool _commandWheelOpenRequested;
    /// <summary>
    /// Command scope: false targets only the favourite, true every loaded tamed boar.
    /// </summary>
    private bool _commandAllTamedBoars;
    private Harmony _harmony;

    /// <summary>
    /// Registers the mod's strings for the currently selected language; does nothing before
    /// Localization exists.
    /// </summary>
    internal static void RegisterLocalization()
    {
        Localization localization = Localization.instance;
        if (localization == null)
        {
            return;
        }

        RegisterLocalization(localization, localization.GetSelectedLanguage());
    }

    /// <summary>
    /// Adds each key in Russian or German when the language name matches in English or its native
    /// spelling, ignoring case. Any other language gets English.
    /// </summary>
    internal static void RegisterLocalization(Localization localization, string language)
    {
        if (localization == null)
        {
            return;
        }

        bool russian = string.Equals(language, "Russian", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "Русский", StringComparison.OrdinalIgnoreCase);
        bool german = string.Equals(language, "German", StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, "Deutsch", StringComparison.OrdinalIgnoreCase);

        AddLocalizedWord(localization, "boarriding_saddle_name", russian ? "Седло для кабана" : german ? "Wildschweinsattel" : "Boar Saddle");
        AddLocalizedWord(localization, "boarriding_saddle_description", russian ? "Прочное седло для верховой езды на приручённых кабанах."
            : german ? "Ein robuster Sattel zum Reiten gezähmter Wildschweine." : "A sturdy saddle for riding tamed boars.");
        AddLocalizedWord(localization, "boarriding_ride_bareback", russian ? "Ехать без седла" : german ? "Ohne Sattel reiten" : "Ride bareback");
        AddLocalizedWord(localization, "boarriding_command_wheel", russian ? "Команды кабану" : german ? "Wildschweinbefehle" : "Boar Commands");
        AddLocalizedWord(localization, "boarriding_follow", russian ? "Следовать" : german ? "Folgen" : "Follow");
        AddLocalizedWord(localization, "boarriding_wait", russian ? "Ждать" : german ? "Warten" : "Wait");
        AddLocalizedWord(localization, "boarriding_recall", russian ? "Позвать" : german ? "Rückruf" : "Recall");
        AddLocalizedWord(localization, "boarriding_recalled", russian ? "Кабан был отозван." : german ? "Das Wildschwein wurde zurückgerufen." : "The boar was recalled.");
        AddLocalizedWord(localization, "boarriding_roam", russian ? "Свободно двигаться" : german ? "Freies Bewegen" : "Roam freely");
        AddLocalizedWord(localization, "boarriding_roaming", russian ? "Кабан снова свободно двигается" : german ? "Das Wildschwein bewegt sich wieder frei" : "The boar is roaming freely again");
        AddLocalizedWord(localization, "boarriding_follow_too_far", russian ? "Кабан слишком далеко, чтобы следовать" : german ? "Das Wildschwein ist zu weit entfernt, um dir zu folgen" : "The boar is too far away to follow");
        AddLocalizedWord(localization, "boarriding_target_favourite", russian ? "Только избранный кабан" : german ? "Nur Lieblingswildschwein" : "Favourite boar only");
        AddLocalizedWord(localization, "boarriding_target_all", russian ? "Все приручённые кабаны" : german ? "Alle gezähmten Wildschweine" : "All tamed boars");
        AddLocalizedWord(localization, "boarriding_scope_favourite", russian ? "Команды: избранный кабан" : german ? "Befehle gelten jetzt nur für das Lieblingswildschwein" : "Commands now target the favourite boar only");
        AddLocalizedWord(localization, "boarriding_scope_all", russian ? "Команды: все приручённые кабаны" : german ? "Befehle gelten jetzt für alle geladenen gezähmten Wildschweine" : "Commands now target all loaded tamed boars");
        AddLocalizedWord(localization, "boarriding_no_loaded_boars", russian ? "Нет загруженных приручённых кабанов" : german ? "Keine geladenen gezähmten Wildschweine gefunden" : "No loaded tamed boars found");
        AddLocalizedWord(localization, "boarriding_no_boar", russian ? "Нет доступного приручённого кабана."
            : german ? "Kein verfügbares gezähmtes Wildschwein." : "No available tamed boar.");
        AddLocalizedWord(localization, "boarriding_out_of_range", russian ? "Кабан слишком далеко."
            : german ? "Das Wildschwein ist zu weit entfernt." : "The boar is too far away.");
        AddLocalizedWord(localization, "boarriding_waiting", russian ? "Кабан ждёт." : german ? "Das Wildschwein wartet." : "The boar is waiting.");
        AddLocalizedWord(localization, "boarriding_following", russian ? "Кабан следует за вами." : german ? "Das Wildschwein folgt dir." : "The boar is following you.");
        AddLocalizedWord(localization, "boarriding_favourite_boar", russian ? "Любимый кабан" : german ? "Lieblingswildschwein" : "Favourite Boar");
        AddLocalizedWord(localization, "boarriding_favourite_mount", russian ? "Любимое ездовое животное" : german ? "Lieblingsreittier" : "Favourite Mount");
        AddLocalizedWord(localization, "boarriding_favourite_boar_dead", russian ? "Любимый кабан погиб" : german ? "Lieblingswildschwein gestorben" : "Favourite Boar died");
        AddLocalizedWord(localization, "boarriding_favourite_dead_command", russian ? "Ваш любимый кабан погиб." : german ? "Dein Lieblingswildschwein ist gestorben." : "Your favourite boar has died.");
        AddLocalizedWord(localization, "boarriding_eject_rider", russian ? "Сбросить чужого всадника" : german ? "Fremden Reiter abwerfen" : "Eject other rider");
        AddLocalizedWord(localization, "boarriding_not_owner", russian ? "Этот кабан вам не принадлежит." : german ? "Dieses Wildschwein gehört dir nicht." : "This boar does not belong to you.");
        AddLocalizedWord(localization, "boarriding_no_other_rider", russian ? "На вашем кабане нет чужого всадника." : german ? "Auf deinem Wildschwein sitzt kein fremder Reiter." : "No other rider is using your boar.");
        AddLocalizedWord(localization, "boarriding_eject_sent", russian ? "Чужой всадник сброшен." : german ? "Der fremde Reiter wird abgeworfen." : "The other rider is being ejected.");
        AddLocalizedWord(localization, "boarriding_you_were_ejected", russian ? "Владелец сбросил вас с кабана." : german ? "Der Besitzer hat dich vom Wildschwein abgeworfen." : "The owner ejected you from the boar.");
        AddLocalizedWord(localization, "boarriding_level", russian ? "Уровень" : german ? "Level" : "Level");
        AddLocalizedWord(localization, "boarriding_level_up", russian ? "достиг уровня" : german ? "hat Level erreicht" : "reached Level");
        // {0} is the boar name without its level suffix and {1} the new level, filled by
        // string.Format in AwardBoarExperience.
        AddLocalizedWord(localization, "boarriding_level_up_message", russian ? "{0} - достиг уровня {1}" : german ? "{0} - hat Level {1} erreicht" : "{0} - reached Level {1}");
    }

    /// <summary>
    /// Calls Localization's AddWord through reflection with key and text; the method is looked up
    /// again on every call.
    /// </summary>
    private static void AddLocalizedWord(Localization localization, string key, string text)
    {
        AccessTools.Method(typeof(Localization), "AddWord")
            .Invoke(localization, new object[] { key, text });
    }

    /// <summary>
    /// Order matters: Instance first for the static helpers, HeadlessServer before asset loading
    /// reads it, and the config-file migration before Bind so the bindings see the copied values.
    /// Every entry is bound before the Harmony patches are applied.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        HeadlessServer = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        MigrateLegacyConfig();
        LoadCustomSaddleAssets();

        OneStarSpeed = Config.Bind("Speed", "One Star", 1.2f, "Speed multiplier for a one-star boar.");
        TwoStarSpeed = Config.Bind("Speed", "Two Stars", 1.4f, "Speed multiplier for a two-star boar.");
        SaddleX = Config.Bind("Saddle Position", "X", 0f, "Horizontal saddle position.");
        SaddleY = Config.Bind("Saddle Position", "Y", 1.02f, "Saddle height.");
        SaddleZ = Config.Bind("Saddle Position", "Z", 0.35f, "Forward/backward saddle position.");
        SaddleScale = Config.Bind("Saddle Position", "Scale", 0.36f, "Scale of the visible saddle.");
        RiderX = Config.Bind("Rider Position", "X", 0f, "Horizontal rider position.");
        RiderY = Config.Bind("Rider Position", "Y", 0.25f, "Rider height relative to the saddle.");
        RiderZ = Config.Bind("Rider Position", "Z", 0.25f, "Forward/backward rider position.");
        RiderForwardCorrection = Config.Bind("Rider Position", "Custom Saddle Forward Correction", 0.32f,
            "Moves the rider toward the boar's head so the character sits in the custom saddle centre.");
        RiderExtraForwardOffset = Config.Bind("Rider Position", "Extra Forward Offset", 0.12f,
            "Additional forward rider offset for all star levels, with or without a saddle. Does not move the saddle or interaction area.");
        NormalBoarSaddleYOffset = Config.Bind("Saddle Position", "No-Star Boar Height Offset", -0.16f,
            "Additional height correction for no-star boars only.");
        NormalBoarSaddleScale = Config.Bind("Saddle Position", "No-Star Boar Scale", 0.84f,
            "Additional scale multiplier for no-star boars only.");
        CustomSaddleSizeMultiplier = Config.Bind("Saddle Position", "Custom Model Scale", 0.68f,
            "Shared size multiplier for the custom saddle models.");
        CustomSaddleZ = Config.Bind("Custom Saddle Fit", "Back Position", -0.05f,
            "Forward/backward position of the custom saddle models.");
        CustomSaddleZTwoStars = Config.Bind("Custom Saddle Fit", "Two-Star Back Position", -0.05f,
            "Forward/backward position of the custom saddle on two-star boars, centred farther back on the large upper back.");
        CustomSaddleYNoStars = Config.Bind("Custom Saddle Fit", "No-Star Height", 0.95f,
            "Back height of the custom saddle on a no-star boar.");
        CustomSaddleYOneStar = Config.Bind("Custom Saddle Fit", "One-Star Height", 1.015f,
            "Back height of the custom saddle on a one-star boar.");
        CustomSaddleYTwoStars = Config.Bind("Custom Saddle Fit", "Two-Star Height", 1.11f,
            "Back height of the custom saddle on a two-star boar.");
        CustomSaddlePitchOneStar = Config.Bind("Custom Saddle Fit", "One-Star Back Pitch", 0.75f,
            "Tilts the one-star saddle to follow the rising shoulder line without clipping through the back.");
        AllowMountedPortalTravel = Config.Bind("Portal Travel", "Allow Mounted Boars", true,
            "Allows a player who is riding a boar to take the boar through a portal.");
        MovementKeySteering = Config.Bind("Riding Camera", "Movement-Key Steering", true,
            "Steers a ridden boar with the movement keys instead of the camera direction. This allows free camera movement while riding.");
        MountedCameraShakeMultiplier = Config.Bind("Riding Camera", "Camera Shake Multiplier", 0f,
            new ConfigDescription("Camera-shake strength while riding a boar. 0 disables it, 0.5 halves it and 1 keeps Valheim's normal strength.",
            new AcceptableValueRange<float>(0f, 1f)));
        CommandWheelShortcut = Config.Bind("Controls", "Open Command Wheel", new KeyboardShortcut(KeyCode.B),
            "Opens the command wheel for the last ridden tamed boar.");
        MountShortcut = Config.Bind("Controls", "Mount Saddled Boar", new KeyboardShortcut(KeyCode.E),
            "Mounts the targeted saddled boar. E keeps Valheim's normal interaction behavior.");
        DismountShortcut = Config.Bind("Controls", "Dismount", new KeyboardShortcut(KeyCode.E),
            "Dismounts with E when no usable object is targeted. When an object is targeted, E interacts without dismounting.");
        BarebackShortcut = Config.Bind("Controls", "Ride Bareback", new KeyboardShortcut(KeyCode.E),
            "Rides an unsaddled boar only while aiming at its back.");
        RemoveSaddleShortcut = Config.Bind("Controls", "Remove Saddle", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
            "Removes and recovers the targeted boar saddle.");
        RecallRange = Config.Bind("Commands", "Recall Range", 200f,
            new ConfigDescription("Maximum distance at which the last ridden boar can hear the recall command.",
            new AcceptableValueRange<float>(5f, 1000f)));
        FollowRange = Config.Bind("Commands", "Follow Range", 15f,
            new ConfigDescription("Maximum distance for the normal follow command. Use Recall for greater distances.",
            new AcceptableValueRange<float>(3f, 100f)));
        RidingSkillStaminaRegenPerLevel = Config.Bind("Riding", "Stamina Regeneration Per Skill Level", 0.05f,
            new ConfigDescription(
                "Additional mount stamina regenerated per second for every Riding skill level while actively riding. " +
                "At level 100 the default adds 5 stamina per second.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        BoarLevelSystemEnabled = Config.Bind("Boar Levels", "Enabled", true,
            "Enables persistent levels and experience for tamed boars.");
        BoarMaximumLevel = Config.Bind("Boar Levels", "Maximum Level", 50,
            new ConfigDescription("Highest level a tamed boar can reach.", new AcceptableValueRange<int>(1, 200)));
        BoarHealthPerLevel = Config.Bind("Boar Levels", "Health Per Level", 1f,
            new ConfigDescription("Base maximum-health gain per progression level for a normal boar.", new AcceptableValueRange<float>(0f, 100f)));
        OneStarBoarHealthPerLevel = Config.Bind("Boar Levels", "1-Star Health Per Level", 2f,
            new ConfigDescription("Base maximum-health gain per progression level for a one-star boar.", new AcceptableValueRange<float>(0f, 100f)));
        TwoStarBoarHealthPerLevel = Config.Bind("Boar Levels", "2-Star Health Per Level", 3f,
            new ConfigDescription("Base maximum-health gain per progression level for a two-star boar.", new AcceptableValueRange<float>(0f, 100f)));
        BoarHealthIncreaseEveryFiveLevels = Config.Bind("Boar Levels", "Health Gain Increase Every 5 Levels", 0.5f,
            new ConfigDescription("Additional health added to every later level-up after each five-level band, independently for every star tier.",
            new AcceptableValueRange<float>(0f, 100f)));
        WildBoarNextLevelChance = Config.Bind("Boar Levels", "Wild Boar Next Level Chance", 0.45f,
            new ConfigDescription("Chance for a newly spawned wild boar to advance one more progression level. Every level is possible, but higher levels become increasingly rare.",
            new AcceptableValueRange<float>(0.01f, 0.95f)));
        BoarBaseExperience = Config.Bind("Boar Levels", "Base Experience Required", 25f,
            new ConfigDescription("Experience required for level 2.", new AcceptableValueRange<float>(1f, 10000f)));
        BoarExperienceGrowth = Config.Bind("Boar Levels", "Experience Growth", 1.1f,
            new ConfigDescription("Experience requirement multiplier for each later level.", new AcceptableValueRange<float>(1f, 3f)));
        BoarRidingDistanceExperience = Config.Bind("Boar Levels", "Experience Per 25 Metres Ridden", 4f,
            new ConfigDescription("Experience awarded for every 25 metres actually travelled while riding.", new AcceptableValueRange<float>(0f, 100f)));
        BoarRidingTimeExperience = Config.Bind("Boar Levels", "Experience Per Minute Ridden", 5f,
            new ConfigDescription("Experience awarded for every active minute of riding.", new AcceptableValueRange<float>(0f, 100f)));
        BoarCommandExperience = Config.Bind("Boar Levels", "Experience Per Command", 1f,
            new ConfigDescription("Experience for an executed movement command. Each boar has a cooldown to prevent farming.", new AcceptableValueRange<float>(0f, 100f)));
        BoarCombatExperienceMultiplier = Config.Bind("Boar Levels", "Combat Experience Multiplier", 0.1f,
            new ConfigDescription("Experience per point of damage dealt by the boar.", new AcceptableValueRange<float>(0f, 10f)));
        BoarKillExperience = Config.Bind("Boar Levels", "Kill Experience", 20f,
            new ConfigDescription("Base experience for an enemy killed by the boar, multiplied by the enemy's star level.", new AcceptableValueRange<float>(0f, 1000f)));
        BoarSurvivalExperienceMultiplier = Config.Bind("Boar Levels", "Survival Experience Multiplier", 0.02f,
            new ConfigDescription("Experience per point of damage survived by a tamed boar.", new AcceptableValueRange<float>(0f, 1f)));
        BoarExperienceRate = Config.Bind("Boar Levels", "Experience Rate", 1.25f,
            new ConfigDescription("Global boar experience multiplier. The default makes boars level slightly faster than the passive Riding skill.", new AcceptableValueRange<float>(0.1f, 10f)));
        BoarCatchUpMultiplier = Config.Bind("Boar Levels", "New Mount Catch-Up Bonus", 2f,
            new ConfigDescription("Maximum additional experience multiplier for a boar below the rider's comparable progression. This speeds up new mounts without copying the Riding skill level.", new AcceptableValueRange<float>(0f, 10f)));
        FavouriteHealthRegeneration = Config.Bind("Favourite Boar", "Health Regeneration Per Second", 1f,
            new ConfigDescription("Passive health regenerated each second by the current favourite boar.", new AcceptableValueRange<float>(0f, 100f)));
        FavouriteRegenerationInCombat = Config.Bind("Favourite Boar", "Regenerate During Combat", false,
            "Allows favourite-boar regeneration while it has an active target or is attacking.");
        ShowBoarLevel = Config.Bind("Boar Levels", "Show Level", true,
            "Shows the persistent level next to a tamed boar's name.");
        ShowLevelUpEffect = Config.Bind("Boar Levels", "Show Level Up Effect", true,
            "Shows a message and a subtle effect when a boar levels up.");

        // Stored values equal to these specific numbers are rewritten to the current ones, for
        // example a base experience of 100 becomes 25. Any other value a user chose is kept.
        if (Mathf.Approximately(BoarBaseExperience.Value, 100f)) BoarBaseExperience.Value = 25f;
        if (Mathf.Approximately(BoarExperienceGrowth.Value, 1.2f)) BoarExperienceGrowth.Value = 1.1f;
        if (Mathf.Approximately(BoarRidingDistanceExperience.Value, 2f)) BoarRidingDistanceExperience.Value = 4f;
        if (Mathf.Approximately(BoarRidingTimeExperience.Value, 2f)) BoarRidingTimeExperience.Value = 5f;
        if (Mathf.Approximately(BoarHealthPerLevel.Value, 0.25f)) BoarHealthPerLevel.Value = 1f;
        // The same rewrite for recall range, followed by an explicit save.
        if (Mathf.Approximately(RecallRange.Value, 60f))
        {
            RecallRange.Value = 200f;
            Config.Save();
        }

        // A bareback shortcut of E combined with Shift or Control is reduced to plain E. Modifiers
        // are found by searching the shortcut's text form, so both left and right variants match.
        if (BarebackShortcut.Value.MainKey == KeyCode.E && (BarebackShortcut.Value.ToString().IndexOf("Shift", StringComparison.OrdinalIgnoreCase) >= 0
            || BarebackShortcut.Value.ToString().IndexOf("Control", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            BarebackShortcut.Value = new KeyboardShortcut(KeyCode.E);
            Config.Save();
        }

        // Resets the dismount shortcut only when it is exactly Left Control + E. With Modifiers
        // {LeftControl} the count is 1 and the flag stays true; with {LeftControl, LeftShift} the
        // flag turns false, so that choice is kept.
        bool controlEDismount = DismountShortcut.Value.MainKey == KeyCode.E;
        int dismountModifierCount = 0;
        foreach (KeyCode modifier in DismountShortcut.Value.Modifiers)
        {
            dismountModifierCount++;
            controlEDismount &= modifier == KeyCode.LeftControl;
        }

        if (controlEDismount && dismountModifierCount == 1)
        {
            DismountShortcut.Value = new KeyboardShortcut(KeyCode.E);
            Config.Save();
        }

        if (Mathf.Approximately(CustomSaddleZTwoStars.Value, 0.2f))
        {
            CustomSaddleZTwoStars.Value = -0.05f;
            Config.Save();
        }

        // These three checks form a chain in which each output is the next input. A file holding Y
        // 0.68, Z -0.08 and scale 0.55 passes through 0.9/0.1/0.42 and 0.84/-0.35/0.32, and ends
        // at 1.02/0.35/0.36 in one start.
        if (Mathf.Approximately(SaddleY.Value, 0.68f) && Mathf.Approximately(SaddleZ.Value, -0.08f) && Mathf.Approximately(SaddleScale.Value, 0.55f))
        {
            SaddleY.Value = 0.9f; SaddleZ.Value = 0.1f; SaddleScale.Value = 0.42f;
            Config.Save();
        }

        if (Mathf.Approximately(SaddleY.Value, 0.9f) && Mathf.Approximately(SaddleZ.Value, 0.1f) && Mathf.Approximately(SaddleScale.Value, 0.42f))
        {
            SaddleY.Value = 0.84f; SaddleZ.Value = -0.35f; SaddleScale.Value = 0.32f;
            Config.Save();
        }

        if (Mathf.Approximately(SaddleY.Value, 0.84f) && Mathf.Approximately(SaddleZ.Value, -0.35f) && Mathf.Approximately(SaddleScale.Value, 0.32f))
        {
            SaddleY.Value = 1.02f; SaddleZ.Value = 0.35f; SaddleScale.Value = 0.36f;
            // Rider Z is raised from 0 to 0.25 only in this final step; a non-zero rider Z is left
            // alone.
            if (Mathf.Approximately(RiderZ.Value, 0f)) RiderZ.Value = 0.25f;
            Config.Save();
        }

        // Each of the following checks replaces one specific stored custom-fit value with the
        // current one and saves the file.
        if (Mathf.Approximately(CustomSaddleYNoStars.Value, 0.9f))
        {
            CustomSaddleYNoStars.Value = 0.95f;
            Config.Save();
        }

        if (Mathf.Approximately(CustomSaddleYOneStar.Value, 1f) || Mathf.Approximately(CustomSaddleYOneStar.Value, 1.03f))
        {
            CustomSaddleYOneStar.Value = 1.015f;
            Config.Save();
        }

        if (Mathf.Approximately(CustomSaddlePitchOneStar.Value, -3f) || Mathf.Approximately(CustomSaddlePitchOneStar.Value, -0.5f))
        {
            CustomSaddlePitchOneStar.Value = 0.75f;
            Config.Save();
        }

        if (Mathf.Approximately(RiderForwardCorrection.Value, 0.22f))
        {
            RiderForwardCorrection.Value = 0.32f;
            Config.Save();
        }

        // Applies every Harmony patch class in this assembly under the plugin GUID; OnDestroy
        // removes them again with UnpatchSelf.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(BoarRidingPlugin).Assembly);
        // The command radial is a ScriptableObject with preloaded icons, so it is created only
        // where a UI exists.
        if (!HeadlessServer)
        {
            _commandRadial = ScriptableObject.CreateInstance<BoarCommandRadialConfig>();
            _commandRadial.PreloadIcons();
        }
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    /// <summary>
    /// Copies valheim.boarriding.cfg to the current config path only when that file exists and no
    /// current file does, then reloads so the copy takes effect. It never overwrites, and any IO
    /// error is logged as a warning instead of stopping Awake.
    /// </summary>
    private void MigrateLegacyConfig()
    {
        try
        {
            string legacyPath = System.IO.Path.Combine(Paths.ConfigPath, "valheim.boarriding.cfg");
            string currentPath = Config.ConfigFilePath;
            if (!System.IO.File.Exists(legacyPath) || System.IO.File.Exists(currentPath))
            {
                return;
            }

            System.IO.File.Copy(legacyPath, currentPath, false);
            Config.Reload();
            Logger.LogInfo($"Migrated the legacy configuration to {System.IO.Path.GetFileName(currentPath)}.");
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Could not migrate the legacy configuration: {e.Message}");
        }
    }

    /// <summary>
    /// Per-frame client driver. Favourite loading, rider tracking, progression, pin and healing run
    /// every frame before any input. A non-plain dismount press returns early, as does Escape on
    /// the open wheel, so later input handling is skipped for that frame.
    /// </summary>
    private void Update()
    {
        if (HeadlessServer || Player.m_localPlayer == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        EnsureKickRpcRegistered();
        EnsureFavouriteLoaded(player);
        // The doodad controller is a Sadle only while mounted. attachedBoar is the ridden
        // character, which may be any rideable animal, not only a boar.
        Sadle ridden = player.GetDoodadController() as Sadle;
        Character attachedBoar = ridden ? ridden.GetCharacter() : null;
        // Any ridden character becomes the favourite; boars additionally update the boar ID and
        // the owner stamp.
        if (attachedBoar) RememberFavourite(attachedBoar, player);
        UpdateRidingProgression(attachedBoar);
        UpdateFavouriteAnimalPin();
        UpdateFavouriteHealthRegeneration(player);
        // A dismount shortcut of plain E is not handled here. Only a different key, or E with
        // modifiers, dismounts through OnUseStop.
        bool plainDismount = IsPlainUseShortcut(DismountShortcut.Value);
        if (DismountShortcut.Value.IsDown() && ridden && IsBoar(ridden.GetCharacter()) && !plainDismount)
        {
            ridden.OnUseStop(player);
            return;
        }

        Valheim.UI.RadialBase radial = Hud.instance ? RadialMenu(Hud.instance) : null;
        // A pending open from an earlier frame is retried once the radial is inactive. The request
        // is cleared only when the radial really shows this config.
        if (_commandWheelOpenRequested && radial && !radial.Active)
        {
            OpenCommandWheel(radial);
            if (radial.Active && ReferenceEquals(radial.CurrentConfig, _commandRadial))
            {
                _commandWheelOpenRequested = false;
            }
        }

        // While the wheel is open, the cursor is unlocked every frame and the centre text is
        // refreshed.
        bool commandRadialActive = radial && radial.Active && ReferenceEquals(radial.CurrentConfig, _commandRadial);
        if (commandRadialActive)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            _commandRadial.RefreshCenterText(radial);
        }

        if (commandRadialActive && Input.GetKeyDown(KeyCode.Escape))
        {
            CloseCommandWheel(radial);
            return;
        }

        // The shortcut toggles the wheel and is ignored while a text field has focus. If the open
        // does not take, the request stays set for the retry above.
        if (!IsTextEntryActive() && IsShortcutDownAllowExtraModifiers(CommandWheelShortcut.Value))
        {
            if (radial && radial.Active && ReferenceEquals(radial.CurrentConfig, _commandRadial))
            {
                CloseCommandWheel(radial);
                _commandWheelOpenRequested = false;
            }
            else
            {
                _commandWheelOpenRequested = true;
                if (radial)
                {
                    OpenCommandWheel(radial);
                    if (radial.Active && ReferenceEquals(radial.CurrentConfig, _commandRadial))
                    {
                        _commandWheelOpenRequested = false;
                    }
                }
            }
        }

        // The saddle removal and mounting shortcuts run last, and only when the player is not
        // riding.
        HandleCustomInteractionShortcuts(player, ridden);
    }

    /// <summary>
    /// True when the main key went down this frame and every configured modifier is held. Other
    /// held keys are not checked.
    /// </summary>
    private static bool IsShortcutDownAllowExtraModifiers(KeyboardShortcut shortcut)
    {
        if (!Input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (!Input.GetKey(modifier)) return false;
        }
        return true;
    }

    /// <summary>
    /// True only for E with no modifiers: the loop returns false on the first modifier it meets.
    /// </summary>
    private static bool IsPlainUseShortcut(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey != KeyCode.E)
        {
            return false;
        }

        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// True while the game's text input, the console, focused chat, a minimap text field or the
    /// build menu search field has input focus.
    /// </summary>
    private static bool IsTextEntryActive()
    {
        return TextInput.IsVisible()
            || Console.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus())
            || Minimap.InTextInput()
            || (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused);
    }

    /// <summary>
    /// Acts only on foot while hovering an object inside a boar with a Tameable, tamed or wild.
    /// Removal needs the hover to hit the boar's own saddle object, so pointing at the body does
    /// not drop it. The saddle drops at the player's position.
    /// </summary>
    private void HandleCustomInteractionShortcuts(Player player, Sadle ridden)
    {
        if (ridden) return;
        GameObject target = player.GetHoverObject();
        if (!target) return;
        Tameable tameable = target.GetComponentInParent<Tameable>();
        if (!tameable || !IsBoar(tameable.GetComponent<Character>())) return;
        Sadle targetedSaddle = target.GetComponentInParent<Sadle>();
        bool targetsOwnSaddle = targetedSaddle && tameable.m_saddle && targetedSaddle == tameable.m_saddle;

        if (RemoveSaddleShortcut.Value.IsDown() && targetsOwnSaddle && tameable.IsTamed() && HasSaddle(tameable))
        {
            tameable.DropSaddle(player.transform.position);
            return;
        }

        // A custom mount key interacts with the saddle directly. When the key is E, this path is
        // skipped and mounting is left to the normal interaction.
        if (MountShortcut.Value.MainKey != KeyCode.E && MountShortcut.Value.IsDown() && HasSaddle(tameable) && tameable.m_saddle)
            tameable.m_saddle.Interact(player, false, false);
    }

    /// <summary>
    /// Prepares the shared radial through reflection before opening it with this config. It allows
    /// opening, unlocks the cursor, ends running animations via EndAll and clears the private
    /// selection, so the wheel does not open on a leftover selection.
    /// </summary>
    private void OpenCommandWheel(Valheim.UI.RadialBase radial)
    {
        if (!radial || _commandRadial == null) return;
        radial.CanOpen = true;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        object animationManager = AccessTools.Field(typeof(Valheim.UI.RadialBase), "m_animationManager").GetValue(radial);
        if (animationManager != null)
        {
            MethodInfo endAll = AccessTools.Method(animationManager.GetType(), "EndAll");
            if (endAll != null) endAll.Invoke(animationManager, null);
        }
        AccessTools.Field(typeof(Valheim.UI.RadialBase), "m_selected").SetValue(radial, null);
        radial.Open(_commandRadial);
    }

    /// <summary>
    /// True only while the radial is open with this plugin's config object, compared by reference.
    /// </summary>
    internal bool IsOwnCommandWheel(Valheim.UI.RadialBase radial)
    {
        return radial && radial.Active && _commandRadial != null && ReferenceEquals(radial.CurrentConfig, _commandRadial);
    }

    /// <summary>
    /// Rewrites the centre text only when the open radial is the command wheel.
    /// </summary>
    internal void RestoreCommandWheelCenter(Valheim.UI.RadialBase radial)
    {
        if (IsOwnCommandWheel(radial))
        {
            _commandRadial.RefreshCenterText(radial);
        }
    }

    /// <summary>
    /// Appends the command wheel as a group element bound to the current config and radial.
    /// RemoveCommandElements runs on the list first. Nothing is added without a radial, a command
    /// config (headless) or a list.
    /// </summary>
    internal void AddCommandWheelToMainRadial(Valheim.UI.RadialBase radial, List<Valheim.UI.RadialMenuElement> elements)
    {
        if (!radial || _commandRadial == null || elements == null) return;
        _commandRadial.RemoveCommandElements(elements);
        Valheim.UI.GroupElement group = UnityEngine.Object.Instantiate(Valheim.UI.RadialData.SO.GroupElement);
        group.Init(_commandRadial, radial.CurrentConfig, radial);
        elements.Add(group);
    }
    /// <summary>
    /// Keeps the favourite tied to the current world and character. A change of world UID or player
    /// ID resets all favourite fields and forces a reload. Loading waits for a valid player
    /// ZNetView, then compares the per-ID PlayerPrefs copy, the by-name copy and the player ZDO
    /// copy. It keeps only copies for this world, loads the newest and marks the key synchronized.
    /// </summary>
    private void EnsureFavouriteLoaded(Player player)
    {
        if (!player || ZNet.instance == null) return;
        long worldUid = ZNet.instance.GetWorldUID();
        string key = "RideableBoars.Favourite." + worldUid + "." + player.GetPlayerID();
        // The name is Base64-encoded so any characters fit in the preference key.
        string encodedPlayerName = Convert.ToBase64String(Encoding.UTF8.GetBytes(player.GetPlayerName() ?? string.Empty));
        string fallbackKey = "RideableBoars.Favourite.ByName." + worldUid + "." + encodedPlayerName;
        if (!string.Equals(_favouritePreferenceKey, key, StringComparison.Ordinal))
        {
            _favouritePreferenceKey = key;
            _favouriteFallbackPreferenceKey = fallbackKey;
            _favouriteServerStateSynchronized = false;
            _lastRiddenAnimal = ZDOID.None;
            _lastRiddenBoar = ZDOID.None;
            _favouriteAnimalName = string.Empty;
            _favouriteAnimalIsBoar = false;
            _favouriteAnimalDead = false;
            _favouriteLastKnownPosition = Vector3.zero;
            _hasFavouriteLastKnownPosition = false;
            _favouriteSavedAtUtcTicks = 0L;
            _favouriteWorldUid = worldUid;
            _favouritePinMismatchReported = false;
        }

        // Runs at most once per key after success. Until the player's ZDO is valid it returns and
        // tries again next frame.
        if (_favouriteServerStateSynchronized) return;
        ZNetView playerView = player.GetComponent<ZNetView>();
        if (!playerView || !playerView.IsValid()) return;

        string serverValue = playerView.GetZDO().GetString(FavouriteMountStateKey, string.Empty);
        string localValue = PlayerPrefs.GetString(key, string.Empty);
        string fallbackValue = PlayerPrefs.GetString(fallbackKey, string.Empty);
        // The ZDO copy must carry a matching world UID. PlayerPrefs copies may also be short ones
        // without a world field, since their key already contains the UID.
        if (!IsFavouriteValueForWorld(serverValue, worldUid, false))
        {
            if (!string.IsNullOrEmpty(serverValue))
            {
                Logger.LogInfo("Ignored favourite mount from player ZDO because it belongs to another world or is an unscoped legacy value.");
            }
            serverValue = string.Empty;
        }
        if (!IsFavouriteValueForWorld(localValue, worldUid, true))
        {
            localValue = string.Empty;
        }

        if (!IsFavouriteValueForWorld(fallbackValue, worldUid, true))
        {
            fallbackValue = string.Empty;
        }

        string chosenValue = ChooseNewestFavouriteValue(localValue, fallbackValue, serverValue, out string chosenSource);
        if (!string.IsNullOrEmpty(chosenValue))
        {
            LoadFavourite(chosenValue);
            Logger.LogInfo($"Favourite mount restored from {chosenSource}: {DescribeFavouriteState()}");
        }
        else
        {
            Logger.LogInfo($"No saved favourite mount was found for world {worldUid} and character {player.GetPlayerName()}.");
        }

        _favouriteServerStateSynchronized = true;

        // When a favourite was loaded and the ZDO holds something else, it is saved again. That
        // stamps a new timestamp and writes it to all three places.
        if (!_lastRiddenAnimal.IsNone() && !string.Equals(serverValue, chosenValue, StringComparison.Ordinal))
        {
            SaveFavourite();
        }
    }

    /// <summary>
    /// Picks the candidate with the largest timestamp, skipping empty ones. A later candidate must
    /// be strictly newer to replace, so on a tie the earlier source wins: local ID, then name
    /// fallback, then ZDO. Example: local at 100 ticks and ZDO at 200 returns the ZDO value with
    /// source "player ZDO". All empty gives an empty string and "none".
    /// </summary>
    private static string ChooseNewestFavouriteValue(string localValue, string fallbackValue, string serverValue, out string source)
    {
        string[] candidates = { localValue, fallbackValue, serverValue };
        string[] sources = { "local player ID storage", "character-name fallback storage", "player ZDO" };
        string result = string.Empty;
        source = "none";
        long newestTicks = long.MinValue;
        for (int i = 0; i < candidates.Length; i++)
        {
            if (string.IsNullOrEmpty(candidates[i])) continue;
            long ticks = GetFavouriteTimestamp(candidates[i]);
            if (string.IsNullOrEmpty(result) || ticks > newestTicks)
            {
                result = candidates[i];
                source = sources[i];
                newestTicks = ticks;
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the ninth pipe field. Values with fewer fields, or a non-number there, give 0.
    /// </summary>
    private static long GetFavouriteTimestamp(string value)
    {
        if (string.IsNullOrEmpty(value)) return 0L;
        string[] parts = value.Split('|');
        return parts.Length >= 9 && long.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks) ? ticks : 0L;
    }

    /// <summary>
    /// Empty values pass, so "nothing stored" is not treated as foreign. Fewer than ten fields
    /// means there is no world field, which is allowed only with allowLegacy. Otherwise the tenth
    /// field must parse and equal the given world UID.
    /// </summary>
    private static bool IsFavouriteValueForWorld(string value, long worldUid, bool allowLegacy)
    {
        if (string.IsNullOrEmpty(value)) return true;
        string[] parts = value.Split('|');
        if (parts.Length < 10) return allowLegacy;
        return long.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out long valueWorldUid) && valueWorldUid == worldUid;
    }

    /// <summary>
    /// Parses the SaveFavourite layout: fields 0–3 are animal and boar ZDOID user and ID, 4 the
    /// Base64 name, 5–7 the position, 8 save ticks, 9 world UID, and 10 the dead flag "1". Fewer
    /// than five fields or unparsable IDs leave state unchanged. Later fields are read only when
    /// present, and exceptions such as bad Base64 are logged, not thrown.
    /// </summary>
    private void LoadFavourite(string value)
    {
        try
        {
            string[] parts = value.Split('|');
            if (parts.Length < 5) return;
            if (!long.TryParse(parts[0], out long animalUser) || !uint.TryParse(parts[1], out uint animalId)
                || !long.TryParse(parts[2], out long boarUser) || !uint.TryParse(parts[3], out uint boarId)) return;
            _lastRiddenAnimal = new ZDOID(animalUser, animalId);
            _lastRiddenBoar = new ZDOID(boarUser, boarId);
            _favouriteAnimalName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[4]));
            // The favourite is a boar exactly when both IDs match, because RememberFavourite
            // changes the boar ID only when the ridden animal is a boar.
            _favouriteAnimalIsBoar = _lastRiddenAnimal.Equals(_lastRiddenBoar);
            if (parts.Length >= 8 && float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                _favouriteLastKnownPosition = new Vector3(x, y, z);
                _hasFavouriteLastKnownPosition = true;
            }
            _favouriteSavedAtUtcTicks = GetFavouriteTimestamp(value);
            if (parts.Length >= 10 && long.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out long valueWorldUid))
            {
                _favouriteWorldUid = valueWorldUid;
            }
            _favouriteAnimalDead = parts.Length >= 11 && parts[10] == "1";
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Could not restore the favourite mount: {e.Message}");
        }
    }

    /// <summary>
    /// Called every frame while riding. It updates identity, name and boar flag and clears the dead
    /// flag. A save happens only when one of these changed or the position was refreshed, so steady
    /// riding writes about once per five seconds at most.
    /// </summary>
    private void RememberFavourite(Character character, Player player)
    {
        ZDOID animalZdo = character.GetZDOID();
        if (animalZdo.IsNone()) return;
        bool isBoar = IsBoar(character);
        string name = character.GetHoverName();
        bool changed = !_lastRiddenAnimal.Equals(animalZdo) || _favouriteAnimalName != name || _favouriteAnimalIsBoar != isBoar;
        _lastRiddenAnimal = animalZdo;
        _favouriteAnimalName = name;
        _favouriteAnimalIsBoar = isBoar;
        _favouriteAnimalDead = false;
        // && binds tighter than ||. The position updates when none is known, or when five seconds
        // have passed and the animal moved at least 10 m: 12 m after 6 s updates, 8 m after 60 s
        // does not.
        bool positionChanged = !_hasFavouriteLastKnownPosition || Time.unscaledTime >= _nextFavouritePositionSave
            && Vector3.Distance(_favouriteLastKnownPosition, character.transform.position) >= 10f;
        if (positionChanged)
        {
            _favouriteLastKnownPosition = character.transform.position;
            _hasFavouriteLastKnownPosition = true;
            _nextFavouritePositionSave = Time.unscaledTime + 5f;
        }

        if (isBoar)
        {
            _lastRiddenBoar = animalZdo;
            ZNetView znv = character.GetComponent<ZNetView>();
            // Only the current ZDO owner stamps, and only while no owner is stored, so the first
            // rider keeps the stamp and this line never overwrites it.
            if (znv && znv.IsValid() && znv.IsOwner() && znv.GetZDO().GetLong(FavouriteOwnerKey, 0L) == 0L)
                znv.GetZDO().Set(FavouriteOwnerKey, player.GetPlayerID());
        }

        if (changed) Logger.LogInfo($"Favourite mount changed to {FormatZdoId(animalZdo)} (name: {name}, boar: {isBoar}).");
        if (changed || positionChanged) SaveFavourite(changed);
    }

    /// <summary>
    /// Serializes the favourite as eleven pipe-separated fields (see LoadFavourite) with the
    /// current UTC ticks and world UID. It writes them to both PlayerPrefs keys and, when the local
    /// player owns its ZDO, to the player ZDO. Nothing is saved before a preference key exists or
    /// while no animal is remembered.
    /// </summary>
    private void SaveFavourite(bool logDetails = false)
    {
        if (string.IsNullOrEmpty(_favouritePreferenceKey) || _lastRiddenAnimal.IsNone()) return;
        if (ZNet.instance != null)
        {
            _favouriteWorldUid = ZNet.instance.GetWorldUID();
        }

        _favouriteSavedAtUtcTicks = DateTime.UtcNow.Ticks;
        // Base64 keeps a "|" in the animal's name from splitting the record.
        string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(_favouriteAnimalName ?? string.Empty));
        string stateValue = _lastRiddenAnimal.UserID + "|" + _lastRiddenAnimal.ID + "|" + _lastRiddenBoar.UserID + "|" + _lastRiddenBoar.ID + "|" + encodedName;
        if (_hasFavouriteLastKnownPosition)
        {
            // "R" with the invariant culture writes the floats with a dot decimal, matching the
            // invariant parse in LoadFavourite.
            stateValue += "|" + _favouriteLastKnownPosition.x.ToString("R", CultureInfo.InvariantCulture) + "|"
                + _favouriteLastKnownPosition.y.ToString("R", CultureInfo.InvariantCulture) + "|"
                + _favouriteLastKnownPosition.z.ToString("R", CultureInfo.InvariantCulture);
        }
        else
        {
            // An unknown position is written as zeros so the later fields keep their indexes.
            stateValue += "|0|0|0";
        }

        stateValue += "|" + _favouriteSavedAtUtcTicks.ToString(CultureInfo.InvariantCulture);
        stateValue += "|" + _favouriteWorldUid.ToString(CultureInfo.InvariantCulture);
        stateValue += "|" + (_favouriteAnimalDead ? "1" : "0");

        PlayerPrefs.SetString(_favouritePreferenceKey, stateValue);
        if (!string.IsNullOrEmpty(_favouriteFallbackPreferenceKey)) PlayerPrefs.SetString(_favouriteFallbackPreferenceKey, stateValue);
        PlayerPrefs.Save();

        Player player = Player.m_localPlayer;
        ZNetView znv = player ? player.GetComponent<ZNetView>() : null;
        if (znv && znv.IsValid() && znv.IsOwner()) znv.GetZDO().Set(FavouriteMountStateKey, stateValue);
        if (logDetails)
        {
            Logger.LogInfo($"Favourite mount saved to PlayerPrefs and player ZDO: {DescribeFavouriteState()}");
        }
    }

    private string DescribeFavouriteState()
    {
        string position = _hasFavouriteLastKnownPosition ? _favouriteLastKnownPosition.ToString("F1") : "unknown";
        return $"animal={FormatZdoId(_lastRiddenAnimal)}, boar={FormatZdoId(_lastRiddenBoar)}, name={_favouriteAnimalName}, position={position}, savedUtcTicks={_favouriteSavedAtUtcTicks}, world={_favouriteWorldUid}, dead={_favouriteAnimalDead}";
    }

    /// <summary>
    /// Forces a save with the boar's exact current position, bypassing RememberFavourite's 10 m and
    /// five-second throttle.
    /// </summary>
    internal void PreserveFavouriteForPortal(Character boar, Player player)
    {
        if (!boar || !player)
        {
            return;
        }

        RememberFavourite(boar, player);
        _favouriteLastKnownPosition = boar.transform.position;
        _hasFavouriteLastKnownPosition = true;
        SaveFavourite(true);
    }

    /// <summary>
    /// Acts only on the current favourite and only once. It fixes the final position and name,
    /// drops the pin so the next pin update rebuilds it with the "died" label, and saves the dead
    /// flag.
    /// </summary>
    internal void MarkFavouriteDead(Character boar)
    {
        if (!boar || _lastRiddenAnimal.IsNone())
        {
            return;
        }

        ZDOID boarId = boar.GetZDOID();
        if (boarId.IsNone() || !boarId.Equals(_lastRiddenAnimal) || _favouriteAnimalDead)
        {
            return;
        }

        _favouriteLastKnownPosition = boar.transform.position;
        _hasFavouriteLastKnownPosition = true;
        _favouriteAnimalName = boar.GetHoverName();
        _favouriteAnimalDead = true;
        RemoveFavouriteAnimalPin();
        SaveFavourite(true);
        Logger.LogInfo($"Favourite boar died; keeping its final map position: {DescribeFavouriteState()}");
    }

    internal void RestoreMountedBoarAfterPortal(MountedBoarPortalState state)
    {
        if (state != null)
        {
            StartCoroutine(RestoreMountedBoarAfterPortalRoutine(state));
        }
    }

    /// <summary>
    /// Waits one frame, then retries taking the saddle for up to five real-time seconds. Each try
    /// clears the stored saddle user when this client owns the ZDO, sends RequestControl with the
    /// player's user ID, waits 0.15 s and checks the player sits on that saddle. A miss waits
    /// another 0.2 s, so about fourteen tries run before the warning; a destroyed player or boar
    /// ends the loop early.
    /// </summary>
    private IEnumerator RestoreMountedBoarAfterPortalRoutine(MountedBoarPortalState state)
    {
        yield return null;
        float deadline = Time.unscaledTime + 5f;
        while (Time.unscaledTime < deadline && state.Player && state.Boar)
        {
            Sadle saddle = state.Saddle ? state.Saddle : state.Boar.GetComponentInChildren<Sadle>(true);
            // Sadle keeps its ZNetView private, so it is read through reflection.
            ZNetView view = saddle ? (ZNetView)AccessTools.Field(typeof(Sadle), "m_nview").GetValue(saddle) : null;
            if (saddle && view && view.IsValid())
            {
                if (view.IsOwner())
                {
                    view.GetZDO().Set(ZDOVars.s_user, 0L);
                }

                view.InvokeRPC("RequestControl", new object[] { state.Player.GetZDOID().UserID });
                yield return new WaitForSecondsRealtime(0.15f);

                if (state.Player.GetDoodadController() is Sadle currentRide && currentRide == saddle && state.Player.IsAttached())
                {
                    PreserveFavouriteForPortal(state.Boar, state.Player);
                    Logger.LogInfo("Mounted boar control restored after portal travel.");
                    yield break;
                }
            }

            yield return new WaitForSecondsRealtime(0.2f);
        }

        Logger.LogWarning("Could not restore mounted boar control after portal travel.");
    }

    private static string FormatZdoId(ZDOID id)
    {
        return id.IsNone() ? "None" : id.UserID + ":" + id.ID;
    }

    /// <summary>
    /// Clears the favourite from memory, from both PlayerPrefs keys and, when owned, from the
    /// player ZDO, and removes its pin.
    /// </summary>
    private void ForgetFavourite()
    {
        RemoveFavouriteAnimalPin();
        _lastRiddenAnimal = ZDOID.None;
        _lastRiddenBoar = ZDOID.None;
        _favouriteAnimalName = string.Empty;
        _favouriteAnimalIsBoar = false;
        _favouriteAnimalDead = false;
        _favouriteLastKnownPosition = Vector3.zero;
        _hasFavouriteLastKnownPosition = false;
        if (!string.IsNullOrEmpty(_favouritePreferenceKey))
        {
            PlayerPrefs.DeleteKey(_favouritePreferenceKey);
            if (!string.IsNullOrEmpty(_favouriteFallbackPreferenceKey)) PlayerPrefs.DeleteKey(_favouriteFallbackPreferenceKey);
            PlayerPrefs.Save();
        }

        Player player = Player.m_localPlayer;
        ZNetView znv = player ? player.GetComponent<ZNetView>() : null;
        if (znv && znv.IsValid() && znv.IsOwner()) znv.GetZDO().Set(FavouriteMountStateKey, string.Empty);
    }

    /// <summary>
    /// Registers the kick handler on the current ZRoutedRpc; a different instance gets its own
    /// registration.
    /// </summary>
    private void EnsureKickRpcRegistered()
    {
        ZRoutedRpc routedRpc = ZRoutedRpc.instance;
        if (routedRpc == null || ReferenceEquals(_registeredKickRpc, routedRpc)) return;
        routedRpc.Register<ZDOID, long>(KickRiderRpc, OnKickRider);
        _registeredKickRpc = routedRpc;
    }

    /// <summary>
    /// Runs on the client receiving the kick. It acts only when the local player rides a boar with
    /// the given ZDOID whose stored owner equals the owner ID in the call. It then ends doodad
    /// control, detaches and shows a message.
    /// </summary>
    private void OnKickRider(long sender, ZDOID boarId, long ownerPlayerId)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Sadle ride = player.GetDoodadController() as Sadle;
        Character boar = ride ? ride.GetCharacter() : null;
        if (!boar || !IsBoar(boar) || !boar.GetZDOID().Equals(boarId)) return;
        ZNetView znv = boar.GetComponent<ZNetView>();
        if (!znv || !znv.IsValid() || znv.GetZDO().GetLong(FavouriteOwnerKey, 0L) != ownerPlayerId) return;
        player.StopDoodadControl();
        if (player.IsAttached()) player.AttachStop();
        player.Message(MessageHud.MessageType.Center, "$boarriding_you_were_ejected");
    }


    /// <summary>
    /// Refreshes the favourite's pin once per real-time second. The position comes from the loaded
    /// object while it is still a matching tamed animal, otherwise from the unloaded ZDO, and last
    /// from the saved position. With none available the pin is removed. The pin is rebuilt when
    /// missing or built for another animal, and only moved otherwise.
    /// </summary>
    private void UpdateFavouriteAnimalPin()
    {
        if (Time.unscaledTime < _nextFavouritePinUpdate) return;
        _nextFavouritePinUpdate = Time.unscaledTime + 1f;

        Minimap map = Minimap.instance;
        if (!map || _lastRiddenAnimal.IsNone())
        {
            RemoveFavouriteAnimalPin();
            return;
        }

        // A new Minimap instance invalidates the pin; it is removed from the map that owns it
        // before the references reset.
        if (!ReferenceEquals(_favouritePinMap, map))
        {
            if (_favouriteAnimalPin != null && _favouritePinMap)
            {
                _favouritePinMap.RemovePin(_favouriteAnimalPin);
            }

            _favouriteAnimalPin = null;
            _favouritePinAnimal = ZDOID.None;
            _favouritePinMap = map;
        }

        Vector3 position;
        GameObject animal = ZNetScene.instance ? ZNetScene.instance.FindInstance(_lastRiddenAnimal) : null;
        if (animal)
        {
            Tameable animalTameable = animal.GetComponent<Tameable>();
            Character animalCharacter = animal.GetComponent<Character>();
            // A boar favourite must still resolve to a boar, a non-boar favourite to any
            // character, and either must be tamed.
            bool currentFavourite = animalCharacter && (IsBoar(animalCharacter) || !_favouriteAnimalIsBoar) && animalTameable && animalTameable.IsTamed();
            if (currentFavourite && animalCharacter.IsDead())
            {
                MarkFavouriteDead(animalCharacter);
                position = _favouriteLastKnownPosition;
            }
            else if (!currentFavourite)
            {
                if (!_hasFavouriteLastKnownPosition)
                {
                    RemoveFavouriteAnimalPin();
                    return;
                }

                position = _favouriteLastKnownPosition;
                // Logged once until a matching object is seen again, which resets the flag.
                if (!_favouritePinMismatchReported)
                {
                    _favouritePinMismatchReported = true;
                    Logger.LogWarning($"Favourite ZDO {FormatZdoId(_lastRiddenAnimal)} resolved to an incomplete or different object. Keeping the saved map position until the boar loads.");
                }
            }
            else
            {
                _favouritePinMismatchReported = false;
                position = animal.transform.position;
                _favouriteLastKnownPosition = position;
                _hasFavouriteLastKnownPosition = true;
                _favouriteAnimalName = animalCharacter.GetHoverName();
                _favouriteAnimalIsBoar = IsBoar(animalCharacter);
            }
        }
        else
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_lastRiddenAnimal) : null;
            if (zdo == null)
            {
                if (!_hasFavouriteLastKnownPosition)
                {
                    RemoveFavouriteAnimalPin();
                    return;
                }
                position = _favouriteLastKnownPosition;
            }
            else
            {
                // An unloaded but known ZDO still has a current position, which is also stored as
                // the last known one.
                position = zdo.GetPosition();
                _favouriteLastKnownPosition = position;
                _hasFavouriteLastKnownPosition = true;
            }
        }

        if (_favouriteAnimalPin == null || !_favouritePinAnimal.Equals(_lastRiddenAnimal))
        {
            RemoveFavouriteAnimalPin();
            // The label depends on the dead and boar flags, and the name follows after a colon
            // when present, e.g. "Favourite Boar: Tusk".
            string pinLabel = _favouriteAnimalDead ? "$boarriding_favourite_boar_dead" : _favouriteAnimalIsBoar ? "$boarriding_favourite_boar" : "$boarriding_favourite_mount";
            // English fallbacks for when Localization is not yet available.
            string localizedLabel = Localization.instance != null ? Localization.instance.Localize(pinLabel)
                : (_favouriteAnimalDead ? "Favourite Boar died" : _favouriteAnimalIsBoar ? "Favourite Boar" : "Favourite Mount");
            string localizedName = Localization.instance != null ? Localization.instance.Localize(_favouriteAnimalName) : _favouriteAnimalName;
            string label = string.IsNullOrEmpty(localizedName) ? localizedLabel : localizedLabel + ": " + localizedName;
            _favouriteAnimalPin = map.AddPin(position, Minimap.PinType.Player, label, false, false);
            _favouritePinMap = map;
            _favouritePinAnimal = _lastRiddenAnimal;
            if (_favouriteAnimalIsBoar)
            {
                // The custom icon is loaded once and reused; if the file is missing, the pin keeps
                // its default icon.
                if (_favouriteBoarIcon == null) _favouriteBoarIcon = LoadModSprite("boar_favourite_map.png");
                if (_favouriteBoarIcon != null) _favouriteAnimalPin.m_icon = _favouriteBoarIcon;
            }

            _favouriteAnimalPin.m_doubleSize = false;
            Logger.LogInfo($"Favourite map pin created: {DescribeFavouriteState()}");
        }

        // Every pass moves the existing pin, so it tracks the animal in one-second steps.
        _favouriteAnimalPin.m_pos = position;
    }

    /// <summary>
    /// Once per game-time second, heals the loaded favourite by the configured amount when it is
    /// alive, tamed and stamped with this player's ID. Unless combat regeneration is on, it skips
    /// seconds in which the animal is attacking or has a target. The timer advances before the
    /// checks, so a failed check still waits a full second.
    /// </summary>
    private void UpdateFavouriteHealthRegeneration(Player player)
    {
        if (Time.time < _nextFavouriteHeal) return;
        _nextFavouriteHeal = Time.time + 1f;
        if (!player || _favouriteAnimalDead || _lastRiddenAnimal.IsNone() || ZNetScene.instance == null) return;
        GameObject animalObject = ZNetScene.instance.FindInstance(_lastRiddenAnimal);
        Character animal = animalObject ? animalObject.GetComponent<Character>() : null;
        Tameable animalTameable = animalObject ? animalObject.GetComponent<Tameable>() : null;
        ZNetView animalView = animalObject ? animalObject.GetComponent<ZNetView>() : null;
        if (!animal || animal.IsDead() || !animalTameable || !animalTameable.IsTamed() || !animalView || !animalView.IsValid()) return;
        if (animalView.GetZDO().GetLong(FavouriteOwnerKey, 0L) != player.GetPlayerID()) return;
        MonsterAI ai = animalObject.GetComponent<MonsterAI>();
        if (!FavouriteRegenerationInCombat.Value && (animal.InAttack() || ai && ai.GetTargetCreature() != null)) return;
        animal.Heal(FavouriteHealthRegeneration.Value, false);
    }

    /// <summary>
    /// Accumulates distance and active time for the boar being ridden and turns whole 25 m units
    /// and whole minutes into experience. Leaving or switching the boar, or disabling levels,
    /// clears the partial amounts.
    /// </summary>
    private void UpdateRidingProgression(Character riddenBoar)
    {
        if (!BoarLevelSystemEnabled.Value || !IsBoar(riddenBoar))
        {
            _progressionRiddenBoar = ZDOID.None;
            _progressionDistance = 0f;
            _progressionRideTime = 0f;
            return;
        }

        ZDOID id = riddenBoar.GetZDOID();
        if (!_progressionRiddenBoar.Equals(id))
        {
            _progressionRiddenBoar = id;
            _progressionLastPosition = riddenBoar.transform.position;
            _progressionDistance = 0f;
            _progressionRideTime = 0f;
        }

        // Only frame moves faster than 1 m/s (0.02 m in a 0.02 s frame) and under 10 m count, and
        // ride time counts only on those frames, so standing still earns no time experience.
        float moved = Vector3.Distance(_progressionLastPosition, riddenBoar.transform.position);
        _progressionLastPosition = riddenBoar.transform.position;
        // Ignore loading corrections and portal teleports.
        if (moved > 1f * Time.deltaTime && moved < 10f)
        {
            _progressionDistance += moved;
            _progressionRideTime += Time.deltaTime;
        }

        // Whole units are paid and the remainder carried. 62 m pays 2 units (8 experience at the
        // default 4, before the rate) and keeps 12 m.
        if (_progressionDistance >= 25f)
        {
            int units = Mathf.FloorToInt(_progressionDistance / 25f);
            _progressionDistance -= units * 25f;
            AwardBoarExperience(riddenBoar, units * BoarRidingDistanceExperience.Value);
        }

        // Same for time: 130 s pays 2 minutes (10 experience at the default 5) and keeps 10 s.
        if (_progressionRideTime >= 60f)
        {
            int minutes = Mathf.FloorToInt(_progressionRideTime / 60f);
            _progressionRideTime -= minutes * 60f;
            AwardBoarExperience(riddenBoar, minutes * BoarRidingTimeExperience.Value);
        }
    }

    /// <summary>
    /// Reads the stored level, never below 1. A boar without a valid ZNetView counts as level 1.
    /// </summary>
    internal static int GetBoarProgressionLevel(Character boar)
    {
        ZNetView znv = boar ? boar.GetComponent<ZNetView>() : null;
        return znv && znv.IsValid() ? Mathf.Max(1, znv.GetZDO().GetInt(BoarLevelKey, 1)) : 1;
    }

    /// <summary>
    /// Experience needed to advance from the given level: base × growth^(level − 1). With defaults
    /// 25 and 1.1 this is 25 at level 1, 27.5 at 2 and 30.25 at 3. 100 is returned before the
    /// plugin exists.
    /// </summary>
    internal static float GetExperienceRequiredForLevel(int level)
    {
        return Instance == null ? 100f : Instance.BoarBaseExperience.Value * Mathf.Pow(Instance.BoarExperienceGrowth.Value, Mathf.Max(0, level - 1));
    }

    /// <summary>
    /// Starts at level 1 and adds a level while a random roll stays below the chance, up to the
    /// maximum. At 0.45, P(level ≥ 2) is 0.45, P(≥ 3) is 0.2025 and P(≥ 4) about 0.091, so each
    /// further level is rarer by that factor.
    /// </summary>
    private static int RollWildBoarLevel()
    {
        if (Instance == null)
        {
            return 1;
        }

        int level = 1;
        int maximum = Mathf.Max(1, Instance.BoarMaximumLevel.Value);
        float nextLevelChance = Mathf.Clamp(Instance.WildBoarNextLevelChance.Value, 0.01f, 0.95f);
        while (level < maximum && UnityEngine.Random.value < nextLevelChance)
        {
            level++;
        }

        return level;
    }

    /// <summary>
    /// Sums the health gained for each level from 2 up to level. Game level 1 (no stars) uses the
    /// normal rate, 2 the one-star rate and 3 or more the two-star rate. Each completed five-level
    /// band adds the band increase to every later gain. Example, a normal boar at level 7 with
    /// defaults 1 and 0.5: levels 2–5 give 1 each, 6 and 7 give 1.5 each, total 7.
    /// </summary>
    private static float GetBoarHealthBonus(Character boar, int level)
    {
        if (Instance == null || level <= 1)
        {
            return 0f;
        }

        int stars = boar ? Mathf.Max(1, boar.GetLevel()) : 1;
        float perLevel = stars >= 3 ? Instance.TwoStarBoarHealthPerLevel.Value
            : stars == 2 ? Instance.OneStarBoarHealthPerLevel.Value
            : Instance.BoarHealthPerLevel.Value;
        float bonus = 0f;
        for (int learned = 2; learned <= level; learned++)
        {
            int increaseBands = (learned - 1) / 5;
            bonus += perLevel + increaseBands * Instance.BoarHealthIncreaseEveryFiveLevels.Value;
        }

        return bonus;
    }

    /// <summary>
    /// Removes a trailing " – Level " (en dash) or " - Level " suffix and what follows it. A suffix
    /// at position 0 is kept, and a missing boar yields "Boar".
    /// </summary>
    private static string GetBoarNameWithoutLevel(Character boar)
    {
        string name = boar ? boar.GetHoverName() : "Boar";
        int index = name.LastIndexOf(" – Level ", StringComparison.Ordinal);
        if (index < 0)
        {
            index = name.LastIndexOf(" - Level ", StringComparison.Ordinal);
        }

        return index > 0 ? name.Substring(0, index) : name;
    }

    /// <summary>
    /// Makes a boar the favourite without riding it; non-boars and a missing player are ignored.
    /// </summary>
    internal void SetFavouriteForTesting(Character boar)
    {
        Player player = Player.m_localPlayer;
        if (player && IsBoar(boar))
        {
            RememberFavourite(boar, player);
        }
    }

    /// <summary>
    /// Gives a boar its persistent level and applies the matching maximum health. Only the ZDO
    /// owner writes: level 1 for tamed boars, a rolled level for wild ones, and the current max
    /// health as base health the first time. Other clients clamp a missing level to 1 locally. The
    /// level is clamped to the configured maximum before the bonus is computed, so lowering the
    /// maximum reduces health without rewriting the stored level.
    /// </summary>
    internal static void EnsureBoarProgression(Character boar)
    {
        if (!boar || Instance == null || !Instance.BoarLevelSystemEnabled.Value || !IsBoar(boar))
        {
            return;
        }

        Tameable tameable = boar.GetComponent<Tameable>();
        ZNetView znv = boar.GetComponent<ZNetView>();
        if (!tameable || !znv || !znv.IsValid())
        {
            return;
        }

        ZDO zdo = znv.GetZDO();
        int level = zdo.GetInt(BoarLevelKey, 0);
        if (level <= 0 && znv.IsOwner())
        {
            level = tameable.IsTamed() ? 1 : RollWildBoarLevel();
            zdo.Set(BoarLevelKey, level);
            zdo.Set(BoarExperienceKey, 0f);
        }

        level = Mathf.Clamp(level <= 0 ? 1 : level, 1, Instance.BoarMaximumLevel.Value);
        float baseHealth = zdo.GetFloat(BoarBaseHealthKey, 0f);
        if (baseHealth <= 0f)
        {
            baseHealth = boar.GetMaxHealth();
            if (znv.IsOwner()) zdo.Set(BoarBaseHealthKey, baseHealth);
        }

        float desiredHealth = baseHealth + GetBoarHealthBonus(boar, level);
        // SetMaxHealth is called through reflection, and only when the difference exceeds 0.01, so
        // repeated calls leave an unchanged value alone.
        MethodInfo setMaximumHealth = AccessTools.Method(typeof(Character), "SetMaxHealth", new[] { typeof(float) });
        if (setMaximumHealth != null && Mathf.Abs(boar.GetMaxHealth() - desiredHealth) > 0.01f)
        {
            setMaximumHealth.Invoke(boar, new object[] { desiredHealth });
        }
    }

    /// <summary>
    /// Adds experience to a tamed boar and levels it up. Non-owners that cannot claim the ZDO, and
    /// boars at the maximum level, get nothing. The amount is multiplied by the experience rate
    /// plus a catch-up bonus, and several levels can be gained at once. The boar is then healed by
    /// its maximum-health increase, so current health rises with the new maximum.
    /// </summary>
    internal static void AwardBoarExperience(Character boar, float amount)
    {
        if (amount <= 0f || !boar || Instance == null || !Instance.BoarLevelSystemEnabled.Value || !IsBoar(boar))
        {
            return;
        }

        Tameable tameable = boar.GetComponent<Tameable>();
        ZNetView znv = boar.GetComponent<ZNetView>();
        if (!tameable || !tameable.IsTamed() || !znv || !znv.IsValid())
        {
            return;
        }

        // Ownership is claimed and then checked again; without it, the ZDO writes below are
        // skipped.
        if (!znv.IsOwner())
        {
            znv.ClaimOwnership();
        }

        if (!znv.IsOwner())
        {
            return;
        }

        EnsureBoarProgression(boar);
        ZDO zdo = znv.GetZDO();
        int level = Mathf.Clamp(zdo.GetInt(BoarLevelKey, 1), 1, Instance.BoarMaximumLevel.Value);
        if (level >= Instance.BoarMaximumLevel.Value)
        {
            return;
        }

        float effectiveRate = Instance.BoarExperienceRate.Value;
        Player player = Player.m_localPlayer;
        if (player)
        {
            // Catch-up compares the boar with the local player's Riding level halved plus one,
            // whoever earned the experience. Example: Riding 40 gives 21. A level-6 boar is 15
            // behind, clamp(15/15) = 1, so with bonus 2 the rate is 1.25 + 2 = 3.25. A level-16
            // boar is 5 behind and gets 1.25 + 0.67.
            float riderSkillLevel = player.GetSkillFactor(Skills.SkillType.Riding) * 100f;
            float comparableRidingLevel = 1f + riderSkillLevel * 0.5f;

            float catchUpMultiplier = Mathf.Clamp01(Mathf.Max(0f, comparableRidingLevel - level) / 15f)
                * Instance.BoarCatchUpMultiplier.Value;

            effectiveRate += catchUpMultiplier;
        }

        float experience = zdo.GetFloat(BoarExperienceKey, 0f) + amount * effectiveRate;
        bool leveledUp = false;
        float oldMaximumHealth = boar.GetMaxHealth();
        // Spends experience level by level. Example with defaults and 60 stored at level 1: 25
        // takes it to level 2 with 35 left, 27.5 to level 3 with 7.5 left, and 30.25 stops it.
        // Leftover experience stays stored, also at the maximum level.
        while (level < Instance.BoarMaximumLevel.Value)
        {
            float required = Instance.BoarBaseExperience.Value * Mathf.Pow(Instance.BoarExperienceGrowth.Value, level - 1);
            if (experience < required) break;
            experience -= required;
            level++;
            leveledUp = true;
        }

        zdo.Set(BoarLevelKey, level);
        zdo.Set(BoarExperienceKey, experience);
        EnsureBoarProgression(boar);
        // Heals by the health gained, never a negative amount.
        if (leveledUp) boar.Heal(Mathf.Max(0f, boar.GetMaxHealth() - oldMaximumHealth), false);

        if (leveledUp && Instance.ShowLevelUpEffect.Value && Player.m_localPlayer)
        {
            string format = Localization.instance != null
                ? Localization.instance.Localize("$boarriding_level_up_message")
                : "{0} - reached Level {1}";
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                string.Format(format, GetBoarNameWithoutLevel(boar), level));

            // Plays the Tameable's private soothe effect via reflection, calling Create with the
            // boar's position, identity rotation, the boar as parent and the values 1 and -1. It
            // is skipped when the field or method is missing.
            FieldInfo sootheEffectField = AccessTools.Field(typeof(Tameable), "m_sootheEffect");
            object effect = sootheEffectField != null ? sootheEffectField.GetValue(tameable) : null;
            MethodInfo create = effect != null ? AccessTools.Method(effect.GetType(), "Create", new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int) }) : null;
            if (create != null)
            {
                create.Invoke(effect, new object[] { boar.transform.position, Quaternion.identity, boar.transform, 1f, -1 });
            }
        }
    }

    /// <summary>
    /// Pays command experience at most once per boar per 30 s of game time. The cooldown starts
    /// even when AwardBoarExperience then pays nothing, for example at the maximum level.
    /// </summary>
    private void AwardCommandExperience(Character boar)
    {
        if (!boar || BoarCommandExperience.Value <= 0f)
        {
            return;
        }

        ZDOID id = boar.GetZDOID();
        if (_nextCommandExperience.TryGetValue(id, out float next) && Time.time < next)
        {
            return;
        }

        _nextCommandExperience[id] = Time.time + 30f;
        AwardBoarExperience(boar, BoarCommandExperience.Value);
    }

    /// <summary>
    /// Removes the pin from the map it was added to, then clears the pin, its animal and the map
    /// reference.
    /// </summary>
    private void RemoveFavouriteAnimalPin()
    {
        if (_favouriteAnimalPin != null && _favouritePinMap) _favouritePinMap.RemovePin(_favouriteAnimalPin);
        _favouriteAnimalPin = null;
        _favouritePinAnimal = ZDOID.None;
        _favouritePinMap = null;
    }

    /// <summary>
    /// Loads a PNG from the plugin's icons folder into an RGBA32 texture without mipmaps and wraps
    /// it in a centred sprite at 100 pixels per unit. Returns null before the plugin exists, when
    /// the file is missing, when decoding fails, or on any exception.
    /// </summary>
    internal static Sprite LoadModSprite(string filename)
    {
        if (Instance == null)
        {
            return null;
        }

        string iconPath = ResolveModAssetPath(System.IO.Path.Combine("icons", filename));
        if (!System.IO.File.Exists(iconPath))
        {
            return null;
        }

        try
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // ImageConversion.LoadImage(texture, bytes, markNonReadable) is found by reflection;
            // passing false keeps the texture readable.
            MethodInfo load = AccessTools.Method(typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (load == null || !(bool)load.Invoke(null, new object[] { texture, System.IO.File.ReadAllBytes(iconPath), false }))
            {
                return null;
            }

            texture.name = System.IO.Path.GetFileNameWithoutExtension(filename);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception e)
        {
            LogError("Icon could not be loaded: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Prefers the file next to the plugin DLL. Otherwise it returns the path inside a
    /// RideableBoars subfolder without checking it, so callers test for existence themselves.
    /// </summary>
    private static string ResolveModAssetPath(string relativePath)
    {
        string directory = System.IO.Path.GetDirectoryName(Instance.Info.Location);
        string directPath = System.IO.Path.Combine(directory, relativePath);
        if (System.IO.File.Exists(directPath))
        {
            return directPath;
        }

        return System.IO.Path.Combine(directory, "RideableBoars", relativePath);
    }
    /// <summary>
    /// Closes the radial through its private Close method, passing true.
    /// </summary>
    private static void CloseCommandWheel(Valheim.UI.RadialBase radial)
    {
        if (radial) AccessTools.Method(typeof(Valheim.UI.RadialBase), "Close").Invoke(radial, new object[] { true });
    }

    /// <summary>
    /// Builds readable text such as "Left Shift + E", or "Umschalt + E" when German is selected.
    /// Unknown modifiers use their KeyCode name, and the main key always comes last.
    /// </summary>
    internal static string GetLocalizedShortcut(KeyboardShortcut shortcut)
    {
        bool german = Localization.instance != null && (string.Equals(Localization.instance.GetSelectedLanguage(), "German", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Localization.instance.GetSelectedLanguage(), "Deutsch", StringComparison.OrdinalIgnoreCase));
        var parts = new List<string>();
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (modifier == KeyCode.LeftShift) parts.Add(german ? "Umschalt" : "Left Shift");
            else if (modifier == KeyCode.RightShift) parts.Add(german ? "Umschalt rechts" : "Right Shift");
            else if (modifier == KeyCode.LeftControl) parts.Add(german ? "Strg" : "Left Control");
            else if (modifier == KeyCode.RightControl) parts.Add(german ? "Strg rechts" : "Right Control");
            else if (modifier == KeyCode.LeftAlt) parts.Add(german ? "Alt" : "Left Alt");
            else if (modifier == KeyCode.RightAlt) parts.Add(german ? "Alt Gr" : "Right Alt");
            else parts.Add(modifier.ToString());
        }
        parts.Add(shortcut.MainKey.ToString());
        return string.Join(" + ", parts.ToArray());
    }

    /// <summary>
    /// A character counts as a boar when its GameObject name begins with "Boar", ignoring case,
    /// which also covers instantiated copies whose names carry a suffix.
    /// </summary>
    internal static bool IsBoar(Character character) => character && character.gameObject.name.StartsWith("Boar", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only when the Tameable has a saddle object and its private HaveSaddle returns true.
    /// </summary>
    internal static bool HasSaddle(Tameable tameable)
    {
        if (!tameable || !tameable.m_saddle) return false;
        MethodInfo method = AccessTools.Method(typeof(Tameable), "HaveSaddle");
        return method != null && (bool)method.Invoke(tameable, null);
    }

    /// <summary>
    /// Runs one wheel command and always returns true after showing a centre message. Eject and the
    /// two scope switches work even for a dead favourite, but movement commands are refused while
    /// it is dead, in either scope. In favourite scope the loaded boar is used, re-resolved from
    /// saved data when the ID no longer points to a tamed boar.
    /// </summary>
    internal bool CommandLastBoar(BoarCommand command)
    {
        Player player = Player.m_localPlayer;
        if (command == BoarCommand.EjectRider)
        {
            return EjectFavouriteRider(player);
        }

        if (command == BoarCommand.TargetFavourite)
        {
            // Switching scope first puts every loaded tamed boar following the player into
            // waiting, so none keeps following under the old scope.
            ResetLoadedBoarCommands(player);
            _commandAllTamedBoars = false;
            return ShowCommandMessage("$boarriding_scope_favourite");
        }

        if (command == BoarCommand.TargetAll)
        {
            ResetLoadedBoarCommands(player);
            _commandAllTamedBoars = true;
            return ShowCommandMessage("$boarriding_scope_all");
        }

        if (_favouriteAnimalDead)
        {
            return ShowCommandMessage("$boarriding_favourite_dead_command");
        }

        if (_commandAllTamedBoars)
        {
            return CommandAllLoadedBoars(command, player);
        }

        if (!player || _lastRiddenBoar.IsNone())
        {
            return ShowCommandMessage("$boarriding_no_boar");
        }

        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(_lastRiddenBoar) : null;
        Tameable tameable = target ? target.GetComponent<Tameable>() : null;
        Character targetCharacter = target ? target.GetComponent<Character>() : null;
        if (!target || !targetCharacter || !IsBoar(targetCharacter) || !tameable || !tameable.IsTamed())
        {
            // When the stored ID finds nothing or a wrong object, a match is searched by name,
            // owner and position. A found ZDO also replaces the stored IDs.
            if (TryResolveFavouriteBoarZdo(player) != null && ZNetScene.instance)
            {
                target = ZNetScene.instance.FindInstance(_lastRiddenBoar);
            }
        }

        // Only Recall reaches an unloaded favourite; other commands fall through to "no boar".
        if (!target && command == BoarCommand.Recall)
        {
            return RecallUnloadedFavouriteBoar(player);
        }

        Tameable loadedTameable = target ? target.GetComponent<Tameable>() : null;
        MonsterAI loadedAi = target ? target.GetComponent<MonsterAI>() : null;
        if (!loadedTameable || !loadedTameable.IsTamed() || !loadedAi)
        {
            return ShowCommandMessage("$boarriding_no_boar");
        }

        float distance = Vector3.Distance(player.transform.position, target.transform.position);
        // Follow uses Follow Range (15 m by default) and Recall uses Recall Range (200 m); Wait
        // and Roam have no limit.
        if (command == BoarCommand.Follow && distance > FollowRange.Value)
        {
            return ShowCommandMessage("$boarriding_follow_too_far");
        }

        if (command == BoarCommand.Recall && distance > RecallRange.Value)
        {
            return ShowCommandMessage("$boarriding_out_of_range");
        }
        // Any command except Wait makes other boars following the player stop, so at most the
        // favourite keeps following.
        if (command != BoarCommand.Wait)
        {
            StopOtherBoarsFollowingPlayer(player, target);
        }

        ApplyCommandState(loadedTameable, loadedAi, player, command);
        // Experience is paid after the state change, subject to the per-boar cooldown.
        AwardCommandExperience(target.GetComponent<Character>());
        string message = command == BoarCommand.Roam ? "$boarriding_roaming"
            : command == BoarCommand.Wait ? "$boarriding_waiting"
            : command == BoarCommand.Recall ? "$boarriding_recalled" : "$boarriding_following";
        return ShowCommandMessage(message);
    }

    /// <summary>
    /// Moves an unloaded favourite next to the player by rewriting its ZDO position. The range
    /// check uses the saved position, or the player's own position when none is known, which makes
    /// the distance 0 so the check passes. If no ZDO can be found, one is requested and the command
    /// reports no boar.
    /// </summary>
    private bool RecallUnloadedFavouriteBoar(Player player)
    {
        if (!player || ZDOMan.instance == null)
        {
            return ShowCommandMessage("$boarriding_no_boar");
        }

        Vector3 targetPosition = _hasFavouriteLastKnownPosition ? _favouriteLastKnownPosition : player.transform.position;
        float distance = Vector3.Distance(player.transform.position, targetPosition);
        if (distance > RecallRange.Value)
        {
            Logger.LogInfo($"Unloaded favourite recall rejected: animal={FormatZdoId(_lastRiddenBoar)}, distance={distance.ToString("F1", CultureInfo.InvariantCulture)}, range={RecallRange.Value.ToString("F1", CultureInfo.InvariantCulture)}.");
            return ShowCommandMessage("$boarriding_out_of_range");
        }

        ZDO zdo = ZDOMan.instance.GetZDO(_lastRiddenBoar);
        // A ZDO whose prefab hash is not the Boar prefab counts as unresolved and is searched for
        // instead.
        if (zdo == null || zdo.GetPrefab() != "Boar".GetStableHashCode())
        {
            zdo = TryResolveFavouriteBoarZdo(player);
        }

        if (zdo == null)
        {
            ZDOMan.instance.RequestZDO(_lastRiddenBoar);
            Logger.LogWarning($"Favourite recall could not resolve boar {FormatZdoId(_lastRiddenBoar)} in world {_favouriteWorldUid}. A ZDO request was sent.");
            return ShowCommandMessage("$boarriding_no_boar");
        }

        targetPosition = zdo.GetPosition();

        // Target spot: 3 m behind and 1.5 m to the right of the player, 0.2 m above the terrain
        // height, or above the player's height when no ground height is found.
        Vector3 destination = player.transform.position - player.transform.forward * 3f + player.transform.right * 1.5f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(destination, out float groundHeight))
        {
            destination.y = groundHeight + 0.2f;
        }
        else
        {
            destination.y = player.transform.position.y + 0.2f;
        }

        zdo.SetPosition(destination);
        _favouriteLastKnownPosition = destination;
        _hasFavouriteLastKnownPosition = true;
        SaveFavourite();
        if (_favouriteAnimalPin != null) _favouriteAnimalPin.m_pos = destination;
        Logger.LogInfo($"Recalled unloaded favourite boar {FormatZdoId(_lastRiddenBoar)} from {targetPosition.ToString("F1")} to {destination.ToString("F1")}.");
        return ShowCommandMessage("$boarriding_recalled");
    }

    /// <summary>
    /// Searches all Boar ZDOs for the favourite when its stored ID fails, and adopts the best match
    /// as both favourite IDs. It needs a saved position, and candidates must be tamed. The stored
    /// ID is skipped when its loaded object is not a tamed boar. A candidate needs the same tamed
    /// name or this player's owner stamp, except that a favourite without a name accepts any tamed
    /// boar within 8 m.
    /// </summary>
    private ZDO TryResolveFavouriteBoarZdo(Player player)
    {
        if (ZDOMan.instance == null || !_hasFavouriteLastKnownPosition) return null;
        var boars = new List<ZDO>();
        int index = 0;
        // The iterative query is repeated until it reports completion, filling the list across
        // calls through the index cursor.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Boar", boars, ref index)) { }

        string expectedName = StripBoarLevelSuffix(_favouriteAnimalName);
        ZDO best = null;
        float bestScore = float.MaxValue;
        foreach (ZDO candidate in boars)
        {
            if (candidate == null || !candidate.IsValid() || !candidate.GetBool(ZDOVars.s_tamed)) continue;
            if (candidate.m_uid.Equals(_lastRiddenBoar) && ZNetScene.instance != null)
            {
                GameObject loaded = ZNetScene.instance.FindInstance(candidate.m_uid);
                Character loadedCharacter = loaded ? loaded.GetComponent<Character>() : null;
                Tameable loadedTameable = loaded ? loaded.GetComponent<Tameable>() : null;
                if (loaded && (!IsBoar(loadedCharacter) || !loadedTameable || !loadedTameable.IsTamed()))
                {
                    continue;
                }
            }
            string candidateName = candidate.GetString(ZDOVars.s_tamedName, string.Empty);
            bool sameName = !string.IsNullOrEmpty(expectedName) && string.Equals(candidateName, expectedName, StringComparison.OrdinalIgnoreCase);
            bool sameOwner = player && candidate.GetLong(FavouriteOwnerKey, 0L) == player.GetPlayerID();
            float distance = Vector3.Distance(_favouriteLastKnownPosition, candidate.GetPosition());
            if (!sameName && !sameOwner && (!string.IsNullOrEmpty(expectedName) || distance > 8f)) continue;
            // Lower is better: a missing name match adds 1000 and a missing owner match 100 to the
            // distance. A name match 50 m away without the stamp scores 150 and beats a stamped
            // boar 20 m away without the name, at 1020.
            float score = distance + (sameName ? 0f : 1000f) + (sameOwner ? 0f : 100f);
            if (score < bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        if (best == null) return null;
        ZDOID oldId = _lastRiddenBoar;
        _lastRiddenBoar = best.m_uid;
        _lastRiddenAnimal = best.m_uid;
        _favouriteLastKnownPosition = best.GetPosition();
        _hasFavouriteLastKnownPosition = true;
        SaveFavourite(true);
        Logger.LogInfo($"Resolved favourite boar ZDO from {FormatZdoId(oldId)} to {FormatZdoId(best.m_uid)} by persistent world data.");
        return best;
    }

    /// <summary>
    /// Same suffix removal as GetBoarNameWithoutLevel, but null or empty input gives an empty
    /// string.
    /// </summary>
    private static string StripBoarLevelSuffix(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        int index = name.LastIndexOf(" – Level ", StringComparison.Ordinal);
        if (index < 0) index = name.LastIndexOf(" - Level ", StringComparison.Ordinal);
        return index > 0 ? name.Substring(0, index) : name;
    }

    /// <summary>
    /// Asks the rider's client to dismount from the loaded favourite. It requires this player's
    /// owner stamp on the boar and a saddle user other than this player's own peer ID. The RPC is
    /// routed to that user ID with the boar ID and this player's ID, which OnKickRider checks
    /// against the boar's stamp.
    /// </summary>
    private bool EjectFavouriteRider(Player player)
    {
        if (!player || _lastRiddenBoar.IsNone() || ZNetScene.instance == null)
        {
            return ShowCommandMessage("$boarriding_no_boar");
        }

        GameObject favourite = ZNetScene.instance.FindInstance(_lastRiddenBoar);
        Character boar = favourite ? favourite.GetComponent<Character>() : null;
        ZNetView znv = favourite ? favourite.GetComponent<ZNetView>() : null;
        if (!boar || !IsBoar(boar) || !znv || !znv.IsValid())
        {
            return ShowCommandMessage("$boarriding_no_boar");
        }

        if (znv.GetZDO().GetLong(FavouriteOwnerKey, 0L) != player.GetPlayerID())
        {
            return ShowCommandMessage("$boarriding_not_owner");
        }

        long rider = znv.GetZDO().GetLong(ZDOVars.s_user, 0L);
        if (rider == 0L || rider == player.GetZDOID().UserID)
        {
            return ShowCommandMessage("$boarriding_no_other_rider");
        }

        EnsureKickRpcRegistered();
        if (_registeredKickRpc == null)
        {
            return ShowCommandMessage("$boarriding_no_other_rider");
        }

        _registeredKickRpc.InvokeRoutedRPC(rider, KickRiderRpc, _lastRiddenBoar, player.GetPlayerID());
        return ShowCommandMessage("$boarriding_eject_sent");
    }

    /// <summary>
    /// Puts every other loaded tamed boar that follows the player into waiting, not roaming.
    /// Command is called only on boars currently following, the same way ApplyCommandState uses it
    /// to switch following.
    /// </summary>
    private static void StopOtherBoarsFollowingPlayer(Player player, GameObject favourite)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsBoar(character) || character.gameObject == favourite) continue;
            Tameable otherTameable = character.GetComponent<Tameable>();
            MonsterAI otherAi = character.GetComponent<MonsterAI>();
            if (otherTameable && otherTameable.IsTamed() && otherAi && otherAi.GetFollowTarget() == player.gameObject)
            {
                BoarWaitState state = character.GetComponent<BoarWaitState>();
                if (!state) state = character.gameObject.AddComponent<BoarWaitState>();
                state.Waiting = true;
                state.FreeRoam = false;
                otherTameable.Command(player, false);
            }
        }
    }

    /// <summary>
    /// Like the method above, but it also covers the favourite and leaves FreeRoam unchanged.
    /// </summary>
    private static void ResetLoadedBoarCommands(Player player)
    {
        if (!player) return;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsBoar(character)) continue;
            Tameable otherTameable = character.GetComponent<Tameable>();
            MonsterAI otherAi = character.GetComponent<MonsterAI>();
            if (otherTameable && otherTameable.IsTamed() && otherAi && otherAi.GetFollowTarget() == player.gameObject)
            {
                BoarWaitState state = character.GetComponent<BoarWaitState>();
                if (!state) state = character.gameObject.AddComponent<BoarWaitState>();
                state.Waiting = true;
                otherTameable.Command(player, false);
            }
        }
    }

    /// <summary>
    /// Applies the command to every loaded tamed boar. Follow and Recall skip boars outside their
    /// ranges, while Wait and Roam reach all of them. Recall here moves no unloaded boar and
    /// reports with the following message; no boar reached gives the "none found" message.
    /// </summary>
    private bool CommandAllLoadedBoars(BoarCommand command, Player player)
    {
        if (!player) return false;
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsBoar(character)) continue;
            Tameable tameable = character.GetComponent<Tameable>();
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (!tameable || !tameable.IsTamed() || !ai) continue;
            float distance = Vector3.Distance(player.transform.position, character.transform.position);
            if (command == BoarCommand.Follow && distance > FollowRange.Value) continue;
            if (command == BoarCommand.Recall && distance > RecallRange.Value) continue;
            ApplyCommandState(tameable, ai, player, command);
            AwardCommandExperience(character);
            count++;
        }

        if (count == 0) return ShowCommandMessage("$boarriding_no_loaded_boars");
        return ShowCommandMessage(command == BoarCommand.Roam ? "$boarriding_roaming" : command == BoarCommand.Wait ? "$boarriding_waiting" : "$boarriding_following");
    }

    /// <summary>
    /// Sets the boar's wait state and follow target. Roam clears waiting, enables free roaming,
    /// stops following the player and resets the patrol point. Wait, Follow and Recall set waiting
    /// only for Wait, and call Command only when the follow state must change: to start following
    /// the player, or to stop following anything when waiting.
    /// </summary>
    private static void ApplyCommandState(Tameable tameable, MonsterAI ai, Player player, BoarCommand command)
    {
        BoarWaitState state = tameable.GetComponent<BoarWaitState>();
        if (!state)
        {
            state = tameable.gameObject.AddComponent<BoarWaitState>();
        }

        if (command == BoarCommand.Roam)
        {
            state.Waiting = false;
            state.FreeRoam = true;
            if (ai.GetFollowTarget() == player.gameObject)
            {
                tameable.Command(player, false);
            }
            ai.ResetPatrolPoint();
        }
        else
        {
            state.Waiting = command == BoarCommand.Wait;
            state.FreeRoam = false;
            GameObject following = ai.GetFollowTarget();
            bool wantsFollow = command != BoarCommand.Wait;
            bool followingPlayer = following == player.gameObject;
            if ((wantsFollow && !followingPlayer) || (!wantsFollow && following != null))
            {
                tameable.Command(player, false);
            }
        }
    }

    /// <summary>
    /// Shows a centre message to the local player, if any, and returns true so callers can return
    /// it directly.
    /// </summary>
    private static bool ShowCommandMessage(string text)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        return true;
    }

    /// <summary>
    /// Teardown: removes the pin, unpatches, destroys the radial config, and unloads the bundle
    /// with false, which keeps assets already loaded from it.
    /// </summary>
    private void OnDestroy()
    {
        RemoveFavouriteAnimalPin();
        if (_harmony != null) _harmony.UnpatchSelf();
        if (_commandRadial != null) UnityEngine.Object.Destroy(_commandRadial);
        if (SaddleAssetBundle != null) SaddleAssetBundle.Unload(false);
    }

    /// <summary>
    /// Loads the saddle AssetBundle next to the plugin and fills the three tier slots by asset
    /// name. Missing files, load failures and exceptions are logged and leave slots empty, which
    /// makes AddVisibleSaddleModel fall back to the cloned item model.
    /// </summary>
    private void LoadCustomSaddleAssets()
    {
        if (HeadlessServer)
        {
            Logger.LogInfo("Headless server: skipping saddle graphics; riding and saddle registration remain enabled.");
            return;
        }

        try
        {
            string path = ResolveModAssetPath("rideableboars_saddles");
            if (!System.IO.File.Exists(path))
            {
                Logger.LogWarning("Custom saddle AssetBundle was not found: " + path);
                return;
            }

            SaddleAssetBundle = AssetBundle.LoadFromFile(path);
            if (SaddleAssetBundle == null)
            {
                Logger.LogError("Custom saddle AssetBundle could not be loaded.");
                return;
            }

            foreach (GameObject loaded in SaddleAssetBundle.LoadAllAssets<GameObject>())
            {
                if (loaded.name == "BoarSaddle_NoStars") CustomSaddleVisuals[0] = loaded;
                else if (loaded.name == "BoarSaddle_OneStar") CustomSaddleVisuals[1] = loaded;
                else if (loaded.name == "BoarSaddle_TwoStars") CustomSaddleVisuals[2] = loaded;
            }

            int count = 0;
            foreach (GameObject visual in CustomSaddleVisuals)
            {
                if (visual) count++;
            }

            Logger.LogInfo("Loaded custom boar saddle models: " + count + "/3.");
        }
        catch (Exception e)
        {
            Logger.LogError("Custom saddle assets failed to load: " + e);
        }
    }

    /// <summary>
    /// Both helpers dereference Instance and throw before Awake has run.
    /// </summary>
    internal static void LogInfo(string message) => Instance.Logger.LogInfo(message);
    internal static void LogError(string message) => Instance.Logger.LogError(message);
    /// <summary>
    /// Requests control of the boar's saddle for the player even without a saddle item, and starts
    /// a buck-off timer for a wild boar. Returns true once the request is sent, not once control is
    /// granted.
    /// </summary>
    internal static bool StartBarebackRide(Tameable tameable, Humanoid user)
    {
        Player player = user as Player;
        if (!tameable || !tameable.m_saddle || !player) return false;
        ZNetView view = (ZNetView)AccessTools.Field(typeof(Sadle), "m_nview").GetValue(tameable.m_saddle);
        if (!view || !view.IsValid()) return false;
        long userId = player.GetZDOID().UserID;
        view.InvokeRPC("RequestControl", new object[] { userId });
        if (!tameable.IsTamed()) Instance.StartCoroutine(BuckOffWildBoar(tameable.m_saddle, player, userId));
        return true;
    }
    /// <summary>
    /// Ends a wild bareback ride after 10 s of scaled game time. It releases control on the saddle
    /// if the saddle still exists, and dismounts the player only if they are still on that saddle.
    /// </summary>
    private static IEnumerator BuckOffWildBoar(Sadle saddle, Player player, long userId)
    {
        int id = saddle.GetInstanceID();
        // A saddle already timing out keeps its first timer.
        if (!WildBarebackRides.Add(id)) yield break;
        yield return new WaitForSeconds(10f);
        if (saddle)
        {
            ZNetView view = (ZNetView)AccessTools.Field(typeof(Sadle), "m_nview").GetValue(saddle);
            if (view && view.IsValid()) view.InvokeRPC("ReleaseControl", new object[] { userId });
        }
        if (player && player.GetDoodadController() as Sadle == saddle)
        {
            player.StopDoodadControl();
            if (player.IsAttached()) player.AttachStop();
        }
        WildBarebackRides.Remove(id);
        LogInfo("The wild boar threw off its rider after 10 seconds.");
    }

    /// <summary>
    /// Needs the Boar, Lox and SaddleLox prefabs and logs and stops when one is missing. It clones
    /// the saddle item and registers it in both the prefab list and the private hash lookup, so it
    /// can be spawned by name hash. It then registers item and recipe if ObjectDB exists and builds
    /// the boar's mount. Any exception is logged and stops the remaining steps.
    /// </summary>
    internal static void RegisterNetworkAndBoar(ZNetScene scene)
    {
        try
        {
            GameObject loxSaddle = scene.GetPrefab("SaddleLox");
            GameObject boar = scene.GetPrefab("Boar");
            GameObject lox = scene.GetPrefab("Lox");
            if (!loxSaddle || !boar || !lox)
            {
                Instance.Logger.LogError("Boar, Lox, or SaddleLox was not found.");
                return;
            }

            EnsureSaddleItemPrefab(loxSaddle);
            // The Contains check keeps repeated registration from listing the item twice; the hash
            // table entry is simply overwritten.
            if (!scene.m_prefabs.Contains(SaddleItemPrefab)) scene.m_prefabs.Add(SaddleItemPrefab);
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene))[ItemPrefabName.GetStableHashCode()] = SaddleItemPrefab;

            if (ObjectDB.instance != null) RegisterItemAndRecipe(ObjectDB.instance);
            ConfigureBoarPrefab(boar, lox);
        }
        catch (Exception e) { Instance.Logger.LogError("Registration failed: " + e); }
    }

    /// <summary>
    /// Clones SaddleLox once into the BoarSaddle template. The source is deactivated during
    /// Instantiate so the clone is created inactive and its components do not start, then the
    /// source's state is restored. The template survives scene loads, drops as itself and uses the
    /// mod's name tokens.
    /// </summary>
    private static void EnsureSaddleItemPrefab(GameObject loxSaddleItem)
    {
        if (SaddleItemPrefab || !loxSaddleItem) return;
        bool wasActive = loxSaddleItem.activeSelf;
        loxSaddleItem.SetActive(false);
        SaddleItemPrefab = UnityEngine.Object.Instantiate(loxSaddleItem);
        loxSaddleItem.SetActive(wasActive);
        SaddleItemPrefab.name = ItemPrefabName;
        UnityEngine.Object.DontDestroyOnLoad(SaddleItemPrefab);
        ItemDrop item = SaddleItemPrefab.GetComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = SaddleItemPrefab;
        item.m_itemData.m_shared.m_name = "$boarriding_saddle_name";
        item.m_itemData.m_shared.m_description = "$boarriding_saddle_description";
    }
    /// <summary>
    /// Gives the Boar prefab a saddle mount. An existing "BoarSaddleMount" child is reused, so
    /// repeated registration adds no copies; otherwise the Lox saddle is cloned inactive, placed by
    /// the config values and fitted with a rider point, visual model and collider. Either way the
    /// Tameable gets the saddle, the saddle item and drop-on-death, plus the bareback hitbox and a
    /// BoarStarSpeed component.
    /// </summary>
    private static void ConfigureBoarPrefab(GameObject boar, GameObject lox)
    {
        Tameable boarTameable = boar.GetComponent<Tameable>();
        Tameable loxTameable = lox.GetComponent<Tameable>();
        if (!boarTameable || !loxTameable || !loxTameable.m_saddle)
        {
            Instance.Logger.LogError("Saddle components are missing from the Boar or Lox prefab.");
            return;
        }

        Transform existing = boar.transform.Find("BoarSaddleMount");
        Sadle saddle;
        if (existing)
        {
            saddle = existing.GetComponent<Sadle>();
        }
        else
        {
            GameObject original = loxTameable.m_saddle.gameObject;
            bool wasActive = original.activeSelf;
            original.SetActive(false);
            GameObject mount = UnityEngine.Object.Instantiate(original);
            original.SetActive(wasActive);
            mount.transform.SetParent(boar.transform, false);
            mount.name = "BoarSaddleMount";
            // The copy stays inactive in the prefab, so spawned boars start with the mount hidden.
            mount.SetActive(false);
            mount.transform.localPosition = new Vector3(Instance.SaddleX.Value, Instance.SaddleY.Value, Instance.SaddleZ.Value);
            mount.transform.localRotation = Quaternion.identity;
            mount.transform.localScale = Vector3.one * Instance.SaddleScale.Value;

            saddle = mount.GetComponent<Sadle>();
            if (saddle)
            {
                // The attach point is parented to the boar, not to the scaled mount, so the saddle
                // scale does not shrink the rider offsets. Its height is 0.7 plus Rider Y, which
                // is 0.95 with the default.
                GameObject rider = new GameObject("BoarRiderAttachPoint");
                rider.transform.SetParent(boar.transform, false);
                rider.transform.localPosition = new Vector3(Instance.RiderX.Value, 0.7f + Instance.RiderY.Value, Instance.RiderZ.Value);
                rider.transform.localRotation = Quaternion.identity;
                saddle.m_attachPoint = rider.transform;
                saddle.m_detachOffset = new Vector3(1.5f, 0.5f, 0f);
                saddle.m_hoverText = "$boarriding_saddle_name";
            }
            AddVisibleSaddleModel(mount);
            ConfigureSaddleInteractionCollider(mount);
        }

        if (!saddle)
        {
            Instance.Logger.LogError("The copied Lox saddle has no saddle component.");
            return;
        }

        saddle.m_maxUseRange = 10f;
        boarTameable.m_saddle = saddle;
        boarTameable.m_saddleItem = SaddleItemPrefab.GetComponent<ItemDrop>();
        boarTameable.m_dropSaddleOnDeath = true;
        ConfigureBarebackInteraction(boar, saddle.gameObject);
        if (!boar.GetComponent<BoarStarSpeed>()) boar.AddComponent<BoarStarSpeed>();
        Instance.Logger.LogInfo("Boars can now be ridden.");
    }

    /// <summary>
    /// Builds or reuses a trigger box under the mount on the boar's layer, holding a
    /// BoarBarebackInteraction component. Its size is in the mount's local space: with the default
    /// 0.36 mount scale, 2.8 × 1.16 × 1.52 becomes about 1.01 × 0.42 × 0.55 relative to the boar.
    /// </summary>
    private static void ConfigureBarebackInteraction(GameObject boar, GameObject mount)
    {
        Transform existing = mount.transform.Find("BoarBarebackInteraction");
        GameObject hitbox = existing ? existing.gameObject : new GameObject("BoarBarebackInteraction");
        hitbox.transform.SetParent(mount.transform, false);
        hitbox.transform.localPosition = Vector3.zero;
        hitbox.transform.localRotation = Quaternion.identity;
        hitbox.transform.localScale = Vector3.one;
        hitbox.layer = boar.layer;
        BoxCollider box = hitbox.GetComponent<BoxCollider>();
        if (!box) box = hitbox.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.56f, 0.04f);
        box.size = new Vector3(2.8f, 1.16f, 1.52f);
        box.isTrigger = true;
        if (!hitbox.GetComponent<BoarBarebackInteraction>()) hitbox.AddComponent<BoarBarebackInteraction>();
    }

    /// <summary>
    /// Disables every collider copied from the Lox saddle, including children, then adds or reuses
    /// a trigger box on the mount itself and leaves it disabled too.
    /// </summary>
    private static void ConfigureSaddleInteractionCollider(GameObject mount)
    {
        foreach (Collider piece in mount.GetComponentsInChildren<Collider>(true)) piece.enabled = false;
        BoxCollider box = mount.GetComponent<BoxCollider>();
        if (!box) box = mount.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.78f, 0.02f);
        box.size = new Vector3(2.35f, 0.78f, 1.52f);
        box.isTrigger = true;
        box.enabled = false;
    }


    /// <summary>
    /// Adds the visible saddle under the mount. It is skipped on headless servers, without an item
    /// template, or when a "BoarSaddleVisual" child exists. With all three custom models loaded,
    /// one instance per tier is added and only the no-star one starts active; otherwise the cloned
    /// item is stripped down to its mesh.
    /// </summary>
    private static void AddVisibleSaddleModel(GameObject mount)
    {
        if (HeadlessServer)
        {
            return;
        }

        if (!SaddleItemPrefab || mount.transform.Find("BoarSaddleVisual")) return;
        bool hasCustomModels = true;
        foreach (GameObject visual in CustomSaddleVisuals)
        {
            if (!visual) hasCustomModels = false;
        }

        if (hasCustomModels)
        {
            float saddleScale = Mathf.Max(0.001f, Instance.SaddleScale.Value);
            float noStarExtraScale = Mathf.Max(0.001f, Instance.NormalBoarSaddleScale.Value);
            // The size multiplier is clamped to 0.3–1.5, and both scales are floored at 0.001 so
            // the division below cannot divide by zero.
            float sizeMultiplier = Mathf.Clamp(Instance.CustomSaddleSizeMultiplier.Value, 0.3f, 1.5f);
            for (int starIndex = 0; starIndex < CustomSaddleVisuals.Length; starIndex++)
            {
                GameObject customVisual = UnityEngine.Object.Instantiate(CustomSaddleVisuals[starIndex]);
                customVisual.name = "BoarSaddleVisual_Custom_" + starIndex;
                customVisual.transform.SetParent(mount.transform, false);
                customVisual.transform.localPosition = Vector3.zero;
                customVisual.transform.localRotation = Quaternion.identity;
                float extraScale = starIndex == 0 ? noStarExtraScale : 1f;
                // Dividing by the mount scale, and for slot 0 also by the no-star multiplier,
                // cancels those factors when the mount carries them, leaving asset scale × size.
                // Example: asset scale 1, size 0.68 and mount 0.36 give a local scale of 1.89 and
                // a world scale of 0.68.
                customVisual.transform.localScale = CustomSaddleVisuals[starIndex].transform.localScale * sizeMultiplier / (saddleScale * extraScale);
                customVisual.SetActive(starIndex == 0);
            }

            Instance.Logger.LogInfo("Added three custom star-sized Boar Saddle models.");
            return;
        }

        GameObject visualItem = UnityEngine.Object.Instantiate(SaddleItemPrefab);
        visualItem.name = "BoarSaddleVisual";
        visualItem.SetActive(false);
        // Everything except Transforms, mesh filters and renderers is destroyed immediately, so no
        // item logic or physics from the drop prefab runs on the decoration.
        foreach (Component c in visualItem.GetComponentsInChildren<Component>(true))
        {
            if (c && !(c is Transform) && !(c is MeshFilter) && !(c is Renderer)) UnityEngine.Object.DestroyImmediate(c);
        }

        visualItem.transform.SetParent(mount.transform, false);
        visualItem.transform.localPosition = Vector3.zero;
        visualItem.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        visualItem.transform.localScale = Vector3.one;
        visualItem.SetActive(true);
        Instance.Logger.LogInfo("Added visible Boar Saddle model (renderers: " + visualItem.GetComponentsInChildren<Renderer>(true).Length + ").");
    }

    /// <summary>
    /// Adds the saddle item and its workbench recipe to an ObjectDB that already holds items. The
    /// item is made from ObjectDB's SaddleLox if it does not exist yet, and lookups are rebuilt
    /// with the private UpdateRegisters. The recipe needs ZNetScene for the workbench. Item and
    /// recipe are added only when absent, so repeated calls leave single entries, and exceptions
    /// are logged.
    /// </summary>
    internal static void RegisterItemAndRecipe(ObjectDB db)
    {
        try
        {
            if (db == null || db.m_items.Count == 0)
                return;

            if (!SaddleItemPrefab)
                EnsureSaddleItemPrefab(db.GetItemPrefab("SaddleLox"));
            if (!SaddleItemPrefab)
                return;

            if (!db.m_items.Contains(SaddleItemPrefab))
                db.m_items.Add(SaddleItemPrefab);
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);

            if (ZNetScene.instance == null) return;

            if (!SaddleRecipe)
            {
                GameObject workbench = ZNetScene.instance.GetPrefab("piece_workbench");
                SaddleRecipe = ScriptableObject.CreateInstance<Recipe>();
                SaddleRecipe.name = "Recipe_BoarSaddle";
                SaddleRecipe.m_item = SaddleItemPrefab.GetComponent<ItemDrop>();
                SaddleRecipe.m_amount = 1;
                SaddleRecipe.m_enabled = true;
                SaddleRecipe.m_craftingStation = workbench.GetComponent<CraftingStation>();
                // Requires a level 2 workbench and costs 5 leather scraps, 2 deer hides and 4
                // bronze nails, each marked recoverable.
                SaddleRecipe.m_minStationLevel = 2;
                SaddleRecipe.m_resources = new[]
                {
                    Requirement(db, "LeatherScraps", 5),
                    Requirement(db, "DeerHide", 2),
                    Requirement(db, "BronzeNails", 4)
                };
            }

            if (!db.m_recipes.Contains(SaddleRecipe))
                db.m_recipes.Add(SaddleRecipe);
        }
        catch (Exception e) { Instance.Logger.LogError("Item or recipe could not be registered: " + e); }
    }

    /// <summary>
    /// Looks the resource up in ObjectDB first and falls back to ZNetScene's prefabs.
    /// </summary>
    private static Piece.Requirement Requirement(ObjectDB db, string prefabName, int amount)
    {
        GameObject requirement = db.GetItemPrefab(prefabName);
        if (!requirement) requirement = ZNetScene.instance.GetPrefab(prefabName);
        return new Piece.Requirement { m_resItem = requirement.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
    }
}
