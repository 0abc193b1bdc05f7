/*
 * Places portals in a loaded game scene, opens one portal's text dialog, and checks the
 * destination tag list shown with it: which tags it lists, how typing scrolls and highlights rows,
 * how clicking and Return pick a target, that gamepad mode hides the list, and that a damaged row
 * prefab logs once and leaves plain text entry working. Content and Row look objects up again on
 * each use, so they see whatever rows exist after the latest Engine.Step.
 */
using System.Linq;
using BetterPortal;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PortalTagListTests
    {
        /// <summary>
        /// Found anew on every access because the list is destroyed and built again in gamepad
        /// mode, and a kept reference would then point at the removed one.
        /// </summary>
        static RectTransform Content => (RectTransform)Host.Find("BetterPortal.TagList>Content").transform;

        /// <summary>
        /// Takes the parent of the first "name" label whose text equals the tag; First throws when
        /// no row matches, so a missing tag fails the test at this lookup.
        /// </summary>
        static Transform Row(string tag) =>
            Content.GetComponentsInChildren<TMP_Text>().First(x => x.name == "name" && x.text == tag).transform.parent;

        [Fact]
        public void Destination_dialog_lists_the_other_portals_tags_scrolls_highlights_and_picks()
        {
            GameScene.Load();
            Host.Log.Clear();
            var home = GameScene.PlacePortal("Home");
            // The expected list keeps placement order but drops the second "Mine", the empty tag
            // and "Home", the opened portal's own tag.
            foreach (var tag in new[] { "Mine", "Mine", "", "Home", "Farm", "Cave", "Lake", "Dock", "Tower", "Bridge" })
                GameScene.PlacePortal(tag);
            home.Interact(null, false, true);
            Engine.Step();
            var field = TextInput.instance.m_inputField;
            Assert.Equal(new[] { "Mine", "Farm", "Cave", "Lake", "Dock", "Tower", "Bridge" },
                Content.GetComponentsInChildren<TMP_Text>().Where(x => x.name == "name").Select(x => x.text));

            // A partial match scrolls the content but leaves the row unhighlighted; only the exact
            // text "Mine" turns a row's "selected" child on.
            field.text = "bri";
            Engine.Step();
            Assert.Equal(30f, Content.anchoredPosition.y);
            Assert.False(ModUtils.ConfigurationGui.FindChild(Row("Bridge"), "selected").gameObject.activeSelf);
            field.text = "Mine";
            Engine.Step();
            Assert.Equal(0f, Content.anchoredPosition.y);
            Assert.True(ModUtils.ConfigurationGui.FindChild(Row("Mine"), "selected").gameObject.activeSelf);

            // A click copies the row's tag into the field and puts the caret after its last
            // character, position 4 for "Farm".
            Host.Click(Row("Farm").gameObject);
            Assert.Equal("Farm", field.text);
            Assert.Equal(4, field.stringPosition);
            Host.Key(KeyCode.Return);
            // Return stores "Farm" as the destination read through TeleportWorldExtension while
            // the portal's own text stays "Home".
            Assert.Equal("Farm", new TeleportWorldExtension(home).GetText());
            Assert.Equal("Home", home.GetText());

            // Reopening fills the field with the stored destination.
            home.Interact(null, false, true);
            Engine.Step();
            Assert.Equal("Farm", field.text);
            ZInput.SetGamepadActive(true);
            Engine.Step();
            Assert.False(Host.Exists("BetterPortal.TagList"));
            ZInput.SetGamepadActive(false);
            Engine.Step();
            Assert.True(Host.Exists("BetterPortal.TagList"));
            Host.Key(KeyCode.Escape);
            // The log was cleared after loading, so this checks that the whole run logged nothing.
            Assert.Empty(Host.Log);
        }

        [Fact]
        public void A_missing_part_of_the_texts_dialog_logs_one_error_and_the_dialog_still_takes_text()
        {
            GameScene.Load();
            var prefab = InventoryGui.instance.m_textsDialog.m_elementPrefab;
            // Removing "selected" from the element prefab gives the list rows no highlight child.
            Object.DestroyImmediate(ModUtils.ConfigurationGui.FindChild(prefab.transform, "selected").gameObject);
            var portal = GameScene.PlacePortal("A");
            GameScene.PlacePortal("B");
            var errors = Host.Log.Count;

            portal.Interact(null, false, true);
            Engine.Step(3);
            // Only log lines after the count taken before interacting are checked, and over three
            // steps exactly one error appears.
            Assert.Single(Host.Log.Skip(errors), x => x.StartsWith("Error: [BetterPortal] Destination tag list disabled"));
            Assert.False(Host.Exists("BetterPortal.TagList"));
            TextInput.instance.m_inputField.text = "B";
            Host.Key(KeyCode.Return);
            Assert.Equal("B", new TeleportWorldExtension(portal).GetText());
            GameScene.Load();
        }
    }
}
