using StandIn;
using UnityEngine;
using Verse;
using Xunit;

namespace ArtAIColonistAvatars.Tests
{
    /// <summary>One test a job of the mod, driven through the stand-in game as a player would.</summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates this class for each fact, so no game state or saved file carries over
        /// between tests.
        /// </summary>
        private readonly Play play = new Play();

        public void Dispose() => play.Dispose();

        [Fact]
        public void SettingsPageKeepsEditsAcrossARestart()
        {
            // Both check boxes start ticked, so one click each leaves them cleared; the style
            // button first reads Semi-realistic and is switched to Oil Painting.
            play.Run("settings", "click \"Pollinations (free)\"", "menu Stability AI", "type \"API key\" sk-123",
                "type \"Stability style preset\" anime", "click Semi-realistic", "menu Oil Painting",
                "check Show mood", "check Show the portrait HUD", "slider Max pixels 300.4", "slider JPEG quality 55", "close");

            // Restart builds a new game on the same save-data folder, so everything below must
            // have been written to and read back from disk.
            play.Restart();
            string screen = play.Run("settings");

            Assert.Contains("[Stability AI]", screen);
            Assert.Contains("text (API key): \"sk-123\"", screen);
            Assert.Contains("text (Stability style preset): \"anime\"", screen);
            Assert.Contains("[Oil Painting]", screen);
            Assert.Contains("check [ ] Show mood", screen);
            Assert.Contains("check [ ] Show the portrait HUD", screen);
            // The slider was set to 300.4 but reads back as 300, so the stored value is a whole
            // number of pixels.
            Assert.Contains("label: Max pixels: 300", screen);
            Assert.Contains("label: JPEG quality: 55", screen);
        }

        [Fact]
        public void TestProviderReportsEachServicesAnswer()
        {
            play.Run("settings", "click Test provider", "wait");
            Assert.Contains("[TaskCompletion] OK: Pollinations is reachable.", play.Messages);

            string current = "Pollinations (free)";
            // The provider button is labelled with the current provider, so current tracks which
            // label to click next.
            foreach (string provider in new[] { "Gemini", "OpenAI", "Stability AI", "Grok (xAI)" })
            {
                play.Run($"click \"{current}\"", $"menu \"{provider}\"", "type \"API key\" \"\"");
                current = provider;
                int requests = play.Requests.Count;
                play.Run("click Test provider", "wait");
                Assert.Equal("[RejectInput] Error: API key is empty.", play.Messages.Last());
                // An unchanged request count shows an empty key is refused without contacting the
                // service.
                Assert.Equal(requests, play.Requests.Count);

                play.Run("type \"API key\" wrong-key", "click Test provider", "wait");
                // The error begins with the provider's first word and a 40x status, e.g.
                // "Stability 40" or "Grok 40".
                Assert.StartsWith("[RejectInput] Error: " + provider.Split(' ')[0] + " 40", play.Messages.Last());
                Assert.Contains("API key", play.Messages.Last(), StringComparison.OrdinalIgnoreCase);

                play.Run($"type \"API key\" {Play.Key}", "click Test provider", "wait");
                Assert.Matches("^\\[TaskCompletion\\] OK: .* key accepted\\.$", play.Messages.Last());
            }
        }

        [Fact]
        public void PreviewGeneratesAPortraitAtMaxPixels()
        {
            play.Run("settings", "slider Max pixels 128", "close");
            play.GenerateAnn();

            using (var image = Play.Decode(play.Portrait("Ann")))
            {
                Assert.Equal((128, 128), (image.Width, image.Height));
            }
            Assert.Contains("[TaskCompletion] Portrait of Ann generated.", play.Messages);
            // The preview texture's text ends with its size, here "128x128", matching the decoded
            // file.
            Assert.Contains(play.Drawn("Dialog_AvatarPreview"), d => d.Kind == "texture" && d.Text.EndsWith("128x128"));
            Assert.Contains(play.Drawn("Dialog_AvatarPreview"), d => d.Text == "Regenerate");
        }

        [Fact]
        public void GalleryGeneratesEveryMissingPortrait()
        {
            play.Run("select Ann", "gizmo AI portrait", "click Gallery");
            string screen = play.Run("click Generate all missing");
            // Generation runs in the background, so right after the click none of the three
            // colonists is done yet.
            Assert.Contains("label: Portraits done: 0 / 3", screen);

            screen = play.Run("wait");

            Assert.Contains("label: Portraits done: 3 / 3", screen);
            Assert.Contains("[TaskCompletion] All queued portraits are finished.", play.Messages);
            // Three files, one per colonist, means no colonist was generated twice.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(play.SaveData, "ArtAIColonistAvatars")).Length);
            Assert.Equal(3, play.Drawn("Dialog_AvatarGallery").Count(d => d.Kind == "texture"));
            play.Run("click Generate all missing");
            // A second run finds no colonist without a portrait and queues nothing.
            Assert.Equal("[SituationResolved] Every colonist already has a portrait.", play.Messages.Last());
        }

