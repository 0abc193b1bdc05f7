// Stand-in for the game's settings screen: Settings, TabHandler, the settings tabs and their helpers,
// plain behaviours that let the project's code run; not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;
#pragma warning disable CS0649, CS0067 // fields set by the scene builder; events the game's tabs never raise

public class Settings : MonoBehaviour
{
    public static Settings instance;

    [SerializeField] private Button m_backButton;
    [SerializeField] private Button m_okButton;
    [SerializeField] private GameObject[] m_tabKeyHints;
    bool m_navigationBlocked;
    bool m_closing;
    int m_pendingOk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_backButton.onClick.AddListener(OnBack);
        m_okButton.onClick.AddListener(OnOk);
        var tabs = GetComponentInChildren<TabHandler>(true);
        if (tabs != null) tabs.ActiveTabChanged += OnTabChanged;
        var l = Localization.instance;
        l.Localize(transform);
        foreach (var dropdown in GetComponentsInChildren<TMP_Dropdown>(true))
        {
            foreach (var option in dropdown.options) option.text = l.Localize(option.text);
            dropdown.RefreshShownValue();
        }
    }

    private void Start() { foreach (var tab in GetComponentsInChildren<ISettingsTab>(true)) tab.Initialize(); }

    private void OnDestroy()
    {
        foreach (var tab in GetComponentsInChildren<ISettingsTab>(true)) tab.Terminate();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var gamepad = ZInput.IsGamepadActive();
        if (m_tabKeyHints != null)
            foreach (var hint in m_tabKeyHints)
                if (hint != null && hint.activeSelf != gamepad) hint.SetActive(gamepad);
        if (m_closing || m_navigationBlocked || UnifiedPopup.IsVisible() || UnifiedPopup.WasVisibleThisFrame()) return;
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) OnBack();
    }

    public void BlockNavigation(bool block) => m_navigationBlocked = block;

    void OnTabChanged(TabHandler handler, int index)
    {
        var page = handler.m_tabs[index].m_page;
        if (page == null) return;
        foreach (var tab in page.GetComponentsInChildren<ISettingsTab>(true)) tab.OnTabOpen(m_backButton, m_okButton);
    }

    void OnBack()
    {
        if (m_closing) return;
        foreach (var tab in GetComponentsInChildren<ISettingsTab>(true)) tab.OnBack();
        Close();
    }

    void OnOk()
    {
        if (m_closing || m_pendingOk > 0) return;
        var tabs = GetComponentsInChildren<ISettingsTab>(true);
        m_pendingOk = tabs.Length + 1;
        foreach (var tab in tabs)
        {
            var called = false;
            tab.OnOkAsync(() => { if (!called) { called = true; OkCompleted(); } });
        }
        OkCompleted();
    }

    void OkCompleted() { if (--m_pendingOk == 0) Close(); }

    void Close() { m_closing = true; Destroy(gameObject); }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick = new UnityEvent();
    }

    public List<Tab> m_tabs = new List<Tab>();
    public event Action<TabHandler, int> ActiveTabChanged;

    private void Awake()
    {
        var first = 0;
        for (var i = 0; i < m_tabs.Count; i++)
        {
            var index = i;
            if (m_tabs[i].m_button != null) m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
            if (m_tabs[i].m_default && first == 0) first = i;
        }
        if (m_tabs.Count > 0) SetActiveTab(first);
    }

    public void SetActiveTab(int index)
    {
        for (var i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        m_tabs[index].m_onClick?.Invoke();
        ActiveTabChanged?.Invoke(this, index);
    }
}

// Shows the shared tooltip while the pointer is over its control.
public class SettingsTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltip;
    public string m_text;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (m_tooltip == null) return;
        var text = m_tooltip.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = Localization.instance.Localize(m_text);
        m_tooltip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData) { if (m_tooltip) m_tooltip.SetActive(false); }

    private void OnDisable() => OnPointerExit(null);
}

// Shows a control's gamepad key hint while the gamepad is in use.
public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;

    private void Update()
    {
        var gamepad = ZInput.IsGamepadActive();
        if (m_hint != null && m_hint.activeSelf != gamepad) m_hint.SetActive(gamepad);
    }
}

// Marks the graphics page's settings list (a ScrollRect on the same object).
public class ScrollRectEnsureVisible : MonoBehaviour { }

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;
        void Initialize();
        void Terminate();
        void OnTabOpen(Button backButton, Button okButton);
        void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback);
        void OnBack();
        void OnSharedSettingChanged(string setting, int value);
    }

    // Common plumbing of the game's tabs: OK hears back at once.
    public abstract class SettingsTabBase : MonoBehaviour, ISettingsTab
    {
        public event Action<string, int> SharedSettingChanged;
        public void Initialize() { }
        public void Terminate() { }
        public void OnTabOpen(Button backButton, Button okButton) { }
        public virtual void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback) => okActionCompletedCallback?.Invoke();
        public void OnBack() { }
        public void OnSharedSettingChanged(string setting, int value) { }
    }

    public class GameplaySettings : SettingsTabBase
    {
        public Toggle m_toggleRun;
        public Button m_resetTutorial;
        public Button m_radialSettingsButton;
        public Slider m_autoBackups;
        public GameObject m_radialPanel;

        private void Awake()
        {
            if (m_radialSettingsButton && m_radialPanel)
                m_radialSettingsButton.onClick.AddListener(() => m_radialPanel.SetActive(!m_radialPanel.activeSelf));
        }

        // Wired as the button's persistent listener in the prefab.
        public static void ResetTutorials() => Debug.Log("Tutorials reset");
    }

    public class AudioSettings : SettingsTabBase
    {
        public Slider m_volumeSlider;
        public Toggle m_continousMusic;
    }

    public class GraphicsSettings : SettingsTabBase
    {
        public TMP_Dropdown m_renderScaleDropdown;
        public ScrollRectEnsureVisible m_settingsListScrollRectEnsureVisible;

        // Applying graphics takes a frame, so OK hears back one frame later.
        public override void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
        {
            var host = Settings.instance;
            if (host != null && host.isActiveAndEnabled) host.StartCoroutine(CallBackNextFrame(okActionCompletedCallback));
            else okActionCompletedCallback?.Invoke();
        }

        static IEnumerator CallBackNextFrame(OkActionCompletedHandler callback)
        {
            yield return null;
            callback?.Invoke();
        }
    }

    public class RadialSettings : SettingsTabBase
    {
        public TMP_Dropdown m_radialSize;
    }
}
