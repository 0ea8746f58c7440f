// Stand-in for the game's FejdStartup: the main menu with its characters and worlds, which starts a game by loading the main scene.
using System.Collections.Generic;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;

    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private World m_world;

    public static FejdStartup instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        VanillaPrefabs.Load();
        SetupObjectDB();
    }

    private void Start()
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Mathf.Max(0, m_profiles.Count - 1));
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    // The menu keeps its own copy of the item database, for the item icons and for the mods that read it there.
    private void SetupObjectDB()
    {
        GameObject db = new GameObject("_ObjectDB");
        db.transform.SetParent(transform, false);
        db.AddComponent<ObjectDB>();
    }

    private void OnCharacterStart()
    {
        if (m_profiles == null || m_profiles.Count == 0)
        {
            Debug.LogWarning("FejdStartup: no character to start with");
            return;
        }
        Game.SetProfile(m_profiles[Mathf.Clamp(m_profileIndex, 0, m_profiles.Count - 1)]);
    }

    private void OnWorldStart()
    {
        if (m_world == null)
        {
            List<World> worlds = SaveSystem.GetWorldList();
            m_world = worlds.Count > 0 ? worlds[0] : null;
        }
        if (m_world == null)
        {
            Debug.LogWarning("FejdStartup: no world to start");
            return;
        }
        LoadMainScene();
    }

    /// <summary>
    /// Unlike the game, which loads its main scene, this builds the game objects in code, so only
    /// the components added below exist afterwards.
    /// </summary>
    private void LoadMainScene()
    {
        World world = m_world;
        // Leaving the menu scene: everything but what was kept across scene loads goes.
        EngineLoop.UnloadScene();

        ZNet.SetWorld(world);
        WorldGenerator.Initialize(world);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        ZoneSystem zones = main.AddComponent<ZoneSystem>();
        Physics.GroundHeight = zones.GetGroundHeight;
        new GameObject("_Terrain").AddComponent<Heightmap>();
        EnvMan env = main.AddComponent<EnvMan>();
        ZNet.instance.SetNetTime(env.m_dayLengthSec * 1.3);
        main.AddComponent<RandEventSystem>();

        GameObject spawnList = new GameObject("_SpawnList");
        SpawnSystemList list = spawnList.AddComponent<SpawnSystemList>();
        foreach (SpawnSystem.SpawnData data in MainScene.Spawners)
        {
            list.m_spawners.Add(data.Clone());
        }
        main.AddComponent<SpawnSystem>();

        GameObject gui = new GameObject("_GameGui");
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Menu>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<StoreGui>().m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<Console>();

        main.AddComponent<Game>();
    }
}
