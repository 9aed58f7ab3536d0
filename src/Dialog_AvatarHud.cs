/*
 * A small undecorated window in the game UI layer that draws a pawn's portrait inside a frame
 * coloured by the pawn's highest skill. The window handles its own mouse input. The wheel resizes
 * it around its centre, a left drag moves it once past a small threshold, and a left click without
 * dragging opens the preview dialog. Size and position are static, so every HUD instance shares
 * them and a reopened HUD returns to the last place and size. SetPawn switches the shown pawn
 * without recreating the window.
 */
using System;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace ArtAIColonistAvatars
{
    /// <summary>
    /// Always-visible floating avatar widget.
    /// Clicking the avatar opens Dialog_AvatarPreview.
    /// Dragging follows the mouse.
    /// </summary>
    public sealed class Dialog_AvatarHud : Window
    {
        private Pawn pawn;
        /// <summary>
        /// Stays null until the first resize, drag or close. While it is null, PreOpen computes a
        /// default placement.
        /// </summary>
        private static Rect? savedPosition;
        /// <summary>
        /// Shared by every HUD instance and kept between MinHudSize and MaxHudSize by the wheel
        /// handler.
        /// </summary>
        private static float hudSize = 160f;
        private const float MinHudSize = 80f;
        private const float MaxHudSize = 320f;
        private const float ResizeStep = 20f;

        // Drag tracking
        private Vector2 dragStartMouse;
        private bool isDragging;
        private const float DragThreshold = 5f;

        public override Vector2 InitialSize => new Vector2(hudSize, hudSize);

        public Dialog_AvatarHud(Pawn pawn)
        {
            this.pawn = pawn;
            draggable = false;
            doCloseX = false;
            doCloseButton = false;
            focusWhenOpened = false;
            closeOnClickedOutside = false;
            absorbInputAroundWindow = false;
            preventCameraMotion = false;
            layer = WindowLayer.GameUI;
        }

        public override void PreOpen()
        {
            base.PreOpen();

            // The saved position is reused, but the current shared size is applied to it.
            if (savedPosition.HasValue)
            {
                windowRect = savedPosition.Value;
                windowRect.width = hudSize;
                windowRect.height = hudSize;
            }
            else
            {
                Rect? paneRect = TryGetInspectPaneRect();
                float defaultX = 18f;
                // The fallback places the HUD near the lower left corner. For example, with a
                // screen height of 1080 and a size of 160, y becomes 680.
                float defaultY = Verse.UI.screenHeight - hudSize - 240f;

                if (paneRect.HasValue)
                {
                    defaultX = paneRect.Value.x + 8f;
                    // Places the HUD just above the inspect pane, 12 px clear of it.
                    defaultY = paneRect.Value.y - hudSize - 12f;
                }

                // Clamping keeps the whole HUD on screen, with at least 8 px of margin and at
                // least 40 px from the top.
                defaultX = Mathf.Clamp(defaultX, 8f, Verse.UI.screenWidth - hudSize - 8f);
                defaultY = Mathf.Clamp(defaultY, 40f, Verse.UI.screenHeight - hudSize - 8f);
                windowRect = new Rect(defaultX, defaultY, hudSize, hudSize);
            }
        }

        public override void PreClose()
        {
            base.PreClose();
            savedPosition = windowRect;
        }

        /// <summary>
        /// Looks up PaneRect by reflection, first as a property and then as a field of any
        /// visibility. It returns null if neither exists or holds a Rect, and logs a warning if the
        /// lookup throws.
        /// </summary>
        private Rect? TryGetInspectPaneRect()
        {
            try
            {
                var type = typeof(InspectPaneUtility);
                var property = type.GetProperty("PaneRect",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (property != null)
                {
                    var value = property.GetValue(null, null);
                    if (value is Rect rect)
                    {
                        return rect;
                    }
                }

                var field = type.GetField("PaneRect",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field != null)
                {
                    var value = field.GetValue(null);
                    if (value is Rect rect)
                    {
                        return rect;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ArtAIColonistAvatars] Failed to get inspect pane rect: {ex.Message}");
            }
            return null;
        }

        public void SetPawn(Pawn newPawn)
        {
            this.pawn = newPawn;
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (pawn == null)
            {
                return;
            }

            Event e = Event.current;

            if (e.type == EventType.ScrollWheel && Mouse.IsOver(inRect))
            {
                float delta = -e.delta.y;
                // Each wheel unit changes the size by 20 px. For example, with hudSize 160 and
                // e.delta.y of -3, the new size is 160 + 60 = 220, clamped to the range 80..320.
                float newSize = Mathf.Clamp(hudSize + (delta * ResizeStep), MinHudSize, MaxHudSize);
                // At a limit the clamped size equals the old one, so nothing moves, but the event
                // is still consumed.
                if (Math.Abs(newSize - hudSize) > 0.1f)
                {
                    // The centre is kept fixed while resizing. For example, x = 100 and width 160
                    // give a centre of 180, so a size of 220 moves x to 70.
                    float centerX = windowRect.x + (windowRect.width * 0.5f);
                    float centerY = windowRect.y + (windowRect.height * 0.5f);
                    hudSize = newSize;
                    windowRect = new Rect(centerX - (hudSize * 0.5f), centerY - (hudSize * 0.5f), hudSize, hudSize);
                    savedPosition = windowRect;
                }
                e.Use();
            }

            // Mouse down - record start position
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (Mouse.IsOver(inRect))
                {
                    // Records where the press started and clears the drag flag, so that a plain
                    // click can be told apart on release.
                    dragStartMouse = e.mousePosition;
                    isDragging = false;
                    e.Use();
                }
            }

            // Mouse drag - only move if beyond threshold
            if (e.type == EventType.MouseDrag && e.button == 0)
            {
                // The distance is measured from the press point. Until it exceeds 5 px, movement
                // is ignored, so small jitters during a click do not shift the window.
                float dist = Vector2.Distance(e.mousePosition, dragStartMouse);
                if (dist > DragThreshold)
                {
                    isDragging = true;
                    // Past the threshold the window follows each event's delta, and the new
                    // position is saved at once.
                    windowRect.x += e.delta.x;
                    windowRect.y += e.delta.y;
                    savedPosition = windowRect;
                }
                e.Use();
            }

            // Mouse up - open preview dialog only if it was a click (not drag)
            if (e.type == EventType.MouseUp && e.button == 0)
            {
                // Only a release that never crossed the drag threshold counts as a click. Each
                // click adds a new preview dialog.
                if (!isDragging && pawn != null)
                {
                    Find.WindowStack.Add(new Dialog_AvatarPreview(pawn));
                }
                isDragging = false;
                e.Use();
            }

            Color roleColor = GetRoleFrameColor(pawn);
            float frameThickness = 3f;

            // Solid backdrop so the avatar is always visible.
            Widgets.DrawBoxSolid(new Rect(0f, 0f, inRect.width, inRect.height), roleColor);

            Rect avatarRect = new Rect(frameThickness, frameThickness, inRect.width - frameThickness * 2f, inRect.height - frameThickness * 2f);
            Texture2D avatar = AvatarStorage.GetAvatar(pawn);
            if (avatar != null)
            {
                GUI.DrawTexture(avatarRect, avatar, ScaleMode.ScaleToFit);
            }
            else
            {
                Widgets.DrawBoxSolid(avatarRect, new Color(0.15f, 0.15f, 0.15f, 1f));
            }
        }

        /// <summary>
        /// Picks the highest skill level. OrderByDescending is stable, so on a tie the skill listed
        /// first wins. The defName is then mapped to a colour. A pawn with no skill list gets grey,
        /// and an unlisted skill name gets the neutral colour.
        /// </summary>
        private static Color GetRoleFrameColor(Pawn pawn)
        {
            if (pawn?.skills?.skills == null || pawn.skills.skills.Count == 0)
            {
                return new Color(0.40f, 0.40f, 0.40f, 1f);
            }

            var topSkill = pawn.skills.skills.OrderByDescending(s => s.Level).First();
            string skillName = topSkill.def.defName;

            // Map skills to job roles -> colors
            if (skillName == "Medicine")
                return new Color(0.25f, 0.75f, 0.35f, 1f); // Green (Doctor)
            if (skillName == "Shooting" || skillName == "Melee")
                return new Color(0.80f, 0.25f, 0.20f, 1f); // Red (Warrior)
            if (skillName == "Intellectual")
                return new Color(0.30f, 0.50f, 0.90f, 1f); // Blue (Scholar)
            if (skillName == "Social")
                return new Color(0.85f, 0.70f, 0.20f, 1f); // Gold (Diplomat)
            if (skillName == "Construction" || skillName == "Crafting")
                return new Color(0.70f, 0.50f, 0.20f, 1f); // Brown (Worker)
            if (skillName == "Plants" || skillName == "Animals")
                return new Color(0.30f, 0.65f, 0.30f, 1f); // Light green (Farmer)
            if (skillName == "Artistic")
                return new Color(0.70f, 0.40f, 0.80f, 1f); // Violet (Artist)
            if (skillName == "Cooking")
                return new Color(0.90f, 0.60f, 0.30f, 1f); // Orange (Chef)
            if (skillName == "Mining")
                return new Color(0.50f, 0.45f, 0.40f, 1f); // Stone gray (Miner)

            return new Color(0.45f, 0.45f, 0.50f, 1f);     // Neutral (General laborer)
        }
    }
}