        [Fact]
        public void VersionsCanBeBrowsedAndRestored()
        {
            play.GenerateAnn();
            byte[] first = File.ReadAllBytes(play.Portrait("Ann"));
            string screen = play.Run("click Regenerate", "wait");
            byte[] second = File.ReadAllBytes(play.Portrait("Ann"));
            Assert.NotEqual(first, second);
            // Regenerating replaces the current file, and the history now counts two versions.
            Assert.Contains("label: Current (2)", screen);

            screen = play.Run("click < Prev");
            Assert.Contains("label: 1 / 2", screen);
            Assert.Contains("[Use this version]", screen);
            Assert.Contains("label: 2 / 2", play.Run("click Next >"));
            // Next past the last version wraps back to the first.
            Assert.Contains("label: 1 / 2", play.Run("click Next >"));

            screen = play.Run("click Use this version");
            Assert.Contains("[TaskCompletion] Portrait version restored.", play.Messages);
            // Restoring adds the old image as a new third version instead of removing the second.
            Assert.Contains("label: Current (3)", screen);
            Assert.Equal(first, File.ReadAllBytes(play.Portrait("Ann")));

            play.Run("click < Prev");
            // Leaving browse mode hides the restore button and shows the current version again.
            screen = play.Run("click Back to current");
            Assert.Contains("label: Current (3)", screen);
            Assert.DoesNotContain("[Use this version]", screen);
        }

        [Fact]
        public void CustomPromptIsSavedAndUsedWithPawnDataAndStyle()
        {
            // The prompt is saved before any generation, so the preview still reports that no
            // prompt has been used.
            play.Run("select Bear", "gizmo AI portrait", "type \"Custom prompt\" wearing a red scarf", "click Save prompt", "close");
            Assert.Contains("[TaskCompletion] Custom prompt saved.", play.Messages);
            Assert.Contains("label: No prompt used yet.", play.Run("gizmo AI portrait"));

            string screen = play.Run("click Semi-realistic", "menu Anime", "click Generate", "wait");

            Assert.Contains("text (Custom prompt): \"wearing a red scarf\"", screen);
            // The last label drawn in the preview holds the full prompt that was sent.
            string used = play.Drawn("Dialog_AvatarPreview").Last(d => d.Kind == "label").Text;
            Assert.Contains("USER REQUIREMENTS (strict, must obey):\nwearing a red scarf", used);
            Assert.Contains("Style: anime/manga", used);
            foreach (string fact in new[] { "Name: Boris 'Bear' Volkov", "biological age: 44 (adult)", "Sex lock: male", "match beard style FullBeard",
                "very large and muscular", "tattoos: present", "Visible apparel: duster, cowboy hat", "Traits: Tough", "Top skills: shooting:14, melee:10, construction:8, mining:6",
                "facial expression: sad, frowning", "hair length: short" })
            {
                Assert.Contains(fact, used);
            }
            // The custom text reaches the request URL-encoded, with spaces as %20.
            Assert.Contains(play.Requests, r => r.Contains("wearing%20a%20red%20scarf"));
        }

        [Fact]
        public void ExportWritesAPng()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // Export writes to the Desktop under HOME, so HOME points at the temp folder until the
            // finally block puts it back.
            Environment.SetEnvironmentVariable("HOME", play.SaveData);
            Directory.CreateDirectory(Path.Combine(play.SaveData, "Desktop"));
            try
            {
                play.GenerateAnn();
                play.Run("click Export PNG");
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }

