/*
 * Adapts a custom editor from another plugin to the ConfigurationGuiEditor contract, forwarding
 * build, refresh, interactability and Escape handling while logging any exception it throws. If
 * the editor's build fails, the slot is stripped and a read-only editor takes over for the rest of
 * the host's life, with every later call going to it. Values the editor commits are refused for
 * read-only entries by refreshing the controls back.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>
    ///     Attaches a <see cref="ConfigurationGuiCustomEditor" /> to an entry.
    /// </summary>
    /// <remarks>
    ///     An editor is another plugin's code. Exceptions it throws are logged here. When
    ///     <see cref="Build" /> fails, the entry falls back to the read-only editor.
    /// </remarks>
    internal sealed class ConfigurationGuiCustomEditorHost : ConfigurationGuiEditor
    {
        readonly ConfigurationGuiCustomEditor _editor;
        readonly bool _readOnly;
        /// <summary>
        /// Set only when Build fails; once set, all calls go to it and the entry is no longer
        /// editable.
        /// </summary>
        ConfigurationGuiEditor _fallback;
        RectTransform _slot;
        internal override bool IsEditable => _fallback == null;

        internal ConfigurationGuiCustomEditorHost(ConfigEntryBase entry, ConfigurationGuiCustomEditor editor)
            : base(entry)
        {
            _editor = editor;
            var attributes = ConfigurationGuiPanel.GetAttributes(entry);
            // Read once at construction; only an explicit ReadOnly of true blocks commits.
            _readOnly = attributes != null && attributes.ReadOnly == true;
            editor?.Attach(this);
        }

        internal ConfigEntryBase HostEntry => Entry;
        internal object HostValue => Value;

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            _slot = slot;

            // Added before the editor builds, as the editor contract promises the slot has this
            // group.
            var group = slot.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = ConfigurationGuiWidgets.Spacing;
            group.childAlignment = TextAnchor.UpperLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;

            try
            {
                var height = _editor.HostBuild(slot, new ConfigurationGuiWidgets(templates));
                // Read after Build so the editor can set LineHeight inside Build.
                LineHeight = _editor.HostLineHeight;
                return height;
            }
            catch (Exception exception)
            {
                LogError("Build", exception);
            }

            // Remove what a partial build left behind before falling back to the read-only editor.
            for (var i = slot.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(slot.GetChild(i).gameObject);

            // Removes every component except the RectTransform, including the group added above;
            // DestroyImmediate clears them before the fallback builds into the same slot.
            var components = slot.GetComponents<Component>();
            for (var i = components.Length - 1; i >= 0; i--)
                if (!(components[i] is RectTransform))
                    UnityEngine.Object.DestroyImmediate(components[i]);

            LineHeight = 0f;
            // The fallback shares this host's Pending state.
            _fallback = CreateReadOnly(Entry, Pending);
            return _fallback.Build(slot, templates);
        }

        internal override void Refresh()
        {
            if (_fallback != null)
            {
                _fallback.Refresh();
                return;
            }

            try
            {
                _editor.HostRefresh();
            }
            catch (Exception exception)
            {
                LogError("Refresh", exception);
            }
        }

        internal override void SetInteractable(bool interactable)
        {
            if (_fallback != null)
            {
                _fallback.SetInteractable(interactable);
                return;
            }

            try
            {
                _editor.HostSetInteractable(interactable);
            }
            catch (Exception exception)
            {
                LogError("SetInteractable", exception);
            }
        }

        internal override bool ConsumesEscape()
        {
            // Only a working custom editor can claim Escape.
            if (_fallback != null) return false;

            try
            {
                return _editor.HostConsumesEscape();
            }
            catch (Exception exception)
            {
                LogError("ConsumesEscape", exception);
                return false;
            }
        }

        internal void CommitFromEditor(object value)
        {
            // A read-only entry takes no value, so the controls are put back to the current value.
            if (_readOnly)
            {
                Refresh();
                return;
            }

            Commit(value);
        }

        internal void SetSlotHeight(float height)
        {
            // Does nothing before Build stores the slot or when the slot has no LayoutElement.
            var layout = _slot != null ? _slot.GetComponent<LayoutElement>() : null;
            if (layout == null) return;

            layout.minHeight = height;
            layout.preferredHeight = height;
        }

        void LogError(string member, Exception exception)
        {
            var definition = Entry.Definition;
            Debug.LogError(string.Format(
                "[ModUtils] The registered editor for [{0}:{1}] of {2} failed in {3}: {4}",
                definition.Section,
                definition.Key,
                Pending.PluginName,
                member,
                exception));
        }
    }
}
