using RimWorld;
using UnityEngine;
using Verse;

namespace SyviTo
{
    // --- one-time init icons --------------------------------------------

    [StaticConstructorOnStartup]
    internal static class LawsTex
    {
        // Falls back to the info button when the warning texture is missing.
        public static readonly Texture2D Overlap =
            ContentFinder<Texture2D>.Get("UI/Widgets/Warning", false) ?? TexButton.Info;
        /// <summary>
        /// This reuses the checkbox's on-texture as the in-book marker.
        /// </summary>
        public static readonly Texture2D InBook = Widgets.CheckboxOnTex;
    }
}