            string file = Directory.GetFiles(Path.Combine(play.SaveData, "Desktop"), "ArtAI_Ann_*.png").Single();
            Assert.Equal("[TaskCompletion] Portrait exported to " + file, play.Messages.Last());
            using var image = Play.Decode(file);
            // With no settings changed, the exported image is 192 by 192.
            Assert.Equal((192, 192), (image.Width, image.Height));
            // 0x89 is the first byte of the PNG signature, so the export is a PNG whatever its
            // extension.
            Assert.Equal(0x89, File.ReadAllBytes(file)[0]);
        }

        [Fact]
        public void GalleryCellOpensThatColonistsPreview()
        {
            play.Run("select Ann", "gizmo AI portrait", "click Gallery");
            Window gallery = play.Window("Dialog_AvatarGallery");
            // The second invisible control in the gallery is Bear's cell, as the preview opened
            // below shows.
            Drawn bear = play.Drawn("Dialog_AvatarGallery").Where(d => d.Kind == "invisible").ElementAt(1);
            // Cell rectangles are relative to the window, so the window position is added, with 10
            // pixels inset to land inside the cell.
            float x = gallery.windowRect.x + bear.Rect.x + 10, y = gallery.windowRect.y + bear.Rect.y + 10;

            string screen = play.Run($"mouse down {x} {y}", $"mouse up {x} {y}");

            Assert.Null(play.Window("Dialog_AvatarGallery"));
            Assert.Contains("label: Boris 'Bear' Volkov", screen);
        }

        [Fact]
        public void HudFollowsTheSelectedColonist()
        {
            // Generating every portrait first gives the HUD a texture for each colonist.
            play.Run("select Ann", "gizmo AI portrait", "click Gallery", "click Generate all missing", "wait", "close");
            play.Run("select Ann");
            Window hud = play.Window("Dialog_AvatarHud");
            Texture ann = play.Drawn("Dialog_AvatarHud").Single().Texture;
            play.Run("select Bear");
            // Switching colonist keeps the same HUD window and only swaps its texture.
            Assert.Same(hud, play.Window("Dialog_AvatarHud"));
            Assert.NotSame(ann, play.Drawn("Dialog_AvatarHud").Single().Texture);

            play.Run("select Scar");
            Assert.Null(play.Window("Dialog_AvatarHud"));
            play.Run("select Muffalo");
            Assert.Null(play.Window("Dialog_AvatarHud"));
            play.Run("select Ann");
            hud = play.Window("Dialog_AvatarHud");
            Rect r = hud.windowRect;
            float cx = r.x + r.width / 2, cy = r.y + r.height / 2;

            play.Run($"wheel {cx} {cy} -100");
            // Zooming out stops at 320 pixels and resizes around the cursor, so the centre stays
            // at cx, cy.
            Assert.Equal((320f, cx, cy), (hud.windowRect.width, hud.windowRect.x + 160, hud.windowRect.y + 160));
            play.Run($"wheel {cx} {cy} 1");
            // One wheel step shrinks the window by 20, from 320 to 300.
            Assert.Equal(300f, hud.windowRect.height);
            play.Run($"wheel {cx} {cy} 100");
            // Zooming in stops at 80 pixels.
            Assert.Equal(80f, hud.windowRect.width);

            Func<int> previews = () => Find.WindowStack.Windows.Count(w => w.GetType().Name == "Dialog_AvatarPreview");
            int before = previews();
            play.Run($"mouse down {cx} {cy}", $"mouse drag {cx + 3} {cy}");
            // At width 80 the window's left edge is cx - 40, and a 3-pixel drag leaves it unmoved.
            Assert.Equal(cx - 40, hud.windowRect.x);
            play.Run($"mouse drag {cx + 50} {cy + 20}", $"mouse up {cx + 50} {cy + 20}");
            // From the last drag point the mouse moves 47 right and 20 down, so x becomes cx + 7
            // and y goes from cy - 40 to cy - 20; releasing after a drag opens no preview.
            Assert.Equal((cx + 7, cy - 20), (hud.windowRect.x, hud.windowRect.y));
            Assert.Equal(before, previews());

            play.Run($"mouse down {cx + 50} {cy + 20}", $"mouse up {cx + 50} {cy + 20}");
            // A press and release without movement counts as a click and opens one preview.
            Assert.Equal(before + 1, previews());

            play.Run("settings", "check Show the portrait HUD");
            Assert.Null(play.Window("Dialog_AvatarHud"));
        }

        [Fact]
        public void RegisteredCompShowsInspectLineAndGizmo()
        {
            play.Run("select Ann");
            string inspect = play.Game.Run("inspect");
            Assert.Contains("gizmo: [AI portrait] icon ArtAI_ViewIcon", inspect);
            // With no generation running the colonist shows its gizmo but no inspect line.
            Assert.Contains("(no inspect line)", inspect);

            play.Run("gizmo AI portrait", "click Generate");
            // While the request is pending, the inspect pane shows the progress line.
            Assert.Contains("Generating portrait...", play.Game.Run("inspect"));
            Assert.Contains("label: Anna 'Ann' Reyes", play.Run("wait"));

            play.Run("select Muffalo");
            // Animals get no gizmo.
            Assert.DoesNotContain("gizmo", play.Game.Run("inspect"));
        }

        [Fact]
        public void CustomPromptsSurviveSaveAndLoad()
        {
            play.Run("select Ann", "gizmo AI portrait", "type \"Custom prompt\" in a spacesuit", "click Generate", "wait", "save colony");
            // This prompt is saved after the colony was saved, so loading must bring back "in a
            // spacesuit".
            play.Run("type \"Custom prompt\" in a ball gown", "click Save prompt");

            play.Run("load colony", "select Ann", "gizmo AI portrait");

            Assert.Contains("text (Custom prompt): \"in a spacesuit\"", play.Run("frame"));
            Assert.Contains("in a spacesuit", play.Drawn("Dialog_AvatarPreview").Last(d => d.Kind == "label").Text);
        }
    }
}
