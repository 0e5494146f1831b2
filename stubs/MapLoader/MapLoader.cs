// Stand-in for the custom-map plug-in com.MLT.MapLoader 1.2.0: loads the map archives of its folder and builds the chosen map's platforms and spawns in a level.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using MiniJSON;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MapMaker
{
    [BepInPlugin("com.MLT.MapLoader", "MapLoader", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Parallel arrays, one slot per archive in the folder.
        public static string[] MapJsons;
        public static string[] MetaDataJsons;
        public static ZipArchive[] zipArchives;
        // The map of the current round; -1 is the level's own layout.
        public static int CurrentMapIndex = -1;
        public static int NextMapIndex = -1;
        public static int CurrentMapIntID;
        public static byte CurrentLevelIdForInputsOnlineThingy;
        // The game level each environment is built in.
        public static int GrassMapId = 0;
        public static int SnowMapId = 1;
        public static int SpaceMapId = 2;
        static string mapsFolderPath;
        Harmony harmony;

        void Awake()
        {
            mapsFolderPath = Path.Combine(Paths.PluginPath, "Maps");
            harmony = new Harmony("com.MLT.MapLoader");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CharacterSelectHandler), "TryStartGame_inner"),
                new HarmonyMethod(typeof(Patches.CharacterSelectHandlerPatches), "Awake_MapMaker_Plug"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(GameSession), "RandomBagLevel"),
                new HarmonyMethod(typeof(Patches.GameSessionPatches), "Awake_MapMaker_Plug"));
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // Start runs after every plug-in's Awake, so archives installed there are loaded too.
        void Start() { LoadMaps(); }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            harmony.UnpatchAll(harmony.Id);
            foreach (ZipArchive archive in zipArchives ?? new ZipArchive[0]) archive.Dispose();
            zipArchives = null; MapJsons = null; MetaDataJsons = null;
            CurrentMapIndex = NextMapIndex = -1;
        }

        void LoadMaps()
        {
            Directory.CreateDirectory(mapsFolderPath);
            List<string> maps = new List<string>(), metas = new List<string>();
            List<ZipArchive> archives = new List<ZipArchive>();
            foreach (string path in Directory.GetFiles(mapsFolderPath).Where(p => p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.Ordinal))
            {
                ZipArchive archive = null;
                try
                {
                    archive = ZipFile.OpenRead(path);
                    ZipArchiveEntry meta = archive.GetEntry("MetaData.json");
                    ZipArchiveEntry map = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".boplmap", StringComparison.OrdinalIgnoreCase));
                    if (meta == null || map == null) throw new InvalidDataException("no MetaData.json or .boplmap");
                    maps.Add(Read(map));
                    metas.Add(Read(meta));
                    archives.Add(archive);
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
                {
                    if (archive != null) archive.Dispose();
                    Logger.LogWarning("Skipping map " + Path.GetFileName(path) + ": " + e.Message);
                }
            }
            MapJsons = maps.ToArray();
            MetaDataJsons = metas.ToArray();
            zipArchives = archives.ToArray();
            Logger.LogInfo("Loaded " + MapJsons.Length + " maps from " + mapsFolderPath);
        }

        static string Read(ZipArchiveEntry entry)
        {
            using (StreamReader reader = new StreamReader(entry.Open())) return reader.ReadToEnd();
        }

        public static bool IsLevelName(string name)
        {
            return name != null && name.Length > 5 && name.StartsWith("Level", StringComparison.Ordinal) && name.Substring(5).All(char.IsDigit);
        }

        // The loader's bag: each round takes the map drawn before it and draws the next one, a
        // custom map or (-1) the level's own layout.
        internal static void Advance()
        {
            int count = MapJsons == null ? 0 : MapJsons.Length;
            CurrentMapIndex = NextMapIndex < count ? NextMapIndex : -1;
            NextMapIndex = Draw();
            if (CurrentMapIndex >= 0 && Json.Deserialize(MetaDataJsons[CurrentMapIndex]) is Dictionary<string, object> meta &&
                meta.TryGetValue("MapUUID", out object uuid) && uuid is long id)
                CurrentMapIntID = (int)id;
        }

        internal static int Draw()
        {
            return MapJsons == null || MapJsons.Length == 0 ? -1 : Updater.RandomInt(-1, MapJsons.Length);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MainMenu" && mode == LoadSceneMode.Single) MenuPanel();
            int index = CurrentMapIndex;
            if (MapJsons == null || index < 0 || index >= MapJsons.Length) return;
            Dictionary<string, object> map = Json.Deserialize(MapJsons[index]) as Dictionary<string, object>;
            if (map == null) return;
            // One level check per step: the plug-in's transpiler hooks each of the two.
            if (IsLevelName(scene.name)) BuildPlatforms(scene, List(map, "platforms"));
            if (IsLevelName(scene.name)) PlaceSpawns(List(map, "teamSpawns"));
        }

        // The main menu's notice of the maps loaded.
        void MenuPanel()
        {
            GameObject canvas = new GameObject("WarningCanvas", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster));
            GameObject text = new GameObject("MapsLoaded", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            text.transform.SetParent(canvas.transform, false);
            text.GetComponent<TMPro.TextMeshProUGUI>().text = "Map Loader: " + (MapJsons == null ? 0 : MapJsons.Length) + " maps";
        }

        static List<object> List(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out object value) && value is List<object> list ? list : new List<object>();
        }

        static Fix Number(object entry, string key, double fallback)
        {
            Dictionary<string, object> fields = entry as Dictionary<string, object>;
            object value;
            if (fields == null || !fields.TryGetValue(key, out value) || !(value is long || value is double)) return (Fix)fallback;
            return (Fix)Convert.ToDouble(value);
        }

        // The level's own platforms make way for the map's, each a copy of the first one.
        static void BuildPlatforms(Scene scene, List<object> platforms)
        {
            StickyRoundedRectangle[] stock = scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<StickyRoundedRectangle>(true)).ToArray();
            if (stock.Length == 0 || platforms.Count == 0) return;
            GameObject template = stock[0].gameObject;
            foreach (object entry in platforms)
            {
                GameObject platform = FixTransform.InstantiateFixed(template, new Vec2(Number(entry, "x", 0), Number(entry, "y", 0)), Fix.Zero);
                platform.name = "MapPlatform";
                Shape(platform, Number(entry, "width", 4), Number(entry, "height", 1), Number(entry, "radius", 0.5));
            }
            foreach (StickyRoundedRectangle old in stock) Updater.DestroyFix(old.gameObject);
        }

        static void Shape(GameObject platform, Fix width, Fix height, Fix radius)
        {
            DPhysicsRoundedRect rect = platform.GetComponentInChildren<DPhysicsRoundedRect>(true);
            if (rect == null) return;
            rect.halfWidth = width / (Fix)2;
            rect.halfHeight = height / (Fix)2;
            rect.radius = radius;
        }

        static void PlaceSpawns(List<object> spawns)
        {
            if (GameSessionHandler.instance == null || spawns.Count == 0) return;
            Vec2[] points = spawns.Select(entry => new Vec2(Number(entry, "x", 0), Number(entry, "y", 0))).ToArray();
            AccessTools.Field(typeof(GameSessionHandler), "teamSpawns").SetValue(GameSessionHandler.instance, points);
        }
    }

    public static class Patches
    {
        public static class CharacterSelectHandlerPatches
        {
            // On the game's TryStartGame_inner; the start itself goes on.
            public static bool Awake_MapMaker_Plug(CharacterSelectHandler __instance)
            {
                // A match opens on the level's own layout; the map for the next round is drawn now.
                Plugin.CurrentMapIndex = -1;
                Plugin.NextMapIndex = Plugin.Draw();
                return true;
            }
        }

        public static class GameSessionPatches
        {
            // On the game's RandomBagLevel: moves the bag on to the next round's map.
            public static bool Awake_MapMaker_Plug(GameSession __instance)
            {
                Plugin.Advance();
                return true;
            }
        }
    }
}
