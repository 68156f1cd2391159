// Stand-in world builder (not the game's code): the small game scene the example host and the tests share.
//
// StandInWorld.Create(string saveFolder = null), called on a clean engine (after UnityEngine.Host.Reset()):
//   - session objects: ZNet (+ZDOMan; world file <SaveFolder>/worlds/StandInWorld.db via ZNet.Save), Game (profile
//     <SaveFolder>/characters/Builder.fch via Game.SavePlayerProfile), ZNetScene, ObjectDB, ZoneSystem (water level
//     -2, vegetation table), EnvMan, AudioMan, ClutterSystem, WearNTearUpdater, Terminal, MaterialMan, the HUD roots
//     (Hud "Hud", Minimap "Minimap", MessageHud) and the localization table (resource "LocalizationSettings",
//     columns English and German);
//   - prefabs, kept inactive under "_StandInPrefabs" and registered in ZNetScene: the pieces wood_floor, wood_wall,
//     wood_beam, wood_pole, stone_floor_2x2, stone_wall_2x1 (stone needs a stonecutter in range), piece_workbench and
//     piece_stonecutter (each: Piece, WearNTear, ZNetView, a cube model with a BoxCollider on layer "piece", children
//     tagged "snappoint"), the items Wood, Stone and Hammer (its PieceTable lists the pieces), the dig stamps digg_v2
//     (square) and digg (round) with TerrainModifier, TerrainCompiler, and the vegetation Beech, Bush01 and
//     Pickable_Flax (all three in ZoneSystem.m_vegetation);
//   - flat terrain at height 0: 3x3 heightmaps of 64 m (1 m vertices) centred on the origin, layer "terrain", with a
//     terrain compiler on the centre one;
//   - two Beech trees at (20, 0, 20) and (-22, 0, 18);
//   - the local Player at (0, 0, -8) facing +z, knowing every piece and holding the hammer, and the camera object
//     "Main Camera" (tag MainCamera, Camera, GameCamera, GlobalFog, child sky camera) behind the player's eye
//     looking at the origin.
// StandInWorld.TerrainHeight(x, z): ground height there through the game's Heightmap (NaN outside the terrain).
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public static class StandInWorld
{
    public static string SaveFolder { get; private set; }

    private static Transform s_prefabRoot;
    private static readonly List<string[]> s_texts = new List<string[]>();

    public static void Create(string saveFolder = null)
    {
        SaveFolder = saveFolder ?? Path.Combine(Path.GetTempPath(), "assembly_valheim-standin", System.Guid.NewGuid().ToString("N"));
        s_texts.Clear();
        new MaterialMan();

        GameObject session = new GameObject("_GameMain");
        ZNet znet = session.AddComponent<ZNet>();
        znet.m_saveFolder = Path.Combine(SaveFolder, "worlds");
        Game game = session.AddComponent<Game>();
        game.m_saveFolder = Path.Combine(SaveFolder, "characters");
        ZNetScene scene = session.AddComponent<ZNetScene>();
        ObjectDB db = session.AddComponent<ObjectDB>();
        ZoneSystem zones = session.AddComponent<ZoneSystem>();
        session.AddComponent<EnvMan>();
        session.AddComponent<AudioMan>();
        session.AddComponent<ClutterSystem>();
        session.AddComponent<WearNTearUpdater>();
        session.AddComponent<Terminal>();

        s_prefabRoot = new GameObject("_StandInPrefabs").transform;
        s_prefabRoot.gameObject.SetActive(false);

        // Items.
        GameObject wood = Item(scene, db, "Wood", "$item_wood", "Wood", "Holz");
        GameObject stone = Item(scene, db, "Stone", "$item_stone", "Stone", "Stein");

        // Crafting stations and pieces.
        GameObject workbench = PieceBox(scene, "piece_workbench", "$piece_workbench", "Workbench", "Werkbank", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), WearNTear.MaterialType.Wood, null, wood, 10);
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        GameObject stonecutter = PieceBox(scene, "piece_stonecutter", "$piece_stonecutter", "Stonecutter", "Steinmetzbank", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1f), WearNTear.MaterialType.Wood, null, wood, 10);
        CraftingStation cutter = stonecutter.AddComponent<CraftingStation>();
        cutter.m_name = "$piece_stonecutter";
        List<GameObject> pieces = new List<GameObject>
        {
            PieceBox(scene, "wood_floor", "$piece_woodfloor", "Wood floor", "Holzboden", new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f), WearNTear.MaterialType.Wood, null, wood, 1),
            PieceBox(scene, "wood_wall", "$piece_woodwall", "Wood wall", "Holzwand", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f), WearNTear.MaterialType.Wood, null, wood, 2),
            PieceBox(scene, "wood_beam", "$piece_woodbeam", "Wood beam", "Holzbalken", new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 0.2f), WearNTear.MaterialType.Wood, null, wood, 1),
            PieceBox(scene, "wood_pole", "$piece_woodpole", "Wood pole", "Holzpfosten", new Vector3(0f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f), WearNTear.MaterialType.Wood, null, wood, 1),
            PieceBox(scene, "stone_floor_2x2", "$piece_stonefloor", "Stone floor", "Steinboden", new Vector3(0f, -0.25f, 0f), new Vector3(2f, 0.5f, 2f), WearNTear.MaterialType.Stone, cutter, stone, 6),
            PieceBox(scene, "stone_wall_2x1", "$piece_stonewall", "Stone wall", "Steinwand", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 0.5f), WearNTear.MaterialType.Stone, cutter, stone, 4),
            workbench,
            stonecutter,
        };

        // The hammer and its piece table.
        GameObject tableGo = new GameObject("_HammerPieceTable");
        tableGo.transform.SetParent(s_prefabRoot, false);
        PieceTable table = tableGo.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        GameObject hammer = Item(scene, db, "Hammer", "$item_hammer", "Hammer", "Hammer");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        // Terrain edits.
        Dig(scene, "digg_v2", true);
        Dig(scene, "digg", false);
        GameObject compiler = Prefab("TerrainCompiler");
        compiler.AddComponent<ZNetView>();
        compiler.AddComponent<TerrainComp>();
        scene.AddPrefab(compiler);

        // Vegetation.
        GameObject beech = Vegetation(scene, zones, "Beech", Heightmap.Biome.Meadows, new Vector3(0.6f, 8f, 0.6f));
        beech.AddComponent<TreeBase>();
        Vegetation(scene, zones, "Bush01", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, new Vector3(1.2f, 1f, 1.2f));
        Vegetation(scene, zones, "Pickable_Flax", Heightmap.Biome.Plains, new Vector3(0.3f, 0.8f, 0.3f)).AddComponent<Pickable>();

        RegisterTexts();

        // Terrain.
        for (int z = -1; z <= 1; z++)
            for (int x = -1; x <= 1; x++)
            {
                GameObject hm = new GameObject("Heightmap_" + x + "_" + z);
                hm.transform.position = new Vector3(x * 64f, 0f, z * 64f);
                hm.AddComponent<Heightmap>();
            }
        Heightmap.FindHeightmap(Vector3.zero).GetAndCreateTerrainCompiler();

        // World objects.
        scene.Instantiate(beech, new Vector3(20f, 0f, 20f), Quaternion.identity);
        scene.Instantiate(beech, new Vector3(-22f, 0f, 18f), Quaternion.Euler(0f, 40f, 0f));

        CreateHud();
        CreatePlayer(hammer.GetComponent<ItemDrop>(), pieces);
    }

    public static float TerrainHeight(float x, float z)
    {
        return Heightmap.GetHeight(new Vector3(x, 0f, z), out float h) ? h : float.NaN;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot, false);
        return go;
    }

    private static GameObject Model(GameObject parent, Vector3 center, Vector3 size, string layer)
    {
        GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.name = "model";
        model.layer = LayerMask.NameToLayer(layer);
        model.transform.SetParent(parent.transform, false);
        model.transform.localPosition = center;
        model.transform.localScale = size;
        Renderer r = model.GetComponent<Renderer>();
        if (r != null) r.sharedMaterial = new Material(Shader.Find("Standard")) { name = parent.name };
        return model;
    }

    private static GameObject Item(ZNetScene scene, ObjectDB db, string name, string token, string english, string german)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_description = token + "_description";
        drop.m_itemData.m_dropPrefab = go;
        Texture2D icon = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f)) };
        Model(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f), "Default");
        s_texts.Add(new[] { token.Substring(1), english, german });
        scene.AddPrefab(go);
        db.m_items.Add(go);
        return go;
    }

    private static GameObject PieceBox(ZNetScene scene, string name, string token, string english, string german, Vector3 center, Vector3 size,
        WearNTear.MaterialType material, CraftingStation station, GameObject resource, int amount)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_craftingStation = station;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = amount } };
        piece.m_icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        go.AddComponent<WearNTear>().m_materialType = material;
        Model(go, center, size, "piece");
        // Snap points on the corners of the box's top and bottom faces (bottom only for flat pieces).
        Vector3 h = size * 0.5f;
        float[] ys = size.y > 0.5f ? new[] { center.y - h.y, center.y + h.y } : new[] { center.y + h.y };
        foreach (float y in ys)
            foreach (float x in new[] { -h.x, h.x })
                foreach (float z in size.z > 0.5f ? new[] { -h.z, h.z } : new[] { 0f })
                {
                    GameObject snap = new GameObject("_snappoint");
                    snap.tag = "snappoint";
                    snap.transform.SetParent(go.transform, false);
                    snap.transform.localPosition = new Vector3(x, y, z);
                }
        s_texts.Add(new[] { token.Substring(1), english, german });
        scene.AddPrefab(go);
        return go;
    }

    private static void Dig(ZNetScene scene, string name, bool square)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        TerrainModifier mod = go.AddComponent<TerrainModifier>();
        mod.m_playerModifiction = true;
        mod.m_level = true;
        mod.m_levelRadius = square ? 1.5f : 2f;
        mod.m_levelOffset = -0.5f;
        mod.m_square = square;
        mod.m_smooth = !square;
        mod.m_smoothRadius = 3f;
        mod.m_smoothPower = 3f;
        scene.AddPrefab(go);
    }

    private static GameObject Vegetation(ZNetScene scene, ZoneSystem zones, string name, Heightmap.Biome biome, Vector3 size)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<ZNetView>();
        go.AddComponent<LodFadeInOut>();
        Model(go, new Vector3(0f, size.y * 0.5f, 0f), size, "static_solid");
        scene.AddPrefab(go);
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = go, m_biome = biome });
        return go;
    }

    private static void RegisterTexts()
    {
        System.Text.StringBuilder csv = new System.Text.StringBuilder("Key,English,German\n");
        foreach (string[] t in s_texts) csv.Append(t[0]).Append(",\"").Append(t[1]).Append("\",\"").Append(t[2]).Append("\"\n");
        LocalizationSettings settings = new LocalizationSettings { name = "LocalizationSettings" };
        settings.Localizations.Add(new TextAsset(csv.ToString()) { name = "StandInTexts" });
        Host.RegisterResource("LocalizationSettings", settings);
        Localization.Reset();
    }

    private static void CreateHud()
    {
        GameObject hudGo = new GameObject("Hud");
        Hud hud = hudGo.AddComponent<Hud>();
        hud.m_rootObject = Child(hudGo, "root");
        hud.m_crosshair = Child(hud.m_rootObject, "crosshair");
        hud.m_buildHud = Child(hud.m_rootObject, "BuildHud");
        hud.m_pieceSelectionWindow = Child(hud.m_buildHud, "PieceSelection");
        hud.m_pieceSelectionWindow.SetActive(false);
        GameObject mapGo = new GameObject("Minimap");
        Minimap map = mapGo.AddComponent<Minimap>();
        map.m_smallRoot = Child(mapGo, "small");
        map.m_largeRoot = Child(mapGo, "large");
        map.m_largeRoot.SetActive(false);
        GameObject msgGo = new GameObject("MessageHud");
        msgGo.AddComponent<MessageHud>().m_root = Child(msgGo, "messages");
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void CreatePlayer(ItemDrop hammer, List<GameObject> pieces)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = new Vector3(0f, 0f, -8f);
        go.AddComponent<Rigidbody>().isKinematic = true;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.4f;
        GameObject eye = Child(go, "EyePos");
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eye.transform.rotation = Quaternion.LookRotation(Vector3.zero - eye.transform.position);
        Player player = go.AddComponent<Player>();
        player.m_name = "Builder";
        player.m_eye = eye.transform;
        foreach (GameObject p in pieces) player.AddKnownPiece(p.GetComponent<Piece>());
        ItemDrop.ItemData held = hammer.m_itemData;
        player.m_rightItem = held;
        Player.m_localPlayer = player;

        GameObject camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        Camera cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 65f;
        camGo.AddComponent<GlobalFog>();
        GameObject sky = Child(camGo, "SkyCamera");
        Camera skyCam = sky.AddComponent<Camera>();
        skyCam.depth = cam.depth - 1f;
        GameCamera gc = camGo.AddComponent<GameCamera>();
        gc.m_camera = cam;
        gc.m_skyCamera = skyCam;
        gc.UpdateCamera(0f);
    }
}
