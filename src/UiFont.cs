using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Worldgate
{
    /// <summary>
    /// The game's own TMP font, read from an object it built: the game does not expose
    /// the asset any other way.
    /// </summary>
    internal static class UiFont
    {
        private static readonly FieldInfo NameInput =
            AccessTools.Field(typeof(Minimap), "m_nameInput");

        private static TMP_FontAsset font;

        public static TMP_FontAsset Game
        {
            get
            {
                // Only a font that was found is kept. While the minimap or its name input is
                // missing, each read looks again instead of caching null.
                if (font != null)
                    return font;
                var input = Minimap.instance == null
                    ? null
                    : NameInput?.GetValue(Minimap.instance) as TMP_InputField;
                font = input?.textComponent?.font;
                return font;
            }
        }

        /// <summary>
        /// A TextMeshProUGUI added while its object is off, so its font is set
        /// before the object comes on again.
        /// </summary>
        public static TextMeshProUGUI AddLabel(GameObject go)
        {
            var wasActive = go.activeSelf;
            go.SetActive(false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.font = Game;
            // Restores whatever active state the caller had, so an inactive object stays inactive.
            go.SetActive(wasActive);
            return label;
        }
    }
}
