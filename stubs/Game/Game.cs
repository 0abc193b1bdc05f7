// Stand-in for the game: input, localization, popups, menus, the text dialog, the texts dialog and
// portals with their world data; plain code that lets the project's code run; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class ZInput
{
    static bool s_gamepadActive;
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { { "JoyButtonB", KeyCode.JoystickButton1 } };

    /// <summary>
    /// The gamepad flag here only changes through SetGamepadActive; the game's ZInput switches it
    /// itself, according to whether gamepad or keyboard and mouse input was used last.
    /// </summary>
    public static bool IsGamepadActive() => s_gamepadActive;
    public static void SetGamepadActive(bool active) => s_gamepadActive = active;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    // Raised after the selected language changed and its words were reloaded.
    public static event Action OnLanguageChange;

    /// <summary>
    /// Only two languages and a small fixed word table exist in this stub. The game reads many more
    /// languages, and all of its words, from its localization data, so a key that is not listed
    /// here stays untranslated.
    /// </summary>
    static readonly string[] s_languages = { "English", "Japanese" };
    // key|English|Japanese
    static readonly string[] s_gameWords =
    {
        "menu_start|Start game|ゲーム開始",
        "menu_settings|Settings|設定",
        "menu_back|Back|戻る",
        "menu_ok|OK|OK",
        "menu_yes|Yes|はい",
        "menu_no|No|いいえ",
        "settings_gameplay|Gameplay|ゲームプレイ",
        "settings_audio|Audio|オーディオ",
        "settings_graphics|Graphics|グラフィック",
        "settings_run|Always run|常に走る",
        "settings_run_tooltip|Run without holding the run key.|走るキーを押さずに走ります。",
        "settings_resettutorial|Reset tutorials|チュートリアルをリセット",
        "settings_radial|Radial menu|ラジアルメニュー",
        "settings_radialsize|Radial size|ラジアルの大きさ",
        "settings_autobackups|Auto backups|自動バックアップ",
        "settings_volume|Master volume|全体の音量",
        "settings_continousmusic|Continuous music|音楽を流し続ける",
        "settings_renderscale|Render scale|描画スケール",
        "settings_vsync|VSync|垂直同期",
        "settings_bloom|Bloom|ブルーム",
        "settings_small|Small|小",
        "settings_medium|Medium|中",
        "settings_large|Large|大",
        "feedback_subject|Subject|件名",
        "piece_portal_tag|Tag|タグ",
    };
    static readonly Regex s_token = new Regex(@"\$(\w+)");

    string m_language;
    Dictionary<string, string> m_words;

    Localization() => SetupLanguage("English");

    public static void Reset() => s_instance = null;
    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) { if (SetupLanguage(language)) OnLanguageChange?.Invoke(); }

    // Loads the game's own words of a language; words added by others are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        var index = Array.IndexOf(s_languages, language);
        if (index < 0) return false;
        m_language = language;
        m_words = new Dictionary<string, string>();
        foreach (var parts in Array.ConvertAll(s_gameWords, x => x.Split('|'))) m_words[parts[0]] = parts[index + 1];
        return true;
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    public bool TryTranslate(string word, out string translated)
    {
        if (word != null && word.StartsWith("$")) word = word.Substring(1);
        translated = null;
        return word != null && m_words.TryGetValue(word, out translated);
    }

    // A token is $ and word characters; unknown tokens stay as they are.
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text
        : s_token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);

    public void Localize(Transform root)
    {
        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true)) text.text = Localize(text.text);
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase { }

public class YesNoPopup : PopupBase
{
    public readonly string header, text;
    public readonly PopupButtonCallback yesCallback, noCallback;
    public readonly bool localizeText;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeText = true)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
        this.localizeText = localizeText;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup s_instance;
    static readonly List<PopupBase> s_stack = new List<PopupBase>();
    static int s_poppedFrame = -1, s_pushedFrame = -1;

    public GameObject m_popup;
    public TMP_Text m_header, m_text;
    public Button m_yesButton, m_noButton;

    public static void Push(PopupBase popup)
    {
        s_stack.Add(popup);
        s_pushedFrame = Time.frameCount;
        if (s_instance) s_instance.Show();
    }

    // The frame a popup is removed in still counts as visible for WasVisibleThisFrame.
    public static void Pop()
    {
        if (s_stack.Count == 0) return;
        s_stack.RemoveAt(s_stack.Count - 1);
        s_poppedFrame = Time.frameCount;
        if (s_instance) s_instance.Show();
    }

    public static bool IsVisible() => s_instance && s_stack.Count > 0;
    public static bool WasVisibleThisFrame() => s_poppedFrame == Time.frameCount;
    internal static void ClearAll() { s_stack.Clear(); s_poppedFrame = s_pushedFrame = -1; }

    private void Awake()
    {
        s_instance = this;
        m_yesButton.onClick.AddListener(() => Answer(true));
        m_noButton.onClick.AddListener(() => Answer(false));
        Show();
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    private void Update()
    {
        if (IsVisible() && s_pushedFrame != Time.frameCount &&
            (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))) Answer(false);
    }

    static PopupBase Top() => s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null;

    void Answer(bool yes)
    {
        var callback = Top() is YesNoPopup popup ? yes ? popup.yesCallback : popup.noCallback : null;
        if (callback != null) callback();
        else Pop();
    }

    void Show()
    {
        var popup = Top() as YesNoPopup;
        m_popup.SetActive(popup != null);
        if (popup == null) return;
        var l = Localization.instance;
        m_header.text = popup.localizeText ? l.Localize(popup.header) : popup.header;
        m_text.text = popup.localizeText ? l.Localize(popup.text) : popup.text;
        m_yesButton.GetComponentInChildren<TMP_Text>(true).text = l.Localize("$menu_yes");
        m_noButton.GetComponentInChildren<TMP_Text>(true).text = l.Localize("$menu_no");
    }
}

