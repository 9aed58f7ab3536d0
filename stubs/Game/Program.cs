/*
 * Entry point of the stand-in game: loads the mod from the repo folder (or --mod DIR), starts the
 * image-service stand-in with the API key given by --key (default demo-key) unless --no-service,
 * and reads one command a line from standard input until quit or the end of input.
 */
using StandIn;

string modDir = StandInGame.FindModDir();
string key = "demo-key";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--mod") modDir = args[++i];
    else if (args[i] == "--key") key = args[++i];
    else if (args[i] == "--no-service") key = null;
}

StandInGame game = new StandInGame(modDir, key);
Console.WriteLine(StandInGame.Help);
game.Run("frame");
while (true)
{
    if (!Console.IsInputRedirected) Console.Write("> ");
    string line = Console.ReadLine();
    if (line == null || line.Trim() == "quit") break;
    game.Run(line);
}
game.Service?.Dispose();
