/*
 * Builds two 64×64 icon textures once, into static readonly fields. The view icon is loaded from a
 * content texture if one exists and is drawn in code otherwise; the generate icon is always drawn
 * in code. Both builders work the same way. They fill a flat colour array stored row by row at
 * index y * 64 + x, paint the shapes over a solid background, and upload the array with SetPixels
 * followed by Apply.
 */
using UnityEngine;
using Verse;

namespace ArtAIColonistAvatars
{
    /// <summary>
    /// The attribute makes the game run these static initializers on the main thread during
    /// startup, which is where textures may be created.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class ArtAITextures
    {
        public static readonly Texture2D GenerateIcon =
            BuildGenerateIcon();

        /// <summary>
        /// The false argument asks for the asset without reporting it as missing, so a null result
        /// falls through to the drawn icon.
        /// </summary>
        public static readonly Texture2D ViewIcon =
            ContentFinder<Texture2D>.Get("ArtAI/FaceSilhouette", false) ?? BuildViewIcon();

        private static Texture2D BuildGenerateIcon()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var bg = new Color(0.16f, 0.22f, 0.30f, 1f);
            var fg = new Color(0.75f, 0.90f, 1f, 1f);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = bg;
            // Sparkle: a cross plus both diagonals
            for (int i = 14; i < 50; i++) { pixels[32 * 64 + i] = fg; pixels[i * 64 + 32] = fg; }
            // Paints both diagonals through the centre: (32+i, 32+i) and (32+i, 32-i), with i from
            // -12 to 12, so every index stays in 20..44.
            for (int i = -12; i <= 12; i++)
            {
                int x = 32 + i, y = 32 + i, ax = 32 + i, ay = 32 - i;
                if (x >= 0 && x < 64 && y >= 0 && y < 64) pixels[y * 64 + x] = fg;
                if (ax >= 0 && ax < 64 && ay >= 0 && ay < 64) pixels[ay * 64 + ax] = fg;
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.name = "ArtAI_GenerateIcon";
            return tex;
        }

        private static Texture2D BuildViewIcon()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var bg = new Color(0.14f, 0.18f, 0.22f, 1f);
            var fg = new Color(0.70f, 0.88f, 1f, 1f);
            var core = new Color(0.18f, 0.27f, 0.37f, 1f);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = bg;
            // Eyeball
            for (int y = 10; y < 54; y++)
            {
                for (int x = 8; x < 56; x++)
                {
                    // Ellipse test with a horizontal radius of 24 and a vertical radius of 14; a
                    // pixel belongs to the eye when nx² + ny² ≤ 1. The loop bounds enclose it (x
                    // 8..56, y 18..46).
                    float nx = (x - 32f) / 24f;
                    float ny = (y - 32f) / 14f;
                    if (nx * nx + ny * ny <= 1f) pixels[y * 64 + x] = fg;
                }
            }
            for (int y = 20; y < 44; y++)
            {
                for (int x = 20; x < 44; x++)
                {
                    // A circle of radius 7 is painted after the eye, so it overwrites the eye's
                    // centre as a darker pupil.
                    float nx = (x - 32f) / 7f;
                    float ny = (y - 32f) / 7f;
                    if (nx * nx + ny * ny <= 1f) pixels[y * 64 + x] = core;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.name = "ArtAI_ViewIcon";
            return tex;
        }
    }
}
