// Stand-in for the game's scene and prefabs (what the game loads from its assets), built in code: the main menu
// with the settings and feedback prefabs, the HUD with the text dialog and the texts dialog, the popup, an
// EventSystem and the world's portals. Stand-in-only API; not the game.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

/// <summary>
/// Builds in code the scene the game would load from its assets: the main menu, the HUD dialogs,
/// the popup, an event system and a holder of prefabs. Each root is made inactive, recorded in
/// s_roots and filled, and all but the prefab holder are switched on together at the end of Load.
/// That way each component's Awake finds its fields already assigned, while the prefabs under the
/// holder never wake. Menu texts are kept with their raw tokens and localized again on each
/// language change. Unload destroys the roots, clears the recorded state and resets the game
/// singletons. PlacePortal needs a loaded scene and adds a portal whose world data carries the
/// given tag.
/// </summary>
public static class GameScene
{
    static readonly List<GameObject> s_roots = new List<GameObject>();
    static readonly List<KeyValuePair<TMP_Text, string>> s_menuTexts = new List<KeyValuePair<TMP_Text, string>>();
    static Transform s_world;
    static int s_portals;
    static readonly Color Frame = new Color(0.1f, 0.08f, 0.06f, 0.95f), Control = new Color(0.3f, 0.25f, 0.2f, 1f);

    public static bool IsLoaded => s_roots.Count > 0;

    public static void Load()
    {
        // Reloading tears the old scene down first, so Load never adds a second language-change
        // handler or a second set of roots.
        if (IsLoaded) Unload();
        ZDOMan.instance = new ZDOMan();

        Root("EventSystem", false).AddComponent<EventSystem>().gameObject.AddComponent<StandaloneInputModule>();

        // Prefabs sit under an inactive holder, so they never wake; the game instantiates copies.
        var holder = Root("_Prefabs", false).transform;
        var sfx = new GameObject("sfx_gui_button");
        sfx.transform.SetParent(holder, false);
        sfx.AddComponent<TimedDestruction>();
        var settingsPrefab = BuildSettings(holder);
        var feedbackPrefab = BuildFeedback(holder);
        var element = BuildTextElement(holder, sfx);

        var menu = Root("StartGui", true);
        var fejd = menu.AddComponent<FejdStartup>();
        fejd.m_settingsPrefab = settingsPrefab;
        fejd.m_feedbackPrefab = feedbackPrefab;
        fejd.m_menuRoot = menu.transform;
        var main = Rect("MainMenu", menu.transform, 400, 200, 0, -200);
        Button("StartButton", main, "$menu_start", 300, 40, 0, 50);
        Button("SettingsButton", main, "$menu_settings", 300, 40, 0, 0).onClick.AddListener(fejd.OnButtonSettings);
        // Each text's value is stored before localizing, so LocalizeMenu can translate from the
        // token again after a language change instead of from already translated text.
        foreach (var text in menu.GetComponentsInChildren<TMP_Text>(true))
            s_menuTexts.Add(new KeyValuePair<TMP_Text, string>(text, text.text));
        LocalizeMenu();
        Localization.OnLanguageChange += LocalizeMenu;

        var hud = Root("Hud", true);
        BuildTextInput(hud.transform);
        BuildInventory(hud.transform, element);
        BuildPopup(Root("UnifiedPopup", true));
        s_world = Root("World", false).transform;

        // Activation waits until every root is built, so a component waking here can rely on
        // objects under other roots, such as the settings prefab referenced from the menu.
        foreach (var root in s_roots)
            if (root.transform != holder) root.SetActive(true);
    }

