/*
 * A window for one pawn that shows either the current portrait or an older version being browsed.
 * Its buttons call AvatarStorage to generate, restore a version, export, or open the gallery, and
 * it also holds the global art style picker and an editor for the pawn's custom prompt.
 * DoWindowContents runs on every GUI event and lays controls out top to bottom by advancing a y
 * cursor. Anything that must survive between events lives in fields: the prompt buffer, the scroll
 * position, and historyIndex with its loaded texture. The dialog destroys historyTex whenever the
 * selection changes or the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;

namespace ArtAIColonistAvatars
{
    public sealed class Dialog_AvatarPreview : Window
    {
        private readonly Pawn pawn;
        /// <summary>
        /// Holds unsaved prompt edits. It is seeded from storage and written back only by Save or
        /// Generate.
        /// </summary>
        private string customPromptBuffer;
        private Vector2 usedPromptScroll = Vector2.zero;

        // Version-history browsing: -1 = current.
        private int historyIndex = -1;
        /// <summary>
        /// The texture loaded for historyIndex. This dialog destroys it in ClearHistoryTex.
        /// </summary>
        private Texture2D historyTex;

        public override Vector2 InitialSize => new Vector2(540f, 820f);

        public Dialog_AvatarPreview(Pawn pawn)
        {
            this.pawn = pawn;
            customPromptBuffer = AvatarStorage.GetCustomPrompt(pawn);

            draggable = true;
            doCloseButton = false;
            doCloseX = true;
            forcePause = false;
            // The game keeps running while the dialog is open, but clicks outside the window are
            // blocked.
            absorbInputAroundWindow = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            const float pad = 16f;
            float x = inRect.x + pad;
            float w = inRect.width - (pad * 2f);
            float y = inRect.y;

            Widgets.Label(new Rect(x, y, w, 28f), pawn.Name?.ToStringFull ?? pawn.LabelCap);
            y += 32f;

            // Active portrait (or the selected history version, if browsing).
            Rect previewRect = new Rect(x, y, w, 240f);
            // When browsing, historyTex may be null if that version failed to load, and then the
            // placeholder box is shown.
            var preview = historyIndex >= 0 ? historyTex : AvatarStorage.GetAvatar(pawn);
            if (preview != null)
                GUI.DrawTexture(previewRect, preview, ScaleMode.ScaleToFit);
            else
            {
                Widgets.DrawBoxSolid(previewRect, new Color(0.18f, 0.18f, 0.18f, 1f));
                Widgets.Label(previewRect.ContractedBy(8f), "ArtAI_NoAvatar".Translate());
            }
            y = previewRect.yMax + 6f;

            // ── Version history (previous portraits) ──
            int versions = AvatarStorage.GetVersionCount(pawn);
            // Navigation appears only when there is more than one stored version.
            if (versions > 1)
            {
                float navW = 70f;
                string pos = historyIndex >= 0
                    ? $"{historyIndex + 1} / {versions}"
                    : $"{"ArtAI_Current".Translate()} ({versions})";
                Widgets.Label(new Rect(x + navW + 4f, y, w - navW * 2f - 8f, 24f), pos);
                if (Widgets.ButtonText(new Rect(x, y, navW, 26f), "< " + "ArtAI_Prev".Translate()))
                {
                    // Prev from the current view first jumps to versions-1 and then steps back
                    // once. With 3 versions that gives index 1, shown as "2 / 3". From index 0,
                    // (0-1+3)%3 wraps to 2.
                    if (historyIndex < 0) historyIndex = versions - 1;
                    historyIndex = (historyIndex - 1 + versions) % versions;
                    RefreshHistoryTex();
                }
                if (Widgets.ButtonText(new Rect(x + w - navW, y, navW, 26f), "ArtAI_Next".Translate() + " >"))
                {
                    // Next from the current view starts at versions-1 and wraps to 0, the
                    // oldest. With 3 versions, index 2 wraps to 0.
                    if (historyIndex < 0) historyIndex = versions - 1;
                    historyIndex = (historyIndex + 1) % versions;
                    RefreshHistoryTex();
                }
                y += 28f;

                if (historyIndex >= 0)
                {
                    float half = w * 0.5f;
                    if (Widgets.ButtonText(new Rect(x, y, half, 26f), "ArtAI_UseVersion".Translate()))
                    {
                        // After a restore, the view returns to the current portrait and the
                        // browsed texture is freed.
                        AvatarStorage.RestoreVersion(pawn, historyIndex);
                        historyIndex = -1;
                        ClearHistoryTex();
                        Messages.Message("ArtAI_VersionRestored".Translate(), MessageTypeDefOf.TaskCompletion, false);
                    }
                    if (Widgets.ButtonText(new Rect(x + half + 4f, y, w - half - 4f, 26f), "ArtAI_BackToCurrent".Translate()))
                    {
                        historyIndex = -1;
                        ClearHistoryTex();
                    }
                    y += 28f;
                }
            }

            y += 4f;
            float btnW = (w - 8f) / 3f;
            // The label switches between Generate and Regenerate depending on whether a current
            // avatar exists.
            string genLabel = AvatarStorage.GetAvatar(pawn) == null
                ? "ArtAI_Generate".Translate().ToString()
                : "ArtAI_Regenerate".Translate().ToString();

            if (Widgets.ButtonText(new Rect(x, y, btnW, 28f), genLabel))
            {
                // The buffer is stored first, so any unsaved edits are already in storage when the
                // request is made.
                AvatarStorage.SetCustomPrompt(pawn, customPromptBuffer);
                AvatarStorage.RequestAvatar(pawn);
                // Browsing is reset so that the preview follows the new current avatar.
                historyIndex = -1;
                ClearHistoryTex();
            }
            if (Widgets.ButtonText(new Rect(x + btnW + 4f, y, btnW, 28f), "ArtAI_Export".Translate()))
            {
                ExportAvatar();
            }
            if (Widgets.ButtonText(new Rect(x + (btnW + 4f) * 2, y, btnW, 28f), "ArtAI_Gallery".Translate()))
            {
                // Any open gallery is closed before a new one is added, so only one gallery is on
                // the stack.
                var old = Find.WindowStack.WindowOfType<Dialog_AvatarGallery>();
                if (old != null) old.Close(false);
                Find.WindowStack.Add(new Dialog_AvatarGallery());
            }

            y += 32f;
            if (AvatarStorage.IsGenerating(pawn))
            {
                Widgets.Label(new Rect(x, y, w, 22f), "ArtAI_InProgress".Translate());
                y += 22f;
            }

            string lastError = AvatarStorage.GetLastError(pawn);
            if (!string.IsNullOrWhiteSpace(lastError))
            {
                Widgets.Label(new Rect(x, y, w, 36f), "ArtAI_LastError".Translate() + " " + lastError);
                y += 36f;
            }

            // ── Global art style (applies to every generated avatar) ──
            Widgets.Label(new Rect(x, y, 120f, 22f), "ArtAI_ArtStyleLabel".Translate());
            var settings = ArtAIColonistAvatarsMod.Settings;
            if (Widgets.ButtonText(new Rect(x + 124f, y, w - 124f, 24f), AvatarStorage.GetStyleName(settings.artStyle)))
            {
                var opts = new List<FloatMenuOption>();
                foreach (ArtStyle s in Enum.GetValues(typeof(ArtStyle)))
                {
                    // Each menu lambda captures its own style value. Picking an entry changes the
                    // shared settings object, which affects every pawn.
                    var style = s;
                    opts.Add(new FloatMenuOption(AvatarStorage.GetStyleName(style), () => settings.artStyle = style));
                }
                Find.WindowStack.Add(new FloatMenu(opts));
            }
            y += 28f;

            // ── Editable custom prompt ──
            Widgets.Label(new Rect(x, y, w, 22f), "ArtAI_CustomPrompt".Translate());
            y += 22f;
            Rect customRect = new Rect(x, y, w, 72f);
            customPromptBuffer = Widgets.TextArea(customRect, customPromptBuffer);
            y = customRect.yMax + 4f;

            if (Widgets.ButtonText(new Rect(x, y, 160f, 26f), "ArtAI_SavePrompt".Translate()))
            {
                AvatarStorage.SetCustomPrompt(pawn, customPromptBuffer);
                Messages.Message("ArtAI_PromptSaved".Translate(), MessageTypeDefOf.TaskCompletion, false);
            }
            y += 30f;

            Widgets.Label(new Rect(x, y, w, 22f), "ArtAI_LastUsedPrompt".Translate());
            y += 22f;
            // The prompt box takes the remaining height of the window but never less than 80 px,
            // even if that overflows the bottom edge.
            float outH = Mathf.Max(80f, inRect.yMax - y - 8f);
            Rect outRect = new Rect(x, y, w, outH);
            Widgets.DrawBoxSolid(outRect, new Color(0.13f, 0.13f, 0.13f, 1f));
            string last = AvatarStorage.GetLastUsedPrompt(pawn);
            float viewInnerW = outRect.width - 16f;
            // The content is measured at 16 px narrower than the box to leave room for the
            // scrollbar. Its height is the text height with a minimum of 80, so scrolling only
            // starts once the text is taller than that.
            Rect viewRect = new Rect(0f, 0f, viewInnerW, Mathf.Max(80f, Text.CalcHeight(last, viewInnerW)));
            Widgets.BeginScrollView(outRect, ref usedPromptScroll, viewRect);
            Widgets.Label(viewRect, string.IsNullOrWhiteSpace(last) ? "ArtAI_NoPromptYet".Translate().ToString() : last);
            Widgets.EndScrollView();
        }

        /// <summary>
        /// The previous texture is destroyed before the new version is loaded, so at most one
        /// browsed texture exists at a time.
        /// </summary>
        private void RefreshHistoryTex()
        {
            ClearHistoryTex();
            historyTex = AvatarStorage.GetAvatarAtVersion(pawn, historyIndex);
        }

        private void ClearHistoryTex()
        {
            if (historyTex != null)
            {
                UnityEngine.Object.Destroy(historyTex);
                historyTex = null;
            }
        }

        /// <summary>
        /// Frees the browsed texture when the window closes.
        /// </summary>
        public override void PreClose()
        {
            base.PreClose();
            ClearHistoryTex();
        }

        /// <summary>
        /// Writes the current portrait as a PNG to the desktop. A message reports either the path
        /// or the exception text.
        /// </summary>
        private void ExportAvatar()
        {
            Texture2D tex = AvatarStorage.GetAvatar(pawn);
            if (tex == null)
            {
                Messages.Message("ArtAI_NoAvatar".Translate(), MessageTypeDefOf.RejectInput, false);
                return;
            }

            try
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string pawnName = pawn.Name?.ToStringShort ?? "pawn";
                // Strip spaces for a cleaner filename
                pawnName = pawnName.Replace(" ", "_");
                string fileName = $"ArtAI_{pawnName}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                string path = Path.Combine(desktopDir, fileName);

                // Blit via a temporary RenderTexture so the pixels can be read back.
                RenderTexture rt = RenderTexture.GetTemporary(
                    tex.width, tex.height,
                    0, RenderTextureFormat.ARGB32);
                // The texture is copied on the GPU into a temporary render target because
                // ReadPixels reads from the active RenderTexture.
                Graphics.Blit(tex, rt);

                // The previously active render target is restored afterwards so that other
                // rendering is unaffected.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                // RGB24 has no alpha channel, so the exported PNG is opaque.
                Texture2D readBack = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
                readBack.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
                readBack.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                byte[] png = readBack.EncodeToPNG();
                // The readback texture is only needed for encoding and is destroyed right after.
                UnityEngine.Object.Destroy(readBack);

                File.WriteAllBytes(path, png);

                Messages.Message("ArtAI_Exported".Translate(path), MessageTypeDefOf.TaskCompletion, false);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing desktop folder or a write error, ends up here as
                // a rejection message.
                Messages.Message("ArtAI_ExportFail".Translate(ex.Message), MessageTypeDefOf.RejectInput, false);
            }
        }
    }
}
