// Stand-in for the game's start: builds the prefabs the plug-in names (Boar, Lox with its saddle,
// SaddleLox, piece_workbench, LeatherScraps, DeerHide, BronzeNails, Player) in code, then the
// world's managers and HUD in the order the game starts them, and spawns players and creatures.
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

public static class StandInWorld
{
    public const long LocalSession = 1001L;
    private static GameObject s_prefabRoot;

    /// <summary>Starts the world; a dedicated server (no graphics) has no local player.</summary>
    public static Player Boot(bool dedicated, long worldUid = 42L, long playerID = 7L, string playerName = "Tester")
    {
        // Everything is built in code rather than loaded from game assets, so each prefab carries
        // only the components and field values set in the helpers below.
        new Localization().SetupLanguage("English");
        s_prefabRoot = new GameObject("_Prefabs");
        s_prefabRoot.SetActive(false);
        GameObject[] items = { SaddleLox(), Item("LeatherScraps"), Item("DeerHide"), Item("BronzeNails") };
        RadialData.SO = ScriptableObject.CreateInstance<RadialData>();
        RadialData.SO.EmptyElement = RadialElement<EmptyElement>("RadialEmptyElement");
        RadialData.SO.GroupElement = RadialElement<GroupElement>("RadialGroupElement");

        new ZDOMan(LocalSession);
        new ZRoutedRpc();
        Manager<ZNet>("ZNet").m_worldUID = worldUid;
        Manager<ZoneSystem>("ZoneSystem");
        ObjectDB db = Manager<ObjectDB>("ObjectDB", go => go.GetComponent<ObjectDB>().m_items.AddRange(items));
        Manager<ZNetScene>("ZNetScene", go =>
        {
            ZNetScene scene = go.GetComponent<ZNetScene>();
            scene.m_prefabs.AddRange(items);
            scene.m_prefabs.AddRange(new[] { Boar(), Lox(), Workbench(), PlayerPrefab() });
        });
        Manager<Console>("Console");
        Manager<MessageHud>("MessageHud");
        Manager<Minimap>("Minimap");
        Manager<GameCamera>("GameCamera");
        Manager<Hud>("Hud", go =>
        {
            var radial = new GameObject("RadialMenu");
            radial.transform.SetParent(go.transform, false);
            radial.AddComponent<RadialBase>();
            var info = new GameObject("ElementInfo");
            info.transform.SetParent(radial.transform, false);
            info.AddComponent<ElementInfo>();
            var background = new GameObject("Background");
            background.transform.SetParent(info.transform, false);
            background.AddComponent<Image>();
        });
        if (dedicated) return null;
        Player player = SpawnPlayer(playerName, playerID, LocalSession, Vector3.zero);
        player.SetLocalPlayer();
        return player;
    }

    public static GameObject Spawn(string prefab, Vector3 position) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    /// <summary>Spawns a player as if it joined from the peer with the given session.</summary>
    public static Player SpawnPlayer(string name, long playerID, long session, Vector3 position)
    {
        long local = ZDOMan.instance.m_sessionID;
        ZDOMan.instance.m_sessionID = session;
        Player player = Spawn("Player", position).GetComponent<Player>();
        ZDOMan.instance.m_sessionID = local;
        player.SetPlayerID(playerID, name);
        return player;
    }

    public static Character SpawnTamedBoar(Vector3 position)
    {
        GameObject boar = Spawn("Boar", position);
        boar.GetComponent<Tameable>().Tame();
        return boar.GetComponent<Character>();
    }

    private static T Manager<T>(string name, System.Action<GameObject> setUp = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<T>();
        setUp?.Invoke(go);
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private static T Creature<T>(GameObject go, string name, float health) where T : Character
    {
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        T character = go.AddComponent<T>();
        character.m_name = name;
        character.m_health = health;
        go.AddComponent<ZSyncTransform>();
        return character;
    }

    private static GameObject Boar()
    {
        GameObject boar = Prefab("Boar");
        Character character = Creature<Character>(boar, "Boar", 10f);
        character.m_walkSpeed = 1.5f;
        character.m_speed = 4f;
        character.m_runSpeed = 7f;
        character.m_jumpForce = 6f;
        boar.AddComponent<MonsterAI>();
        Tameable tameable = boar.AddComponent<Tameable>();
        tameable.m_sootheEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_creature_soothed") } };
        Box(boar, new Vector3(0f, 0.45f, 0f), new Vector3(0.7f, 0.8f, 1.3f));
        GameObject visual = Child(boar, "Visual", Vector3.zero);
        GameObject hips = Child(visual, "Hips", new Vector3(0f, 0.75f, -0.4f));
        GameObject spine = Child(hips, "Spine", new Vector3(0f, 0.1f, 0.45f));
        GameObject head = Child(spine, "Head", new Vector3(0f, -0.1f, 0.55f));
        visual.AddComponent<SkinnedMeshRenderer>().bones = new[] { hips.transform, spine.transform, head.transform };
        return boar;
    }

    private static GameObject Lox()
    {
        GameObject lox = Prefab("Lox");
        Creature<Character>(lox, "Lox", 1000f);
        lox.AddComponent<MonsterAI>();
        Tameable tameable = lox.AddComponent<Tameable>();
        GameObject saddle = Child(lox, "saddle", new Vector3(0f, 2.2f, 0f));
        saddle.AddComponent<MeshFilter>();
        saddle.AddComponent<MeshRenderer>();
        Box(saddle, Vector3.zero, new Vector3(1.5f, 0.5f, 1.5f));
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = Child(saddle, "attach", new Vector3(0f, 0.4f, 0f)).transform;
        saddle.SetActive(false);
        tameable.m_saddle = sadle;
        return lox;
    }

    private static GameObject Item(string name)
    {
        GameObject item = Prefab(name);
        item.AddComponent<ZNetView>();
        item.AddComponent<Rigidbody>();
        Box(item, Vector3.zero, new Vector3(0.4f, 0.2f, 0.4f));
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_dropPrefab = item;
        return item;
    }

    private static GameObject SaddleLox()
    {
        GameObject item = Item("SaddleLox");
        GameObject model = Child(item, "model", Vector3.zero);
        model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>();
        return item;
    }

    private static GameObject Workbench()
    {
        GameObject bench = Prefab("piece_workbench");
        bench.AddComponent<ZNetView>();
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        return bench;
    }

    private static GameObject PlayerPrefab()
    {
        GameObject player = Prefab("Player");
        Creature<Player>(player, "Player", 25f);
        Box(player, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
        return player;
    }

    private static T RadialElement<T>(string name) where T : RadialMenuElement
    {
        GameObject go = Prefab(name);
        T element = go.AddComponent<T>();
        element.Icon = Child(go, "Icon", Vector3.zero).AddComponent<Image>();
        return element;
    }
}
