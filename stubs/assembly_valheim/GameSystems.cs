// Stand-in for the game's session systems (not the game's code): input buttons, pause and profile save,
// the follow camera, day time and weather, ambient audio, HUD roots, localization and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

// The game's input queries: named buttons mapped to keys, and raw keys and mouse buttons.
public static class ZInput
{
    /// <summary>
    /// The stub uses a fixed keyboard and mouse table, with no rebinding and no gamepad, unlike the
    /// game, which supports both.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E }, { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse1 },
        { "Escape", KeyCode.Escape },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { return s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { return s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) { return s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyUp(k); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) { return Input.GetKey(key); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key) { return Input.GetKeyUp(key); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button) { return Input.GetMouseButton(button); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button) { return Input.GetMouseButtonDown(button); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button) { return Input.GetMouseButtonUp(button); }

    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
}

// The running game: pause and the player profile file.
public class Game : MonoBehaviour
{
    private static Game m_instance;
    public static Game instance { get { return m_instance; } }

    public string m_playerName = "Builder";
    // Folder the profile is written to (<folder>/<player name>.fch).
    public string m_saveFolder = Path.Combine(Path.GetTempPath(), "assembly_valheim-standin", "characters");

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static void Pause() { Time.timeScale = 0f; }
    public static void Unpause() { Time.timeScale = 1f; }

    public string GetProfilePath() { return Path.Combine(m_saveFolder, m_playerName + ".fch"); }

    // Writes the local player's profile; with setLogoutPoint also where the player stands.
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player p = Player.m_localPlayer;
        StringBuilder sb = new StringBuilder();
        // The stub writes a few plain text lines. The game's .fch profile is a binary file that
        // holds the whole character.
        sb.Append("player ").Append(m_playerName).Append('\n');
        if (p != null)
        {
            sb.Append("id ").Append(p.GetPlayerID()).Append('\n');
            if (setLogoutPoint)
            {
                Vector3 v = p.transform.position;
                sb.Append("logout ").Append(v.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(v.y.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(v.z.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            }
        }
        Directory.CreateDirectory(m_saveFolder);
        File.WriteAllText(GetProfilePath(), sb.ToString());
    }
}

// Third-person camera behind the local player's eye, or free flight.
public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance { get { return m_instance; } }

    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_fov = 65f;
    public bool m_freeFly;
    public float m_freeFlyYaw;
    public float m_freeFlyPitch;
    public Vector3 m_freeFlyVel;

    private void Awake()
    {
        m_instance = this;
        if (m_camera == null) m_camera = GetComponent<Camera>();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }

    public void UpdateCamera(float dt)
    {
        if (m_freeFly)
        {
            Quaternion look = Quaternion.Euler(m_freeFlyPitch, m_freeFlyYaw, 0f);
            transform.rotation = look;
            // In this stub free flight moves only by m_freeFlyVel as set from outside, and reads
            // no input, while the game steers free flight with the player's input.
            transform.position += look * m_freeFlyVel * dt;
        }
        else
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            float distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
            transform.rotation = eye.rotation;
            transform.position = eye.position - eye.forward * distance;
        }
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        if (m_skyCamera != null) { m_skyCamera.fieldOfView = m_fov; m_skyCamera.transform.rotation = transform.rotation; }
    }
}

// Day time from the network clock and the current weather; the debug fields fix either.
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance { get { return s_instance; } }

    public float m_dayLengthSec = 1200f;
    // Day fraction at network time zero.
    public float m_startDayFraction = 0.3f;
    public List<string> m_environments = new List<string> { "Clear", "Rain", "Mist", "ThunderStorm" };
    // While m_debugTimeOfDay is set the day fraction is m_debugTime; a non-empty m_debugEnv forces that weather.
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    private string m_currentEnv = "Clear";
    private string m_queuedEnv;
    private float m_dayFraction;

    private void Awake() { s_instance = this; m_dayFraction = ComputeDayFraction(); }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { m_dayFraction = ComputeDayFraction(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { UpdateEnvironment(Time.deltaTime); }

    private float ComputeDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)((t / m_dayLengthSec + m_startDayFraction) % 1.0);
    }

    public float GetDayFraction() { return m_debugTimeOfDay ? m_debugTime : m_dayFraction; }

    public void QueueEnvironment(string name) { if (m_environments.Contains(name)) m_queuedEnv = name; }

    public void UpdateEnvironment(float dt)
    {
        // The dt argument is ignored, and the weather switches in a single frame. The game blends
        // from one environment to the next over a transition time.
        string next = !string.IsNullOrEmpty(m_debugEnv) && m_environments.Contains(m_debugEnv) ? m_debugEnv : m_queuedEnv;
        if (next == null) return;
        m_currentEnv = next;
        m_queuedEnv = null;
    }

    public string GetCurrentEnvironment() { return m_currentEnv; }

