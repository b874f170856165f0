/*
 * These tests cover the plugin's startup against a shared game fixture. They check the config it
 * writes and migrates, the legacy config copy, dedicated-server mode, localized words, the saddle
 * item and recipe, and the boar prefab changes. Config tests seed a fresh directory with files
 * through NewDir. RunHost starts the host on that directory and returns its output, and
 * StoredConfig then reads back the file the run left. The remaining tests inspect live game
 * singletons directly. Some reach private plugin members by name through Get and Call.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>A1–A5: load, dedicated server, languages, saddle item and recipe, boar prefab.</summary>
public sealed class StartTests : GameTest
{
    /// <summary>
    /// Name under which seeded configs are written and later read back from BepInEx/config.
    /// </summary>
    private const string Current = "selvero.rideableboars.cfg";
    public StartTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Returns one string per line, so assertions can match whole "Key = value" lines exactly.
    /// </summary>
    private static string[] StoredConfig(string dir) => File.ReadAllLines(Path.Combine(dir, "BepInEx", "config", Current));

    /// <summary>Starts the host once on this stored config and returns the config it leaves.</summary>
    private static string[] ConfigAfterStart(string stored)
    {
        // Each tuple is (file name, content); the stored text becomes the current config before
        // the host's single start, and no console input is sent.
        string dir = NewDir((Current, stored));
        RunHost(dir, "");
        return StoredConfig(dir);
    }

    /// <summary>
    /// Keeps a fixed order (saddle Y, Z, Scale, then rider Z) so one array comparison checks all
    /// four; a missing key leaves null in its slot.
    /// </summary>
    private static string[] SaddleAndRiderFit(string[] config) =>
        new[] { ("Saddle Position", "Y"), ("Saddle Position", "Z"), ("Saddle Position", "Scale"), ("Rider Position", "Z") }.Select(k => Value(config, k.Item1, k.Item2)).ToArray();

    /// <summary>
    /// Tracks the most recent section header and returns the text after "key = " only inside the
    /// named section, so the same key Z is told apart in Saddle Position and Rider Position.
    /// Example: after "[Rider Position]" the line "Z = 0.25" gives "0.25". Returns null when the
    /// key never appears there.
    /// </summary>
    private static string Value(string[] config, string section, string key)
    {
        // Lines before the first header are read with an empty section, so they never match a
        // named section.
        string current = string.Empty;
        foreach (string line in config)
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        }
        return null;
    }

    [Fact]
    public void LoadWritesTheConfigAppliesEveryPatchAndPreloadsIcons()
    {
        // Exactly one load message is expected from the fixture's single start.
        Assert.Equal(1, LogCount("Rideable Boars 1.0.4 loaded."));
        string[] config = File.ReadAllLines(Path.Combine(Game.Dir, "config", Current));
        Assert.Contains("Recall Range = 200", config);
        Assert.Contains("Remove Saddle = E + LeftShift", config);
        Assert.Contains("Maximum Level = 50", config);
        // Counts only methods whose patch owners include the plugin's id, so patches from other
        // owners don't affect the 26.
        Assert.Equal(26, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("selvero.rideableboars")));
        // Reads the private icon dictionary of the private command radial by reflection; it must
        // hold 7 sprites, each 64 pixels wide.
        var icons = (IDictionary)Get(Get(Game.Plugin, "_commandRadial"), "_icons");
        Assert.Equal(7, icons.Count);
        Assert.All(icons.Values.Cast<Sprite>(), icon => Assert.Equal(64, icon.texture.width));
    }

    [Fact]
    public void StoredOldDefaultsMoveThroughEveryMigrationInOneStart()
    {
        // Seeds old default values across several sections so that one start must apply every
        // migration, for example Recall Range 60 to 200 and Base Experience Required 100 to 25.
        string[] config = ConfigAfterStart("[Commands]\nRecall Range = 60\n[Boar Levels]\nBase Experience Required = 100\nHealth Per Level = 0.25\n"
            + "[Controls]\nRide Bareback = E + LeftShift\nDismount = E + LeftControl\n[Saddle Position]\nY = 0.68\nZ = -0.08\nScale = 0.55\n[Rider Position]\nZ = 0\n");
        Assert.Contains("Recall Range = 200", config);
        Assert.Contains("Base Experience Required = 25", config);
        Assert.Contains("Health Per Level = 1", config);
        Assert.Contains("Ride Bareback = E", config);
        Assert.Contains("Dismount = E", config);
        // Old fit 0.68, -0.08, 0.55 and rider Z 0 come out as 1.02, 0.35, 0.36 and 0.25.
        Assert.Equal(new[] { "1.02", "0.35", "0.36", "0.25" }, SaddleAndRiderFit(config));
    }

    [Fact]
    public void ValuesTheUserChoseAreKeptAndALaterStepStillRuns()
    {
        // Seeds values that differ from the old defaults.
        string[] config = ConfigAfterStart("[Commands]\nRecall Range = 61\n[Controls]\nRide Bareback = F + LeftShift\nDismount = E + LeftControl + LeftShift\n"
            + "[Saddle Position]\nY = 0.9\nZ = 0.1\nScale = 0.42\n[Rider Position]\nZ = 0.4\n");
        Assert.Contains("Recall Range = 61", config);
        Assert.Contains("Ride Bareback = F + LeftShift", config);
        Assert.Contains("Dismount = E + LeftControl + LeftShift", config);
        // The saddle values 0.9, 0.1 and 0.42 still end up as the new fit, while the rider Z of
        // 0.4 is kept.
        Assert.Equal(new[] { "1.02", "0.35", "0.36", "0.4" }, SaddleAndRiderFit(config));
    }

    [Fact]
    public void TheLegacyFileIsCopiedOnlyWhenNoCurrentFileExists()
    {
        // Only the legacy file exists, so the host reports the copy and its Follow Range of 42
        // carries over.
        string fresh = NewDir(("valheim.boarriding.cfg", "[Commands]\nFollow Range = 42\n"));
        Assert.Contains("Migrated the legacy configuration to " + Current + ".", RunHost(fresh, ""));
        Assert.Contains("Follow Range = 42", StoredConfig(fresh));

        // With both files present, the current file wins: no migration message appears and 30
        // stays.
        string existing = NewDir(("valheim.boarriding.cfg", "[Commands]\nFollow Range = 42\n"), (Current, "[Commands]\nFollow Range = 30\n"));
        Assert.DoesNotContain("Migrated", RunHost(existing, ""));
        Assert.Contains("Follow Range = 30", StoredConfig(existing));
    }

    [Fact]
    public void ADedicatedServerSkipsVisualsButRegistersTheSaddleAndBoars()
    {
        // The extra -nographics argument runs headless, and the console command spawns two
        // saddles.
        string output = RunHost(NewDir(), "spawn BoarSaddle 2\n", "-nographics");
        Assert.Contains("Headless server: skipping saddle graphics; riding and saddle registration remain enabled.", output);
        Assert.Contains("Rideable Boars 1.0.4 loaded.", output);
        Assert.Contains("Boars can now be ridden.", output);
        // No saddle model lines may appear, though the spawn must still succeed.
        Assert.DoesNotContain("Saddle model", output);
        Assert.Contains("Spawning object BoarSaddle", output);
    }

    [Fact]
    public void WordsFollowTheSelectedLanguageAndOthersFallBackToEnglish()
    {
        // The finally block restores English so later tests on the shared fixture see English
        // strings.
        try
        {
            // English and native language names both map to the translation; French has none and
            // falls back to the English word.
            foreach (var (language, word) in new[] { ("German", "Folgen"), ("Deutsch", "Folgen"), ("Russian", "Следовать"), ("Русский", "Следовать"), ("French", "Follow") })
            {
                Localization.instance.SetupLanguage(language);
                Assert.Equal(word, Localization.instance.Localize("$boarriding_follow"));
            }
        }
        finally
        {
            Localization.instance.SetupLanguage("English");
        }
    }

    [Fact]
    public void TheSaddleItemAndItsRecipeAreRegistered()
    {
        // Looked up by the stable hash of the name; ZNetScene must hold the very same object.
        GameObject saddle = ObjectDB.instance.GetItemPrefab("BoarSaddle".GetStableHashCode());
        Assert.Equal("BoarSaddle", saddle.name);
        Assert.Same(saddle, ZNetScene.instance.GetPrefab("BoarSaddle"));
        Assert.Equal("$boarriding_saddle_name", SaddleItem.m_shared.m_name);
        // The vanilla lox saddle's shared name must stay unchanged.
        Assert.Equal("$item_saddlelox", ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_BoarSaddle");
        Assert.Same(saddle.GetComponent<ItemDrop>(), recipe.m_item);
        Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
        Assert.Equal(2, recipe.m_minStationLevel);
        // Compares name and amount pairs in recipe order.
        Assert.Equal(new[] { "LeatherScraps 5", "DeerHide 2", "BronzeNails 4" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
    }

    [Fact]
    public void ASavedSaddleItemGetsTheSaddleDropPrefab()
    {
        // A bare item with only the saddle's shared name still saves "BoarSaddle" as its first
        // string.
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = "$boarriding_saddle_name";
        var package = new ZPackage();
        item.Save(package);
        Assert.Equal("BoarSaddle", package.GetReader().ReadString());
    }

    [Fact]
    public void ASaddleArrivingFromTheNetworkIsCreatedThoughItsPrefabIsInactive()
    {
        // The registered prefab is inactive, but an instance created from a new ZDO must be
        // active, bound to that ZDO, and leave m_initZDO cleared.
        Assert.False(ZNetScene.instance.GetPrefab("BoarSaddle").activeSelf);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "BoarSaddle".GetStableHashCode());
        GameObject saddle = Track(ZNetScene.instance.CreateObject(zdo));
        Assert.True(saddle.activeInHierarchy);
        Assert.Same(zdo, saddle.GetComponent<ZNetView>().GetZDO());
        Assert.Null(ZNetView.m_initZDO);
    }

    [Fact]
    public void RepeatedRegistrationAddsNoDuplicates()
    {
        // Copying the database into itself twice and calling RegisterNetworkAndBoar again must
        // still leave one item, one recipe and one mount.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        Call("RegisterNetworkAndBoar", ZNetScene.instance);
        Assert.Single(ObjectDB.instance.m_items, i => i.name == "BoarSaddle");
        Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_BoarSaddle");
        Transform boar = ZNetScene.instance.GetPrefab("Boar").transform;
        Assert.Single(boar.GetComponentsInChildren<Transform>(true), t => t.name == "BoarSaddleMount");
    }

    [Fact]
    public void TheBoarPrefabGetsItsMountRiderPointAndCustomVisuals()
    {
        Transform prefab = ZNetScene.instance.GetPrefab("Boar").transform;
        Transform mount = prefab.Find("BoarSaddleMount");
        // The mount stays inactive on the prefab; its position and scale match the migrated saddle
        // fit.
        Assert.False(mount.gameObject.activeSelf);
        Assert.Equal(new Vector3(0f, 1.02f, 0.35f), mount.localPosition);
        Assert.Equal(Vector3.one * 0.36f, mount.localScale);
        Assert.Equal(new Vector3(0f, 0.95f, 0.25f), prefab.Find("BoarRiderAttachPoint").localPosition);
        Assert.NotNull(mount.Find("BoarBarebackInteraction"));
        Assert.All(new[] { 0, 1, 2 }, i => Assert.NotNull(mount.Find("BoarSaddleVisual_Custom_" + i)));
        Assert.True(Has(prefab, "BoarStarSpeed"));

        // A spawned boar's Tameable must use the Sadle on that instance's own mount, not the
        // prefab's.
        Character boar = Boar(new Vector3(20f, 0f, 20f));
        Tameable tameable = boar.GetComponent<Tameable>();
        Assert.Same(boar.transform.Find("BoarSaddleMount").GetComponent<Sadle>(), tameable.m_saddle);
        Assert.Equal("BoarSaddle", tameable.m_saddleItem.name);
        Assert.True(Has(boar, "BoarProgressionBehaviour"));
    }

    [Fact]
    public void WithoutAllThreeCustomModelsTheItemMeshIsTheVisual()
    {
        // Nulls one of the three custom visuals in the shared array and restores it in finally so
        // other tests see all three.
        var visuals = (GameObject[])Get(PluginType, "CustomSaddleVisuals");
        GameObject kept = visuals[1];
        visuals[1] = null;
        try
        {
            GameObject mount = Track(new GameObject("TestMount"));
            // With one custom model missing, the visual comes from the item mesh: it has a
            // renderer but no ItemDrop, ZNetView, Rigidbody or Collider.
            Call("AddVisibleSaddleModel", mount);
            Transform visual = mount.transform.Find("BoarSaddleVisual");
            Assert.Null(mount.transform.Find("BoarSaddleVisual_Custom_0"));
            Component[] parts = visual.GetComponentsInChildren<Component>(true);
            Assert.Contains(parts, c => c is MeshRenderer);
            Assert.DoesNotContain(parts, c => c is ItemDrop || c is ZNetView || c is Rigidbody || c is Collider);
        }
        finally
        {
            visuals[1] = kept;
        }
    }
}