public static class Utils
{
    public enum IterativeSearchType { BreadthFirst, DepthFirst }

    // The first descendant (not the parent itself) with that exact name.
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null) return null;
        var pending = new List<Transform> { aParent };
        while (pending.Count > 0)
        {
            Transform current;
            if (searchType == IterativeSearchType.BreadthFirst) { current = pending[0]; pending.RemoveAt(0); }
            else { current = pending[pending.Count - 1]; pending.RemoveAt(pending.Count - 1); }
            if (current != aParent && current.name == aName) return current;
            if (searchType == IterativeSearchType.BreadthFirst)
                for (var i = 0; i < current.childCount; i++) pending.Add(current.GetChild(i));
            else
                for (var i = current.childCount - 1; i >= 0; i--) pending.Add(current.GetChild(i));
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The result differs from the game's own GetStableHashCode, which uses another
            // algorithm. Hashes made in this stub, such as ZDOVars.s_tag and
            // ZDOMan.s_portalPrefab, therefore do not match the game's values.
            var hash = 2166136261u;
            foreach (var c in str) hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }
    }
}

public enum UGCType { Text, ChatMessage, CharacterName, WorldName, ServerName, DataPoint }

public static class CensorShittyWords
{
    static readonly Regex s_words = new Regex(@"\b(darn|heck|dang)\b", RegexOptions.IgnoreCase);

    public static string FilterUGC(string text, UGCType type, long playerId = 0L) =>
        string.IsNullOrEmpty(text) ? text : s_words.Replace(text, m => new string('*', m.Length));
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_feedbackPrefab;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_settingsPrefab;
    public GameObject m_feedbackPrefab;
    public Transform m_menuRoot;
    GameObject m_settingsPopup;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    public void OnButtonSettings()
    {
        if (m_settingsPopup) return;
        m_settingsPopup = Instantiate(m_settingsPrefab, m_menuRoot);
        m_settingsPopup.name = m_settingsPrefab.name;
    }
}

public interface TextReceiver { string GetText(); void SetText(string text); }

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GUIFramework.GuiInputField m_inputField;
    public TMP_Text m_topic;
    private TextReceiver m_queuedSign;

    private void Awake() { instance = this; m_panel.SetActive(false); }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_panel.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_queuedSign = receiver;
        m_panel.SetActive(true);
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = receiver.GetText();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(m_inputField.gameObject);
        m_inputField.ActivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_queuedSign = null;
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == m_inputField.gameObject)
            EventSystem.current.SetSelectedGameObject(null);
        m_panel.SetActive(false);
    }

    private void Update() { if (m_panel.activeSelf) UpdateDialog(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDialog()
    {
        var enter = ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter);
        if (enter) m_queuedSign?.SetText(m_inputField.text);
        if (enter || ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

// On a sound effect object: removes it once its sound would have played.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 0.5f;
    float m_end;

    private void Awake() => m_end = Time.unscaledTime + m_timeout;

    private void Update() { if (Time.unscaledTime >= m_end) Destroy(gameObject); }
}

public class TextsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public Scrollbar m_leftScrollbar;
    public float m_spacing = 30f;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TextsDialog m_textsDialog;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>
/// This is an empty class in this stub. In the game, Humanoid is a Character component that carries
/// an inventory and equipment.
/// </summary>
public class Humanoid { }

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

// A portal's world data: plain key/value pairs keyed by stable hashes.
public class ZDO
{
    public readonly int m_prefab;
    /// <summary>
    /// This stub keeps only strings, and nothing is sent over the network or saved. The game's ZDO
    /// also holds other value types, and it is synchronized between peers and stored with the
    /// world.
    /// </summary>
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(int prefab) => m_prefab = prefab;

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static readonly int s_portalPrefab = "portal_wood".GetStableHashCode();
    readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDO CreateNewZDO(int prefab) { var zdo = new ZDO(prefab); m_objects.Add(zdo); return zdo; }

    public List<ZDO> GetPortals() => m_objects.FindAll(x => x.m_prefab == s_portalPrefab);
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // In the game, the player's access to the area is checked before the tag dialog opens.
        // This stub makes no such check: any call without hold opens the dialog whenever a
        // TextInput exists.
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }
}
