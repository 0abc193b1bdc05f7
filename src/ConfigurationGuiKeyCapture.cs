/*
 * Watches input each frame while enabled and hands the first released key, with every key still
 * held, to its owning editor. Escape cancels instead, and disabling the component also stops the
 * owner's capture.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ModUtils
{
  internal sealed class ConfigurationGuiKeyCapture : MonoBehaviour
  {
    private static KeyCode[]? _keys;
    internal ConfigurationGuiKeyEditor? Owner;
    private int _startFrame;

    /// <summary>
    /// Built once and cached for all instances; None, the left mouse button and Escape are
    /// excluded, so none of them can be captured or reported as held.
    /// </summary>
    private static KeyCode[] Keys =>
      _keys ??= UnityInput.Current.SupportedKeyCodes
        .Except(new[] { KeyCode.None, KeyCode.Mouse0, KeyCode.Escape })
        .ToArray();

    internal void Begin()
    {
      _startFrame = Time.frameCount;
      enabled = true;
    }

    private void Update()
    {
      // Skips the frame Begin ran on, so input from the starting frame is never read.
      if (Owner == null || Time.frameCount == _startFrame) {
        return;
      }
      if (ZInput.GetKeyDown(KeyCode.Escape, true)) {
        Owner.StopCapture();
        return;
      }
      var input = UnityInput.Current;
      foreach (var key in Keys) {
        if (input.GetKeyUp(key)) {
          Owner.FinishCapture(key, Keys.Where(input.GetKey).ToArray());
          return;
        }
      }
    }

    private void OnDisable()
    {
      if (Owner != null) {
        Owner.StopCapture();
      }
    }
  }
}
