/*
 * Each frame, this dialog collects the living humanlike free colonists from every map. It draws a
 * title, a batch-generation button with a progress label, and a scrollable grid of portrait cells
 * with name captions. The button sends colonists that have no stored avatar and are not already
 * generating to AvatarStorage as one batch. The batch callback writes batchDone and batchTotal,
 * and later frames read those fields to draw the progress text. Clicking a cell closes the gallery
 * and opens a preview window for that pawn.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace ArtAIColonistAvatars
{
    /// <summary>
    /// Gallery window: every colonist from every map in a grid of previews, with a batch button.
    /// </summary>
    public sealed class Dialog_AvatarGallery : Window
    {
        public override Vector2 InitialSize => new Vector2(680f, 520f);

        private Vector2 scrollPos = Vector2.zero;
        /// <summary>
        /// Both counters are written by the batch callback. batchTotal stays 0 until a batch
        /// starts, which keeps the progress label hidden.
        /// </summary>
        private int batchDone;
        private int batchTotal;

        public Dialog_AvatarGallery()
        {
            draggable = true;
            doCloseX = true;
            doCloseButton = false;
            forcePause = false;
            absorbInputAroundWindow = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // If Find.Maps is null, the null-conditional leaves colonists null, and the check
            // below handles that case.
            List<Pawn> colonists = Find.Maps?
                .SelectMany(m => m.mapPawns.FreeColonists)
                .Where(p => p.RaceProps.Humanlike && !p.Dead)
                .ToList();

            if (colonists == null || colonists.Count == 0)
            {
                Widgets.Label(inRect, "ArtAI_NoColonists".Translate());
                return;
            }

            float titleY = inRect.y;
            Rect titleRect = new Rect(inRect.x, titleY, inRect.width, 30f);
            // Text.Font is global GUI state, so it is reset to Small right after the title.
            Text.Font = GameFont.Medium;
            Widgets.Label(titleRect, "ArtAI_GalleryTitle".Translate());
            Text.Font = GameFont.Small;
            titleY += 34f;

            // Button that generates portraits for everyone who lacks one.
            float btnW = 160f;
            // This list is rebuilt every frame. Pawns that are already generating are left out so
            // they are not requested twice.
            List<Pawn> missing = colonists.Where(p =>
                AvatarStorage.GetAvatar(p) == null && !AvatarStorage.IsGenerating(p)).ToList();
            if (Widgets.ButtonText(new Rect(inRect.x, titleY, btnW, 28f), "ArtAI_GenerateAll".Translate()))
            {
                if (missing.Count > 0)
                {
                    // The counters are reset before the request so the label starts at 0 of the
                    // batch size.
                    batchDone = 0;
                    batchTotal = missing.Count;
                    AvatarStorage.RequestAvatarBatch(missing, (done, total) =>
                    {
                        batchDone = done;
                        batchTotal = total;
                    });
                }
                else
                {
                    Messages.Message("ArtAI_AllHaveAvatars".Translate(), MessageTypeDefOf.SituationResolved, false);
                }
            }

            if (batchTotal > 0)
            {
                Widgets.Label(new Rect(inRect.x + btnW + 8f, titleY, 250f, 28f),
                    "ArtAI_BatchProgress".Translate(batchDone.ToString(), batchTotal.ToString()));
            }
            titleY += 34f;

            Rect viewRect = new Rect(inRect.x, titleY, inRect.width, inRect.yMax - titleY);
            float cellSize = 130f;
            float pad = 8f;
            // Max(1, ...) keeps at least one column, which prevents division by zero below. For
            // example, a width of 600 gives 600/138 = 4.35, so 4 columns; 10 colonists then need
            // ceil(2.5) = 3 rows.
            int cols = Mathf.Max(1, Mathf.FloorToInt(viewRect.width / (cellSize + pad)));
            int rows = Mathf.CeilToInt(colonists.Count / (float)cols);
            // Each row takes 130 for the cell, 8 for padding and 26 for the caption, so 164 per
            // row; 3 rows give 492.
            float contentHeight = rows * (cellSize + pad + 26f);
            // The content is 16 narrower than the view to leave room for the vertical scrollbar.
            Rect contentRect = new Rect(0f, 0f, viewRect.width - 16f, contentHeight);

            Widgets.BeginScrollView(viewRect, ref scrollPos, contentRect);
            for (int i = 0; i < colonists.Count; i++)
            {
                // Cells are placed row-major. With 4 columns, i = 5 lands at column 1, row 1, so x
                // = 138 and y = 164.
                int col = i % cols;
                int row = i / cols;
                float x = col * (cellSize + pad);
                float y = row * (cellSize + pad + 26f);
                Pawn pawn = colonists[i];

                Rect cellRect = new Rect(x, y, cellSize, cellSize);
                Texture2D avatar = AvatarStorage.GetAvatar(pawn);
                if (avatar != null)
                {
                    GUI.DrawTexture(cellRect, avatar, ScaleMode.ScaleToFit);
                }
                else
                {
                    // A dark placeholder is drawn when there is no avatar. The "..." text appears
                    // only while a generation is in flight.
                    Widgets.DrawBoxSolid(cellRect, new Color(0.18f, 0.18f, 0.18f, 1f));
                    if (AvatarStorage.IsGenerating(pawn))
                        Widgets.Label(cellRect.ContractedBy(6f), "...");
                }
                if (Widgets.ButtonInvisible(cellRect, true))
                {
                    // The gallery closes itself before the preview window opens.
                    Close(false);
                    Find.WindowStack.Add(new Dialog_AvatarPreview(pawn));
                }

                // The caption sits 2 below the cell, inside the 26 reserved per row.
                Rect captionRect = new Rect(x, y + cellSize + 2f, cellSize, 22f);
                Text.Font = GameFont.Tiny;
                // Falls back to LabelCap when the pawn has no Name.
                Widgets.Label(captionRect, pawn.Name?.ToStringShort ?? pawn.LabelCap);
                Text.Font = GameFont.Small;
            }
            // This must pair with BeginScrollView above.
            Widgets.EndScrollView();
        }
    }
}