    public static void Unload()
    {
        Localization.OnLanguageChange -= LocalizeMenu;
        // A root that is already gone is skipped, since DestroyImmediate is only called on live
        // objects.
        for (var i = s_roots.Count - 1; i >= 0; i--)
            if (s_roots[i] != null) Object.DestroyImmediate(s_roots[i]);
        s_roots.Clear();
        s_menuTexts.Clear();
        s_world = null;
        s_portals = 0;
        Settings.instance = null;
        FejdStartup.instance = null;
        TextInput.instance = null;
        InventoryGui.instance = null;
        ZDOMan.instance = null;
        UnifiedPopup.ClearAll();
        Localization.Reset();
        ZInput.SetGamepadActive(false);
    }

    public static TeleportWorld PlacePortal(string tag)
    {
        if (!IsLoaded) throw new System.InvalidOperationException("GameScene.Load first");
        var go = new GameObject("portal_wood (" + ++s_portals + ")");
        // The portal object stays inactive until its ZNetView holds the ZDO, so TeleportWorld
        // wakes with its world data and tag already in place. A null tag is stored as an empty
        // string.
        go.SetActive(false);
        go.transform.SetParent(s_world, false);
        var zdo = ZDOMan.instance.CreateNewZDO(ZDOMan.s_portalPrefab);
        zdo.Set(ZDOVars.s_tag, tag ?? "");
        go.AddComponent<ZNetView>().SetZDO(zdo);
        var portal = go.AddComponent<TeleportWorld>();
        go.SetActive(true);
        return portal;
    }

    static void LocalizeMenu()
    {
        foreach (var pair in s_menuTexts)
            if (pair.Key != null) pair.Key.text = Localization.instance.Localize(pair.Value);
    }

