/*
 * Meets the game's settings tab interface without any behaviour of its own. The event accessors
 * discard subscribers, and an OK request is reported as finished at once by invoking its callback.
 */
using System;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.UI;

namespace ModUtils;

// Empty settings tab, implementing the interface without doing anything
internal sealed class ConfigurationGuiTab : MonoBehaviour, ISettingsTab
{
    public event Action<string, int> SharedSettingChanged { add { } remove { } }

    public void Initialize() { }
    public void Terminate() { }
    public void OnTabOpen(Button backButton, Button okButton) { }

    public void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
    {
        okActionCompletedCallback?.Invoke();
    }
    public void OnBack() { }
    public void OnSharedSettingChanged(string setting, int value) { }
}
