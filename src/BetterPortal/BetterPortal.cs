using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterPortal
{
    // The plugin: its patches open the destination tag dialog on a portal's alternate interaction and show the tag list
    // under that dialog's field.
    [BepInPlugin(Guid, "BetterPortal", "1.0.0")]
    public class BetterPortalPlugin : BaseUnityPlugin
    {
        public const string Guid = "betterportal";

        private void Awake()
        {
            new Harmony(Guid).PatchAll(typeof(BetterPortalPlugin).Assembly);
        }
    }

    // The text receiver of the destination tag dialog for one portal; the tag is kept in the portal's world data.
    public class TeleportWorldExtension : TextReceiver
    {
        private readonly TeleportWorld _portal;

        public TeleportWorldExtension(TeleportWorld portal)
        {
            _portal = portal;
        }

        private ZDO Zdo => _portal.GetComponent<ZNetView>().GetZDO();

        public string GetText()
        {
            return Zdo.GetString(ZdoTags.DestTag);
        }

        public void SetText(string text)
        {
            Zdo.Set(ZdoTags.DestTag, text);
        }

        // The portal's own tag, as the game's tag dialog edits it.
        public string GetPortalTag()
        {
            return _portal.GetText();
        }
    }

    internal static class TextInputExtension
    {
        // The tags of the world's portals, each once, in the order the world keeps them.
        public static List<string> GetPortalTags()
        {
            return ZDOMan.instance.GetPortals().Select(zdo => zdo.GetString(ZDOVars.s_tag)).Distinct().ToList();
        }

        public static void SetText(TextInput input, string text)
        {
            input.m_inputField.text = text;
        }
    }

    internal static class Logger
    {
        public static void Error(string message)
        {
            Debug.LogError("[BetterPortal] " + message);
        }
    }

    // The alternate interaction opens the destination tag dialog; the plain one stays the game's own tag dialog.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class TeleportWorldInteractPatch
    {
        private static bool Prefix(TeleportWorld __instance, bool alt, ref bool __result)
        {
            if (!alt)
                return true;
            TextInput.instance.RequestText(new TeleportWorldExtension(__instance), "$piece_portal_tag", 10);
            __result = true;
            return false;
        }
    }

    // After the game's dialog update: the list follows the destination tag dialog and hides for any other.
    [HarmonyPatch(typeof(TextInput), "UpdateDialog")]
    internal static class TextInputUpdateDialogPatch
    {
        private static void Postfix(TextInput __instance, TextReceiver ___m_queuedSign)
        {
            if (__instance.m_panel.activeSelf && ___m_queuedSign is TeleportWorldExtension receiver)
                PortalTagList.Update(__instance, receiver);
            else
                PortalTagList.Hide();
        }
    }
}
