/*
 * Stores the portrait add-on's preferences, draws the settings page that edits them, and drives
 * the on-screen portrait panel. ArtAISettings saves and loads its fields through ExposeData, and
 * the mod constructor loads them into the static Settings that the other classes read. The
 * settings page is redrawn each frame, writes every edit straight into Settings and saves at the
 * end of each draw. A provider test runs on a background task with a copy of the settings and
 * reports back through LongEventHandler. Each update, the game component calls
 * AvatarStorage.ProcessMainThreadActions, then opens, retargets or closes the panel based on the
 * current selection.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Verse;
using RimWorld;

namespace ArtAIColonistAvatars
{
    /// <summary>
    /// Each field's initializer matches the fallback passed in ExposeData, so a fresh install and a
    /// save that lacks a key end up with the same values.
    /// </summary>
    public sealed class ArtAISettings : ModSettings
    {
        /// <summary>
        /// Has no initializer, so a new instance holds ArtStyle's zero value until ExposeData loads
        /// it; the provider-test copy does not set it.
        /// </summary>
        public ArtStyle artStyle;

        /// <summary>
        /// Runs for both saving and loading: each Look writes the field under its key, or reads it
        /// back and uses the third argument when the key is absent.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref provider, "provider", AiProvider.Pollinations);
            Scribe_Values.Look(ref apiKey, "apiKey", string.Empty);
            Scribe_Values.Look(ref geminiModel, "geminiModel", "gemini-2.0-flash-exp-image-generation");
            Scribe_Values.Look(ref openAiModel, "openAiModel", "gpt-image-1");
            Scribe_Values.Look(ref pollinationsModel, "pollinationsModel", "flux");
            Scribe_Values.Look(ref stabilityStylePreset, "stabilityStylePreset", "digital-art");
            Scribe_Values.Look(ref grokModel, "grokModel", "grok-imagine-image-quality");
            // The default of 192 lies inside the 96 to 512 range that the settings slider allows.
            Scribe_Values.Look(ref maxPixels, "maxPixels", 192);
            Scribe_Values.Look(ref jpegQuality, "jpegQuality", 70);
            Scribe_Values.Look(ref artStyle, "artStyle", ArtStyle.SemiRealistic);
            Scribe_Values.Look(ref useMoodExpression, "useMoodExpression", true);
            Scribe_Values.Look(ref showHud, "showHud", true);
        }

        public AiProvider provider = AiProvider.Pollinations;
        public string apiKey = string.Empty;
        public string geminiModel = "gemini-2.0-flash-exp-image-generation";
        public string openAiModel = "gpt-image-1";
        public string pollinationsModel = "flux";
        public string stabilityStylePreset = "digital-art";
        public string grokModel = "grok-imagine-image-quality";
        public int maxPixels = 192;
        public int jpegQuality = 70;
        public bool useMoodExpression = true;
        public bool showHud = true;
    }

    public sealed class ArtAIColonistAvatarsMod : Mod
    {
        /// <summary>
        /// Static so the game component can read settings without a mod instance; it stays null
        /// until the constructor below runs.
        /// </summary>
        public static ArtAISettings Settings;
        /// <summary>
        /// Shared between the UI thread and the callback that finishes a provider test, and used to
        /// block a second test while one is running.
        /// </summary>
        private static bool providerTestInProgress;
        private static string providerTestResult = string.Empty;

        public ArtAIColonistAvatarsMod(ModContentPack content) : base(content)
        {
            // Loads any saved values once, when the game constructs the mod.
            Settings = GetSettings<ArtAISettings>();
        }

        public override string SettingsCategory()
        {
            return "ArtAI_SettingsCategory".Translate();
        }

        /// <summary>
        /// Called every frame while the window is open, so each control reads its current value
        /// from Settings and writes any edit back at once.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label("ArtAI_Provider".Translate());
            // Chained conditionals turn the provider into the button caption; a value that matches
            // none of the first four shows "Stability AI".
            string currentProvider = Settings.provider == AiProvider.Gemini ? "Gemini" : Settings.provider == AiProvider.OpenAI ? "OpenAI" : Settings.provider == AiProvider.Pollinations ? "Pollinations (free)" : Settings.provider == AiProvider.Grok ? "Grok (xAI)" : "Stability AI";
            if (listing.ButtonText(currentProvider))
            {
                // Picking an option only sets Settings.provider; the provider-specific fields
                // below switch on the next redraw.
                List<FloatMenuOption> options = new List<FloatMenuOption>
                {
                    new FloatMenuOption("Gemini", delegate
                    {
                        Settings.provider = AiProvider.Gemini;
                    }),
                    new FloatMenuOption("OpenAI", delegate
                    {
                        Settings.provider = AiProvider.OpenAI;
                    }),
                    new FloatMenuOption("Pollinations (free)", delegate
                    {
                        Settings.provider = AiProvider.Pollinations;
                    }),
                    new FloatMenuOption("Stability AI", delegate
                    {
                        Settings.provider = AiProvider.Stability;
                    }),
                    new FloatMenuOption("Grok (xAI)", delegate
                    {
                        Settings.provider = AiProvider.Grok;
                    })
                };
                Find.WindowStack.Add(new FloatMenu(options));
            }

            // Only the chosen provider's fields are drawn. apiKey is one field shared by every
            // keyed provider, so switching providers keeps the same key. The Pollinations branch
            // has no key field and no gap line.
            if (Settings.provider == AiProvider.Gemini)
            {
                listing.GapLine();
                listing.Label("ArtAI_ApiKey".Translate());
                Settings.apiKey = listing.TextEntry(Settings.apiKey);
                listing.Label("ArtAI_GeminiModel".Translate());
                Settings.geminiModel = listing.TextEntry(Settings.geminiModel);
            }
            else if (Settings.provider == AiProvider.OpenAI)
            {
                listing.GapLine();
                listing.Label("ArtAI_ApiKey".Translate());
                Settings.apiKey = listing.TextEntry(Settings.apiKey);
                listing.Label("ArtAI_OpenAiModel".Translate());
                Settings.openAiModel = listing.TextEntry(Settings.openAiModel);
            }
            else if (Settings.provider == AiProvider.Pollinations)
            {
                listing.Label("ArtAI_PollinationsModel".Translate());
                Settings.pollinationsModel = listing.TextEntry(Settings.pollinationsModel);
            }
            else if (Settings.provider == AiProvider.Stability)
            {
                listing.GapLine();
                listing.Label("ArtAI_ApiKey".Translate());
                Settings.apiKey = listing.TextEntry(Settings.apiKey);
                listing.Label("ArtAI_StabilityStyle".Translate());
                Settings.stabilityStylePreset = listing.TextEntry(Settings.stabilityStylePreset);
            }
            else if (Settings.provider == AiProvider.Grok)
            {
                listing.GapLine();
                listing.Label("ArtAI_ApiKey".Translate());
                Settings.apiKey = listing.TextEntry(Settings.apiKey);
                listing.Label("ArtAI_GrokModel".Translate());
                Settings.grokModel = listing.TextEntry(Settings.grokModel);
            }

            listing.GapLine();
            listing.Label("ArtAI_ArtStyleLabel".Translate());
            if (listing.ButtonText(AvatarStorage.GetStyleName(Settings.artStyle)))
            {
                List<FloatMenuOption> styleOptions = new List<FloatMenuOption>();
                foreach (ArtStyle style in Enum.GetValues(typeof(ArtStyle)))
                {
                    // Each delegate captures its own copy, so every menu entry sets the style
                    // whose name it shows.
                    ArtStyle capturedStyle = style;
                    styleOptions.Add(new FloatMenuOption(AvatarStorage.GetStyleName(capturedStyle), delegate
                    {
                        Settings.artStyle = capturedStyle;
                    }));
                }
                Find.WindowStack.Add(new FloatMenu(styleOptions));
            }

            listing.CheckboxLabeled("ArtAI_UseMood".Translate(), ref Settings.useMoodExpression);
            listing.CheckboxLabeled("ArtAI_ShowHud".Translate(), ref Settings.showHud);

            listing.GapLine();
            listing.Label($"{"ArtAI_MaxPixels".Translate()}: {Settings.maxPixels}");
            // Slider returns a float, which is rounded to a whole pixel count; for example, 191.6
            // becomes 192.
            Settings.maxPixels = Mathf.RoundToInt(listing.Slider(Settings.maxPixels, 96f, 512f));
            listing.Label($"{"ArtAI_JpegQuality".Translate()}: {Settings.jpegQuality}");
            Settings.jpegQuality = Mathf.RoundToInt(listing.Slider(Settings.jpegQuality, 40f, 90f));

            listing.GapLine();
            // While a test runs, the button shows the in-progress label and the && check ignores
            // clicks, so only one test is started at a time.
            if (listing.ButtonText(providerTestInProgress ? "ArtAI_TestProviderInProgress".Translate() : "ArtAI_TestProvider".Translate()) && !providerTestInProgress)
            {
                providerTestInProgress = true;
                providerTestResult = string.Empty;
                // The background task reads this separate object, so edits made on the page during
                // the test do not reach it; artStyle and the two toggles are not copied.
                ArtAISettings settingsSnapshot = new ArtAISettings
                {
                    provider = Settings.provider,
                    apiKey = Settings.apiKey,
                    geminiModel = Settings.geminiModel,
                    openAiModel = Settings.openAiModel,
                    pollinationsModel = Settings.pollinationsModel,
                    stabilityStylePreset = Settings.stabilityStylePreset,
                    grokModel = Settings.grokModel,
                    maxPixels = Settings.maxPixels,
                    jpegQuality = Settings.jpegQuality
                };
                // Runs the test on the thread pool, so waiting for the network does not stall the
                // settings window.
                Task.Run(async () =>
                    {
                        // ConfigureAwait(false) lets the rest of the code run on a pool thread,
                        // which is why the flag, the result text and the message are applied
                        // inside LongEventHandler.ExecuteWhenFinished and not here.
                        string result = await AvatarStorage.TestProviderAsync(settingsSnapshot).ConfigureAwait(false);
                        LongEventHandler.ExecuteWhenFinished(() =>
                        {
                            providerTestInProgress = false;
                            providerTestResult = result;
                            // Any result that starts with "OK", in any letter case, shows as a
                            // completion message; for example, "ok: image received" counts.
                            // Anything else shows as a rejection.
                            Messages.Message(result, result.StartsWith("OK", StringComparison.OrdinalIgnoreCase) ? MessageTypeDefOf.TaskCompletion : MessageTypeDefOf.RejectInput, false);
                        });
                    }
                );
            }

            if (!string.IsNullOrWhiteSpace(providerTestResult))
            {
                listing.Label("ArtAI_TestResult".Translate() + " " + providerTestResult);
            }

            listing.End();
            // Saves the settings at the end of every draw, so edits persist without a separate
            // confirm step.
            Settings.Write();
        }
    }

    /// <summary>
    /// Links saved games to AvatarStorage and keeps the portrait panel in step with the selected
    /// pawn.
    /// </summary>
    public sealed class ArtAIGameComponent : GameComponent
    {
        /// <summary>
        /// Holds the thingIDNumber of the pawn last handled, or -1 when no valid pawn is selected;
        /// it is used to tell when the panel must switch pawns.
        /// </summary>
        private int lastSelectedPawnId = -1;

        public ArtAIGameComponent(Game game)
        {
        }

        public override void ExposeData()
        {
            // Saves and loads AvatarStorage's data inside this component's save section; once
            // loading reaches PostLoadInit, the storage cache is reset.
            AvatarStorage.ExposeData();
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                AvatarStorage.ResetCache();
            }
        }

        public override void GameComponentUpdate()
        {
            // Runs every frame. AvatarStorage's pending main-thread work is handled before the
            // panel check in the same update.
            AvatarStorage.ProcessMainThreadActions();
            UpdateAvatarHud();
        }

        private void UpdateAvatarHud()
        {
            // When the panel is turned off it is closed, and lastSelectedPawnId is left as it is.
            if (!ArtAIColonistAvatarsMod.Settings.showHud)
            {
                // Close if open
                var existing = Find.WindowStack.WindowOfType<Dialog_AvatarHud>();
                if (existing != null)
                {
                    existing.Close(false);
                }
                return;
            }

            Pawn selectedPawn = Find.Selector?.SingleSelectedThing as Pawn;
            // The panel is shown only for a single, living, humanlike pawn of the player's
            // faction; selecting several things makes SingleSelectedThing null.
            if (selectedPawn == null || selectedPawn.Faction != Faction.OfPlayer || selectedPawn.Dead || !selectedPawn.RaceProps.Humanlike)
            {
                // Close HUD if open
                var existing = Find.WindowStack.WindowOfType<Dialog_AvatarHud>();
                if (existing != null)
                {
                    existing.Close(false);
                }
                lastSelectedPawnId = -1;
                return;
            }

            int currentId = selectedPawn.thingIDNumber;

            // Check if avatar exists
            Texture2D avatar = AvatarStorage.GetAvatar(selectedPawn);
            // With no portrait yet, the panel closes but the id is still recorded, so when the
            // portrait arrives the panel is opened anew for that pawn through its constructor.
            if (avatar == null)
            {
                // Close HUD if open
                var existing = Find.WindowStack.WindowOfType<Dialog_AvatarHud>();
                if (existing != null)
                {
                    existing.Close(false);
                }
                lastSelectedPawnId = currentId;
                return;
            }

            // Open or update HUD
            var currentHud = Find.WindowStack.WindowOfType<Dialog_AvatarHud>();
            // A missing panel is created for the pawn. An open panel gets SetPawn only when the
            // selection changed, so the same pawn is not set again on every frame.
            if (currentHud == null)
            {
                Find.WindowStack.Add(new Dialog_AvatarHud(selectedPawn));
            }
            else if (lastSelectedPawnId != currentId)
            {
                currentHud.SetPawn(selectedPawn);
            }
            lastSelectedPawnId = currentId;
        }
    }
}
