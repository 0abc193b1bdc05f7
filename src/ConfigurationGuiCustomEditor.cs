using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>
    ///     Edits a <see cref="ConfigEntry{T}" /> on the Mods tab. One instance edits one entry.
    /// </summary>
    public abstract class ConfigurationGuiCustomEditor
    {
        /// <summary>
        /// Set by Attach. Entry, Value, Commit and SetHeight throw a NullReferenceException if they
        /// are used before that, for example from a constructor.
        /// </summary>
        ConfigurationGuiCustomEditorHost _host;
        /// <summary>
        /// Set when Build starts. Until then the default SetInteractable does nothing and
        /// ConsumesEscape returns false.
        /// </summary>
        ConfigurationGuiWidgets _widgets;

        protected ConfigurationGuiCustomEditor()
        {
        }

        /// <summary>
        ///     The setting edited by this editor.
        /// </summary>
        protected ConfigEntryBase Entry => _host.HostEntry;

        /// <summary>
        ///     The current value of the edited setting.
        /// </summary>
        protected object Value => _host.HostValue;

        /// <summary>
        ///     The row height handed to the Mods tab after <see cref="Build" />.
        /// </summary>
        protected float LineHeight { get; set; }

        /// <summary>
        /// The host reads this once, right after Build succeeds. Later changes to LineHeight are
        /// not passed on.
        /// </summary>
        internal float HostLineHeight => LineHeight;

        /// <summary>
        ///     Builds the controls into the slot and returns the slot's preferred height.
        /// </summary>
        /// <paramref name="slot">
        ///     The rect to build the controls into. The slot has a VerticalLayoutGroup that controls
        ///     the width and height of its children.
        /// </paramref>
        /// <return>
        ///     The slot's preferred height.
        /// </return>
        protected abstract float Build(RectTransform slot, ConfigurationGuiWidgets widgets);

        /// <summary>
        ///     Updates the controls from the current value.
        /// </summary>
        protected abstract void Refresh();

        /// <summary>
        ///     Enables or disables input.
        /// </summary>
        protected virtual void SetInteractable(bool interactable)
        {
            _widgets?.SetInteractable(interactable);
        }

        /// <summary>
        ///     Whether the editor uses the Escape key while it is open.
        /// </summary>
        protected virtual bool ConsumesEscape()
        {
            return _widgets != null && _widgets.ConsumesEscape();
        }

        /// <summary>
        ///     Hands a value changed by user input to the Mods tab.
        /// </summary>
        protected void Commit(object value)
        {
            // On a read-only entry the value is dropped and Refresh runs instead.
            _host.CommitFromEditor(value);
        }

        /// <summary>
        ///     Sets the slot's minimum and preferred height.
        /// </summary>
        protected void SetHeight(float height)
        {
            // Has no effect before Build, or when the slot has no LayoutElement.
            _host.SetSlotHeight(height);
        }

        internal void Attach(ConfigurationGuiCustomEditorHost host)
        {
            _host = host;
        }

        internal float HostBuild(RectTransform slot, ConfigurationGuiWidgets widgets)
        {
            _widgets = widgets;
            return Build(slot, widgets);
        }

        internal void HostRefresh()
        {
            Refresh();
        }

        internal void HostSetInteractable(bool interactable)
        {
            SetInteractable(interactable);
        }

        internal bool HostConsumesEscape()
        {
            return ConsumesEscape();
        }
    }
}
