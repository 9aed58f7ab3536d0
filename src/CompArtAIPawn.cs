/*
 * A ThingComp, registered through CompProperties_ArtAIPawn, that adds one line of inspect text and
 * one gizmo to a pawn. The inspect text shows that generation is in progress, or failing that the
 * last error. The gizmo opens the preview dialog for that pawn. Both return nothing when the
 * parent is not a Pawn.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;

namespace ArtAIColonistAvatars
{
    public sealed class CompProperties_ArtAIPawn : CompProperties
    {
        public CompProperties_ArtAIPawn()
        {
            // Tells the game which comp class to create for things that carry these properties.
            this.compClass = typeof(CompArtAIPawn);
        }
    }

    public sealed class CompArtAIPawn : ThingComp
    {
        private Pawn Pawn => this.parent as Pawn;

        public override string CompInspectStringExtra()
        {
            var pawn = Pawn;
            if (pawn == null)
            {
                return null;
            }

            // Progress takes priority over an error, so a stored error stays hidden while a
            // generation is running.
            if (AvatarStorage.IsGenerating(pawn))
            {
                return "ArtAI_InProgress".Translate().ToString();
            }

            string err = AvatarStorage.GetLastError(pawn);
            if (!string.IsNullOrWhiteSpace(err))
            {
                return "ArtAI_LastError".Translate() + " " + err;
            }

            return null;
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            var pawn = Pawn;
            if (pawn == null)
            {
                yield break;
            }

            // The gizmo's action captures this pawn, and each click opens a new preview dialog.
            yield return new Command_Action
            {
                defaultLabel = "ArtAI_PreviewButton".Translate(),
                icon = ArtAITextures.ViewIcon,
                action = delegate { Find.WindowStack.Add(new Dialog_AvatarPreview(pawn)); }
            };
        }
    }
}
