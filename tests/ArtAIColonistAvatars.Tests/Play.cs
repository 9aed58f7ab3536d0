using SkiaSharp;
using StandIn;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArtAIColonistAvatars.Tests
{
    /// <summary>A stand-in game with the mod and the image-service stand-in (key "test-key"), saving into a temp folder.</summary>
    public sealed class Play : IDisposable
    {
        public const string Key = "test-key";
        public readonly string SaveData = Directory.CreateTempSubdirectory("artai-").FullName;
        public StandInGame Game;
        private readonly int firstMessage = Output.Messages.Count;

        public Play()
        {
            Output.Write = _ => { };
            Environment.SetEnvironmentVariable("GAME_SAVE_DATA_FOLDER", SaveData);
            Restart();
        }

        /// <summary>Quits and starts the game anew with the same save-data folder.</summary>
        public void Restart()
        {
            Game?.Service.Dispose();
            Game = new StandInGame(StandInGame.FindModDir(), Key);
        }

        /// <summary>Runs the commands; returns what the last one printed.</summary>
        public string Run(params string[] commands)
        {
            string printed = null;
            foreach (string command in commands)
            {
                printed = Game.Run(command);
                Assert.DoesNotMatch("(?m)^Error:", printed);
            }
            return printed;
        }

        public List<string> Messages => Output.Messages.Skip(firstMessage).ToList();

        public List<string> Requests
        {
            get
            {
                lock (Game.Service.Requests)
                {
                    return Game.Service.Requests.ToList();
                }
            }
        }

        public Window Window(string type) => Find.WindowStack.Windows.FirstOrDefault(w => w.GetType().Name == type);

        public List<Drawn> Drawn(string type) => Gui.LastFrame.Where(d => d.Window?.GetType().Name == type).ToList();

        public string Portrait(string nick) => Directory.GetFiles(Path.Combine(SaveData, "ArtAIColonistAvatars"), "*_" + nick + ".jpg").Single();

        /// <summary>Sets the provider (and key) in the settings page and closes it.</summary>
        public void UseProvider(string provider, string key)
        {
            Run("settings", "click \"Pollinations (free)\"", "menu " + provider);
            if (key != null)
            {
                Run($"type \"API key\" {key}");
            }
            Run("close");
        }

        /// <summary>Opens Ann's preview through her gizmo and generates her portrait.</summary>
        public void GenerateAnn()
        {
            Run("select Ann", "gizmo AI portrait", "click Generate", "wait");
        }

        public static SKBitmap Decode(string file) => SKBitmap.Decode(File.ReadAllBytes(file));

        public void Dispose()
        {
            Game.Run("wait");
            Game.Service.Dispose();
            Directory.Delete(SaveData, true);
        }
    }
}
