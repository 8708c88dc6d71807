// Stand-in for the game's session, input, text, messages, console and map (the game is not rebuilt
// here). The host drives what a person would: held keys, text answers, console lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Nothing is drawn or read from devices here: keys, text answers and console lines come from the
/// host, and messages and console output are only collected in lists.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Makes the local player's character for the given profile.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint, long playerId, string playerName)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, playerId);
        zdo.Set(ZDOVars.s_playerName, playerName);
        Player.m_localPlayer = go.GetComponent<Player>();
        return Player.m_localPlayer;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() { instance = this; }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return (float)Math.Sqrt(x * x + z * z); }
}

/// <summary>The keys held down; the host presses and releases them.</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);
    public static void SetKey(KeyCode key, bool down) { if (down) Held.Add(key); else Held.Remove(key); }
}

/// <summary>The text box: a request waits until the person (the host) enters an answer.</summary>
public sealed class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    public string m_topic = "";
    private void Awake() { instance = this; }
    /// <summary>
    /// charLimit is ignored here, so an answer of any length is passed on; the game limits the
    /// input field to it.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; m_topic = Localization.instance.Localize(topic); }
    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign; m_queuedSign = null;
        sign?.SetText(text);
    }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>The centre messages shown so far, for the host to read.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) => m_shown.Add(text);
}

/// <summary>Words by language; "$word" tokens are replaced in the selected language, else English.</summary>
public sealed class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;
    private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    public void SetLanguage(string language) { m_language = language; OnLanguageChange?.Invoke(); }
    public void AddWord(string language, string key, string text)
    {
        if (!m_translations.TryGetValue(language, out var words)) m_translations[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }
    private string Translate(string key) =>
        m_translations.TryGetValue(m_language, out var words) && words.TryGetValue(key, out string text) ? text :
        m_translations.TryGetValue("English", out words) && words.TryGetValue(key, out text) ? text : key;
    public string Localize(string text) => text == null ? "" : Token.Replace(text, m => Translate(m.Groups[1].Value));
}

public class Terminal : MonoBehaviour
{
    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public sealed class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent action;
        /// <summary>
        /// isCheat is ignored here, so every command runs; in the game cheat commands only run once
        /// devcommands is enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant(); Description = description; this.action = action;
            commands[Command] = this;
        }
        public void RunAction(ConsoleEventArgs args) => action(args);
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Every line the console has shown.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    public event Action<string> OnLine;
    public void AddString(string text) { m_chatBuffer.Add(text); OnLine?.Invoke(text); }
    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        AddString(text);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    private void Awake() { instance = this; }
}

/// <summary>The map's pins; each pin gets its UI element and icon image when it is added.</summary>
public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }
    public static Minimap instance;
    public RectTransform m_smallMarker, m_largeMarker;
    public GameObject m_largeRoot;
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake()
    {
        instance = this;
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform, false);
        m_largeRoot.SetActive(false);
        m_smallMarker = Marker("small_marker", 32f, transform);
        m_largeMarker = Marker("large_marker", 48f, m_largeRoot.transform);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private static RectTransform Marker(string name, float size, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform; rect.sizeDelta = new Vector2(size, size);
        var texture = new Texture2D((int)size, (int)size, TextureFormat.RGBA32, false);
        go.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return rect;
    }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        // The pin's icon sprite stays unset and ownerID is ignored here; the game chooses the icon
        // from the pin type.
        var ui = new GameObject("pin", typeof(RectTransform), typeof(Image));
        ui.transform.SetParent(transform, false);
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked,
            m_uiElement = (RectTransform)ui.transform, m_iconElement = ui.GetComponent<Image>() };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }
}
