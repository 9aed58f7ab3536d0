using StandIn;
using Xunit;

namespace ArtAIColonistAvatars.Tests
{
    /// <summary>The error paths the jobs rest on: bad image bytes, service errors, missing keys, the Pollinations retry.</summary>
    public sealed class ErrorPathTests : IDisposable
    {
        /// <summary>
        /// xUnit builds this class for each fact, so every test gets its own game and temp save
        /// folder, and Dispose deletes that folder.
        /// </summary>
        private readonly Play play = new Play();

        public void Dispose() => play.Dispose();

        [Fact]
        public void UnreadablePortraitFilesShowNoPortrait()
        {
            play.GenerateAnn();
            play.Run("click Regenerate", "wait", "save colony", "close");
            string[] files = Directory.GetFiles(Path.Combine(play.SaveData, "ArtAIColonistAvatars"));
            foreach (string file in files)
            {
                // Overwriting every stored portrait with text makes each later decode fail.
                File.WriteAllText(file, "not an image");
            }

            string screen = play.Run("load colony", "select Ann", "gizmo AI portrait");
            Assert.Contains("label: No portrait yet.", screen);
            Assert.Contains("[Generate]", screen);
            // Live textures stay the same across five frames, so redrawing an unreadable portrait
            // does not keep creating textures.
            int live = Gui.LiveTextures;
            play.Run("frame 5");
            Assert.Equal(live, Gui.LiveTextures);

            // Older versions were overwritten too, so browsing back also shows no portrait.
            Assert.Contains("label: No portrait yet.", play.Run("click < Prev"));
            play.Run("click Export PNG");
            Assert.Equal("[RejectInput] No portrait yet.", play.Messages.Last());
        }

        [Fact]
        public void ServiceErrorIsReportedAndShownAsLastError()
        {
            play.UseProvider("OpenAI", "wrong-key");
            play.GenerateAnn();

            Assert.StartsWith("[RejectInput] Portrait generation failed: OpenAI request failed: 401", play.Messages.Last());
            string screen = play.Run("frame");
            Assert.Contains("label: Last error: OpenAI request failed: 401", screen);
            Assert.Contains("label: No portrait yet.", screen);
            // This passes whether the portrait folder was never created or is empty.
            Assert.False(Directory.Exists(Path.Combine(play.SaveData, "ArtAIColonistAvatars")) &&
                Directory.GetFiles(Path.Combine(play.SaveData, "ArtAIColonistAvatars")).Length > 0);
        }

        [Fact]
        public void MissingKeyIsRejectedBeforeAnyRequest()
        {
            // The key is typed as a pair of quotes, which the settings command stores as an empty
            // value.
            play.UseProvider("Gemini", "\"\"");

            play.Run("select Ann", "gizmo AI portrait", "click Generate", "wait");
            Assert.Equal("[RejectInput] Set an API key in the mod settings first.", play.Messages.Last());
            play.Run("click Gallery", "click Generate all missing", "wait");
            Assert.Equal("[RejectInput] Set an API key in the mod settings first.", play.Messages.Last());

            // No captured requests means the key check runs before anything is sent.
            Assert.Empty(play.Requests);
            Assert.DoesNotContain("Generating portrait...", play.Game.Run("inspect"));
        }

        [Fact]
        public void PollinationsFallsBackToFluxWhenTheChosenModelFails()
        {
            play.Run("settings", "type \"Pollinations model\" nosuchmodel", "close");
            play.GenerateAnn();

            // Each request URL is cut to the value between "model=" and the next '&'.
            List<string> models = play.Requests.Select(r => r.Split("model=")[1].Split('&')[0]).ToList();
            // The chosen model is tried twice before one request falls back to flux.
            Assert.Equal(new[] { "nosuchmodel", "nosuchmodel", "flux" }, models);
            Assert.Contains("[TaskCompletion] Portrait of Ann generated.", play.Messages);
        }
    }
}