    public bool IsWet() { return m_currentEnv == "Rain" || m_currentEnv == "ThunderStorm"; }
}

// Ambient sound levels that follow the weather.
public class AudioMan : MonoBehaviour
{
    private static AudioMan s_instance;
    public static AudioMan instance { get { return s_instance; } }

    private float m_rainVolume;

    private void Awake() { s_instance = this; }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float target = EnvMan.instance != null && EnvMan.instance.IsWet() ? 1f : 0f;
        // The stub only computes the level and plays no sound, while the game's audio manager
        // plays the ambient and rain loops.
        m_rainVolume = Mathf.MoveTowards(m_rainVolume, target, Time.deltaTime * 0.5f);
    }
}

// The in-game HUD roots.
public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance { get { return m_instance; } }

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_crosshair;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void Update() { UpdateCrosshair(Player.m_localPlayer, Time.deltaTime); UpdateBuild(Player.m_localPlayer); }

    // The build HUD shows while the player holds a building tool.
    private void UpdateBuild(Player player) { if (m_buildHud != null) m_buildHud.SetActive(player != null && player.InPlaceMode()); }

    // The crosshair shows while the player is in control.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float dt)
    {
        if (m_crosshair != null) m_crosshair.SetActive(player != null && player.isActiveAndEnabled);
    }

    public void HidePieceSelection() { if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(false); }
}

public class Minimap : MonoBehaviour
{
    private static Minimap m_instance;
    public static Minimap instance { get { return m_instance; } }

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

public class MessageHud : MonoBehaviour
{
    private static MessageHud m_instance;
    public static MessageHud instance { get { return m_instance; } }

    public GameObject m_root;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

// The localization tables (CSV files, one column per language) as a resource named "LocalizationSettings".
public class LocalizationSettings : UnityEngine.Object
{
    public List<TextAsset> Localizations { get; } = new List<TextAsset>();
}

// Turns $tokens into the text of the current language.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance { get { return s_instance ?? (s_instance = new Localization("English")); } }

    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private Localization(string language)
    {
        LocalizationSettings settings = Resources.Load("LocalizationSettings") as LocalizationSettings;
        if (settings == null) return;
        foreach (TextAsset file in settings.Localizations)
        {
            StringReader reader = new StringReader(file.text);
            string headerLine = reader.ReadLine();
            if (headerLine == null) continue;
            List<string> header = SplitLine(headerLine);
            int column = header.IndexOf(language);
            if (column < 0) continue;
            foreach (List<string> row in DoQuoteLineSplit(reader))
                if (row.Count > column && row[0].Length > 0 && row[column].Length > 0) m_translations[row[0]] = row[column];
        }
    }

    internal static void Reset() { s_instance = null; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }

    // Rows of a CSV text: comma separated, "quoted" cells may hold commas, "" and line breaks.
    public List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        List<List<string>> rows = new List<List<string>>();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            while (CountQuotes(line) % 2 == 1)
            {
                string more = reader.ReadLine();
                if (more == null) break;
                line += "\n" + more;
            }
            rows.Add(SplitLine(line));
        }
        return rows;
    }

    private static int CountQuotes(string s) { int n = 0; foreach (char c in s) if (c == '"') n++; return n; }

    private static List<string> SplitLine(string line)
    {
        List<string> cells = new List<string>();
        StringBuilder cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString());
        return cells;
    }
}

// The console's command runner: env, resetenv, tod and devcommands.
public class Terminal : MonoBehaviour
{
    private static Terminal m_instance;
    public static Terminal instance { get { return m_instance; } }

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    // Runs one command; false for an unknown command or bad arguments.
    public bool TryRun(string[] args)
    {
        if (args == null || args.Length == 0) return false;
        EnvMan env = EnvMan.instance;
        switch (args[0].ToLowerInvariant())
        {
            case "devcommands":
                // The stand-in runs every command without the cheat switch.
                return true;
            case "env":
                if (env == null || args.Length < 2) return false;
                env.m_debugEnv = string.Join(" ", args, 1, args.Length - 1);
                return true;
            case "resetenv":
                if (env == null) return false;
                env.m_debugEnv = "";
                return true;
            case "tod":
                if (env == null || args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                // A negative fraction hands the time back to the clock.
                env.m_debugTimeOfDay = f >= 0f;
                if (f >= 0f) env.m_debugTime = Mathf.Repeat(f, 1f);
                return true;
            default:
                return false;
        }
    }
}

namespace UnityStandardAssets.ImageEffects
{
    // Stand-in for the fog image effect on the game camera (not its code): settings only, nothing is drawn.
    public class GlobalFog : MonoBehaviour
    {
        public bool distanceFog = true;
        public bool heightFog = true;
        public float height = 1f;
        public float heightDensity = 2f;
        public float startDistance;
    }
}