    static GameObject BuildSettings(Transform holder)
    {
        var root = Stretch("Settings", holder);
        var settings = root.gameObject.AddComponent<Settings>();
        var panel = Rect("Panel", root, 1300, 900);
        Img(panel, Frame);
        Text(Rect("Title", panel, 600, 50, 0, 420), "Title", "$menu_settings", 32, TextAlignmentOptions.Center);
        var tabsRect = Rect("Tabs", panel, 1200, 50, 0, 380);
        tabsRect.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 10;
        var tabs = tabsRect.gameObject.AddComponent<TabHandler>();
        var pages = Stretch("Pages", panel);
        string[] names = { "Gameplay", "Audio", "Graphics" };
        for (var i = 0; i < names.Length; i++)
        {
            var page = Rect(names[i], pages, 1200, 700, 0, -20);
            page.gameObject.SetActive(i == 0);
            var button = Button(names[i], tabsRect, "$settings_" + names[i].ToLowerInvariant(), 200, 50, (i - 1) * 210, 0);
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page, m_default = i == 0 });
        }
        // The gamepad's tab keys, next to the first and the last tab.
        SetPrivate(settings, "m_tabKeyHints", new[] {
            KeyHint(tabs.m_tabs[0].m_button.transform, "LB", -125), KeyHint(tabs.m_tabs[2].m_button.transform, "RB", 125) });

        // Tooltip shared by the controls that have one.
        var tooltip = Rect("Tooltip", panel, 420, 140, 400, 200);
        var background = Stretch("Background", tooltip);
        Img(background, Frame);
        Text(background, "Text", "", 20, TextAlignmentOptions.TopLeft).margin = new Vector4(8, 8, 8, 8);
        tooltip.gameObject.SetActive(false);

        var page0 = pages.GetChild(0);
        var gameplay = page0.gameObject.AddComponent<GameplaySettings>();
        gameplay.m_toggleRun = Toggle(page0, "AlwaysRun", "$settings_run", -300, 280);
        var tip = gameplay.m_toggleRun.gameObject.AddComponent<SettingsTooltip>();
        tip.m_tooltip = tooltip.gameObject;
        tip.m_text = "$settings_run_tooltip";
        gameplay.m_autoBackups = Slider(page0, "AutoBackups", "$settings_autobackups", -300, 230, 0, 10, true, 4);
        gameplay.m_resetTutorial = Button("ResetTutorial", page0, "$settings_resettutorial", 300, 40, -350, 170);
        // A persistent listener, copied with the prefab.
        gameplay.m_resetTutorial.onClick.AddListener(GameplaySettings.ResetTutorials);
        gameplay.m_radialSettingsButton = Button("RadialSettingsButton", page0, "$settings_radial", 300, 40, -350, 120);
        var radialPanel = Rect("RadialSettings", page0, 500, 300, 300, 100);
        Img(radialPanel, Frame);
        radialPanel.gameObject.AddComponent<RadialSettings>().m_radialSize = Dropdown(radialPanel, "RadialSize",
            "$settings_radialsize", new[] { "$settings_small", "$settings_medium", "$settings_large" }, 0, 60, 0.5f, 1);
        radialPanel.gameObject.SetActive(false);
        gameplay.m_radialPanel = radialPanel.gameObject;

        var page1 = pages.GetChild(1);
        var audio = page1.gameObject.AddComponent<AudioSettings>();
        audio.m_volumeSlider = Slider(page1, "MasterVolume", "$settings_volume", -300, 280, 0, 1, false, 1);
        audio.m_continousMusic = Toggle(page1, "ContinousMusic", "$settings_continousmusic", -300, 230);

        var graphics = pages.GetChild(2).gameObject.AddComponent<GraphicsSettings>();
        var list = Stretch("SettingsList", pages.GetChild(2), 20);
        var scroll = list.gameObject.AddComponent<ScrollRect>();
        var viewport = Stretch("Viewport", list);
        viewport.offsetMax = new Vector2(-16, 0);
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = Rect("Content", viewport, 0, 900, 0, 0, 1);
        content.anchorMin = new Vector2(0, 1);
        content.pivot = new Vector2(0.5f, 1);
        graphics.m_renderScaleDropdown = Dropdown(content, "RenderScale", "$settings_renderscale",
            new[] { "50%", "75%", "100%" }, -300, -40, 1, 2);
        Toggle(content, "VSync", "$settings_vsync", -300, -100, 1);
        Toggle(content, "Bloom", "$settings_bloom", -300, -860, 1);
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.verticalScrollbar = Scrollbar("Scrollbar", list, 10);
        graphics.m_settingsListScrollRectEnsureVisible = list.gameObject.AddComponent<ScrollRectEnsureVisible>();

        var back = Button("Back", panel, "$menu_back", 200, 40, -110, -410);
        var pad = back.gameObject.AddComponent<UIGamePad>();
        pad.m_hint = KeyHint(back.transform, "B", -125);
        SetPrivate(settings, "m_backButton", back);
        SetPrivate(settings, "m_okButton", Button("Ok", panel, "$menu_ok", 200, 40, 110, -410));
        return root.gameObject;
    }

    static GameObject KeyHint(Transform button, string key, float x)
    {
        var hint = Rect("KeyHint", button, 40, 40, x, 0);
        Img(hint, Control);
        Text(hint, "Key", key, 20, TextAlignmentOptions.Center);
        hint.gameObject.SetActive(false);
        return hint.gameObject;
    }

    static GameObject BuildFeedback(Transform holder)
    {
        var root = Rect("Feedback", holder, 700, 400);
        Img(root, Frame);
        InputField<TMP_InputField>("Subject", root, "$feedback_subject", 500, 36, 0, 60);
        return root.gameObject;
    }

    static GameObject BuildTextElement(Transform holder, GameObject sfx)
    {
        var root = Rect("TextElement", holder, 400, 30);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = Img(root, Control);
        button.transition = Selectable.Transition.ColorTint;
        root.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
        Text(root, "name", "", 20).margin = new Vector4(8, 0, 8, 0);
        var selected = Stretch("selected", root);
        Img(selected, new Color(1f, 0.8f, 0.3f, 0.3f));
        selected.gameObject.SetActive(false);
        return root.gameObject;
    }

    static void BuildTextInput(Transform hud)
    {
        var input = Stretch("TextInput", hud).gameObject.AddComponent<TextInput>();
        var panel = Stretch("Panel", input.transform);
        var frame = DialogFrame(panel, 500, 160);
        input.m_panel = panel.gameObject;
        input.m_topic = Text(Rect("Topic", frame, 460, 40, 0, 50), "Text", "", 28, TextAlignmentOptions.Center);
        input.m_inputField = InputField<GUIFramework.GuiInputField>("InputField", frame, "", 300, 36, 0, -10);
    }

    static void BuildInventory(Transform hud, GameObject element)
    {
        var inventory = Stretch("InventoryGui", hud).gameObject.AddComponent<InventoryGui>();
        var root = Stretch("root", inventory.transform);
        var dialog = inventory.m_textsDialog = Rect("Texts", root, 1000, 700).gameObject.AddComponent<TextsDialog>();
        Img((RectTransform)dialog.transform, Frame);
        dialog.m_elementPrefab = element;
        dialog.m_leftScrollbar = Scrollbar("LeftScrollbar", Rect("TextList", dialog.transform, 440, 640, -260, 0), 12);
        dialog.m_spacing = 30f;
        root.gameObject.SetActive(false);
    }

    static void BuildPopup(GameObject root)
    {
        var popup = root.AddComponent<UnifiedPopup>();
        var panel = Stretch("Popup", root.transform);
        var frame = DialogFrame(panel, 600, 300);
        popup.m_popup = panel.gameObject;
        popup.m_header = Text(Rect("Header", frame, 560, 50, 0, 110), "Text", "", 30, TextAlignmentOptions.Center);
        popup.m_text = Text(Rect("Body", frame, 560, 120, 0, 20), "Text", "", 22, TextAlignmentOptions.Center);
        popup.m_yesButton = Button("Yes", frame, "$menu_yes", 160, 40, -90, -100);
        popup.m_noButton = Button("No", frame, "$menu_no", 160, 40, 90, -100);
        panel.gameObject.SetActive(false);
    }

    // ---- building blocks ----

    // A full-screen blocker behind a framed dialog of the given size.
    static RectTransform DialogFrame(RectTransform panel, float width, float height)
    {
        Img(Stretch("Blocker", panel), new Color(0, 0, 0, 0.5f));
        var frame = Rect("Frame", panel, width, height);
        Img(frame, Frame);
        return frame;
    }

    static GameObject Root(string name, bool canvas)
    {
        var go = canvas ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.SetActive(false);
        s_roots.Add(go);
        if (!canvas) return go;
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        go.AddComponent<GraphicRaycaster>();
        ((RectTransform)go.transform).sizeDelta = new Vector2(1920, 1080);
        return go;
    }

    static RectTransform Rect(string name, Transform parent, float w, float h, float x = 0, float y = 0, float anchorY = 0.5f)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.gameObject.layer = parent.gameObject.layer;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, anchorY);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(w, h);
        rect.anchoredPosition = new Vector2(x, y);
        return rect;
    }

    static RectTransform Stretch(string name, Transform parent, float inset = 0)
    {
        var rect = Rect(name, parent, 0, 0);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        return rect;
    }

    static Image Img(RectTransform rect, Color color) { var image = rect.gameObject.AddComponent<Image>(); image.color = color; return image; }

    static TextMeshProUGUI Text(Transform parent, string name, string value, float size = 24,
        TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
    {
        var text = Stretch(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = value;
        text.fontSize = size;
        text.alignment = alignment;
        text.color = Color.white;
        return text;
    }

    static Button Button(string name, Transform parent, string label, float w, float h, float x, float y)
    {
        var rect = Rect(name, parent, w, h, x, y);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = Img(rect, Control);
        Text(rect, "Text", label, 24, TextAlignmentOptions.Center);
        return button;
    }

    static Toggle Toggle(Transform parent, string name, string label, float x, float y, float anchorY = 0.5f)
    {
        var rect = Rect(name, parent, 400, 36, x, y, anchorY);
        var toggle = rect.gameObject.AddComponent<Toggle>();
        var box = Rect("Background", rect, 28, 28);
        box.anchorMin = box.anchorMax = box.pivot = new Vector2(0, 0.5f);
        box.anchoredPosition = Vector2.zero;
        toggle.targetGraphic = Img(box, Control);
        toggle.graphic = Img(Rect("Checkmark", box, 20, 20), Color.white);
        Text(rect, "Label", label).rectTransform.offsetMin = new Vector2(36, 0);
        toggle.isOn = true;
        return toggle;
    }

    static Slider Slider(Transform parent, string name, string label, float x, float y, float min, float max,
        bool whole, float value)
    {
        var rect = Rect(name, parent, 400, 36, x, y);
        Text(rect, "Label", label).rectTransform.offsetMax = new Vector2(-220, 0);
        var track = Stretch("Background", rect);
        track.offsetMin = new Vector2(190, 12);
        track.offsetMax = new Vector2(0, -12);
        Img(track, Control);
        var slider = rect.gameObject.AddComponent<Slider>();
        Img(slider.fillRect = Stretch("Fill", track), Color.white);
        slider.targetGraphic = Img(slider.handleRect = Rect("Handle", track, 20, 28), Color.white);
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = whole;
        slider.value = value;
        return slider;
    }

    static TMP_Dropdown Dropdown(Transform parent, string name, string title, string[] options, float x, float y,
        float anchorY, int value)
    {
        var rect = Rect(name, parent, 400, 40, x, y, anchorY);
        var dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
        dropdown.targetGraphic = Img(rect, Control);
        // The game's title above the box.
        Text(Rect("Title", rect, 400, 30, 0, 32), "Text", title, 20);
        var caption = Text(rect, "Label", "");
        caption.rectTransform.offsetMin = new Vector2(10, 0);
        caption.rectTransform.offsetMax = new Vector2(-30, 0);
        Img(Rect("Arrow", rect, 20, 20, 185, 0), Color.white);
        // The option list's template, hidden; it would show below the box.
        var template = dropdown.template = Rect("Template", rect, 400, 150, 0, -95);
        Img(template, Frame);
        var item = Rect("Item", template, 400, 30, 0, 60);
        item.gameObject.AddComponent<Toggle>().targetGraphic = Img(item, Control);
        dropdown.itemText = Text(item, "Item Label", "Option", 20);
        template.gameObject.SetActive(false);
        dropdown.captionText = caption;
        dropdown.ClearOptions();
        dropdown.AddOptions(new List<string>(options));
        dropdown.value = value;
        return dropdown;
    }

    static Scrollbar Scrollbar(string name, Transform parent, float width)
    {
        var rect = Stretch(name, parent);
        rect.anchorMin = new Vector2(1, 0);
        rect.pivot = new Vector2(1, 0.5f);
        rect.sizeDelta = new Vector2(width, 0);
        rect.anchoredPosition = Vector2.zero;
        Img(rect, Control);
        var handle = Stretch("Handle", Stretch("Sliding Area", rect));
        var scrollbar = rect.gameObject.AddComponent<Scrollbar>();
        scrollbar.targetGraphic = Img(handle, Color.white);
        scrollbar.handleRect = handle;
        scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
        return scrollbar;
    }

    static T InputField<T>(string name, Transform parent, string placeholder, float w, float h, float x, float y)
        where T : TMP_InputField
    {
        var rect = Rect(name, parent, w, h, x, y);
        var field = rect.gameObject.AddComponent<T>();
        field.targetGraphic = Img(rect, Control);
        var area = Stretch("Text Area", rect, 6);
        area.gameObject.AddComponent<RectMask2D>();
        var hint = Text(area, "Placeholder", placeholder, 22);
        hint.color = new Color(1, 1, 1, 0.5f);
        field.textViewport = area;
        field.placeholder = hint;
        field.textComponent = Text(area, "Text", "", 22);
        return field;
    }

    static void SetPrivate(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(target, value);
}
