/*
 * Stand-in for the game that loads the mod, which can't be had here. It does the game's part for
 * this mod and no more: loads the mod from its folder (About, English keyed strings, Patches onto
 * the stand-in core defs in Data/Races.xml, the assembly in Assemblies/), creates its Mod classes
 * and runs its static constructors, starts a game with its GameComponents and a map of the pawns
 * in Data/Pawns.xml, runs frames and takes typed commands (see Help).
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using RimWorld;
using UnityEngine;
using Verse;

namespace StandIn
{
    public sealed class StandInGame
    {
        public const string Help =
            "Commands: help | settings | select NAME | inspect | gizmo LABEL | click LABEL | type LABEL TEXT (quote a label of several words)\n" +
            "  check LABEL | slider LABEL VALUE | menu OPTION | mouse down|drag|up X Y | wheel X Y DELTA | close\n" +
            "  frame [N] | wait [SECONDS] | save NAME | load NAME | quit";

        private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");
        public readonly string ModDir;
        public readonly List<Mod> Mods = new List<Mod>();
        public readonly ImageService Service;
        private readonly List<Assembly> assemblies = new List<Assembly>();
        private readonly Dictionary<string, ThingDef> defs = new Dictionary<string, ThingDef>();
        private Game game;
        /// <summary>Thing ids count on across the games of one session, as the game's do; a save keeps its map's.</summary>
        private static int lastThingId;
        private int firstPawnId;
        private Window mouseWindow;
        private Vector2 lastMouse;

        /// <summary>Loads the mod from modDir; with a service key, starts the image-service stand-in and points the mod at it.</summary>
        public StandInGame(string modDir, string serviceKey)
        {
            ModDir = modDir;
            if (serviceKey != null)
            {
                Service = new ImageService(serviceKey);
                Environment.SetEnvironmentVariable("ARTAI_API_BASE", Service.BaseUrl);
                Output.Line($"Image-service stand-in at {Service.BaseUrl} (API key: {serviceKey})");
            }
            LoadMod();
            StartGame();
        }

        public static string FindModDir()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "About", "About.xml")))
                {
                    return dir;
                }
            }
            return Directory.GetCurrentDirectory();
        }

        private void LoadMod()
        {
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(ModDir, "About", "About.xml"));
            string packageId = about.DocumentElement["packageId"].InnerText;
            Output.Line($"Loading mod {about.DocumentElement["name"].InnerText} ({packageId})");

            // Only the English keyed strings are read here, whatever language is set; the game
            // reads the keyed strings of the active language.
            foreach (string file in Directory.GetFiles(Path.Combine(ModDir, "Languages", "English", "Keyed"), "*.xml"))
            {
                XmlDocument keyed = new XmlDocument();
                keyed.Load(file);
                foreach (XmlElement entry in keyed.DocumentElement.OfType<XmlElement>())
                {
                    Translator.Keyed[entry.Name] = entry.InnerText;
                }
            }

            foreach (string file in Directory.GetFiles(Path.Combine(ModDir, "Assemblies"), "*.dll"))
            {
                assemblies.Add(Assembly.LoadFrom(file));
            }

            LoadDefs();
            ModContentPack content = new ModContentPack(ModDir, packageId);
            foreach (Type type in ModTypes<Mod>())
            {
                Mods.Add((Mod)Activator.CreateInstance(type, content));
            }
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        /// <summary>Reads the stand-in core defs after applying each patch's add operations to them.</summary>
        private void LoadDefs()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(DataDir, "Races.xml"));
            string patches = Path.Combine(ModDir, "Patches");
            foreach (string file in Directory.Exists(patches) ? Directory.GetFiles(patches, "*.xml") : new string[0])
            {
                XmlDocument patch = new XmlDocument();
                patch.Load(file);
                // Only PatchOperationAdd operations are applied, and only their xpath and value;
                // operations of any other Class, such as PatchOperationReplace or
                // PatchOperationRemove, are skipped here, while the game runs them too.
                foreach (XmlElement op in patch.DocumentElement.OfType<XmlElement>().Where(e => e.GetAttribute("Class") == "PatchOperationAdd"))
                {
                    foreach (XmlNode target in doc.SelectNodes(op["xpath"].InnerText))
                    {
                        foreach (XmlNode value in op["value"].ChildNodes)
                        {
                            target.AppendChild(doc.ImportNode(value, true));
                        }
                    }
                }
            }
            foreach (XmlElement e in doc.DocumentElement.OfType<XmlElement>())
            {
                // A def here gets only its defName, label, humanlike flag and comp properties from
                // the XML; the game fills in every field a def declares.
                defs[e["defName"].InnerText] = new ThingDef
                {
                    defName = e["defName"].InnerText,
                    label = e["label"].InnerText,
                    race = new RaceProperties { Humanlike = e["race"]["humanlike"].InnerText == "true" },
                    comps = e["comps"].OfType<XmlElement>()
                        .Select(li => (CompProperties)Activator.CreateInstance(assemblies.Select(a => a.GetType(li.GetAttribute("Class"))).First(t => t != null)))
                        .ToList()
                };
            }
        }

        private IEnumerable<Type> ModTypes<T>() => assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);

        /// <summary>A new game: the components, a map with the pawns of Data/Pawns.xml, no windows and nothing selected.</summary>
        private void StartGame()
        {
            game = new Game();
            foreach (Type type in ModTypes<GameComponent>())
            {
                game.components.Add((GameComponent)Activator.CreateInstance(type, game));
            }
            Find.WindowStack = new WindowStack();
            Find.Selector = new Selector();
            firstPawnId = lastThingId + 1;
            MakeMap();
        }

        private void MakeMap()
        {
            Map map = new Map();
            Find.Maps = new List<Map> { map };
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(DataDir, "Pawns.xml"));
            int id = firstPawnId;
            foreach (XmlElement e in doc.DocumentElement.OfType<XmlElement>())
            {
                map.mapPawns.AllPawns.Add(MakePawn(e, id++));
            }
            lastThingId = Math.Max(lastThingId, id - 1);
        }

        private Pawn MakePawn(XmlElement e, int id)
        {
            Func<string, Def> def = name => e.HasAttribute(name) ? new Def { defName = e.GetAttribute(name) } : null;
            Func<string, Color> color = name => e.GetAttribute(name).Split(' ').Select(float.Parse).ToArray() is float[] c && c.Length == 3 ? new Color(c[0], c[1], c[2]) : Color.gray;
            Func<string, IEnumerable<string>> list = name => e[name]?.OfType<XmlElement>().Select(li => li.InnerText) ?? Enumerable.Empty<string>();
            Pawn pawn = new Pawn { thingIDNumber = id, def = defs[e.GetAttribute("race")] };
            pawn.Faction = e.GetAttribute("faction") == "Player" ? Faction.OfPlayer : new Faction();
            foreach (CompProperties props in pawn.def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = pawn;
                pawn.AllComps.Add(comp);
            }
            if (!pawn.RaceProps.Humanlike)
            {
                return pawn;
            }
            pawn.Name = new Name { First = e.GetAttribute("first"), Nick = e.GetAttribute("nick"), Last = e.GetAttribute("last") };
            pawn.gender = (Gender)Enum.Parse(typeof(Gender), e.GetAttribute("gender"));
            pawn.ageTracker.AgeBiologicalYearsFloat = float.Parse(e.GetAttribute("age"));
            pawn.story = new Pawn_StoryTracker { hairDef = def("hair"), bodyType = def("body"), headType = def("head"), SkinColor = color("skin"), hairColor = color("hairColor"), eyeColor = color("eyeColor") };
            pawn.story.traits.allTraits.AddRange(list("traits").Select(t => new Trait { LabelCap = t }));
            pawn.style = new Pawn_StyleTracker { beardDef = def("beard"), BodyTattoo = def("bodyTattoo"), FaceTattoo = def("faceTattoo") };
            pawn.apparel = new Pawn_ApparelTracker();
            pawn.apparel.WornApparel.AddRange(list("apparel").Select(a => new Apparel { def = new ThingDef { label = a } }));
            pawn.skills = new Pawn_SkillTracker();
            pawn.skills.skills.AddRange(list("skills").Select(s => s.Split(' ')).Select(s => new SkillRecord { def = new Def { defName = s[0], label = s[0].ToLowerInvariant() }, Level = int.Parse(s[1]) }));
            pawn.needs = new Pawn_NeedsTracker { mood = new Need_Mood { CurLevel = float.Parse(e.GetAttribute("mood")) } };
            return pawn;
        }

        private IEnumerable<Pawn> Pawns => Find.Maps.SelectMany(m => m.mapPawns.AllPawns);

        /// <summary>One frame: queued long-event actions, each component's update, then every open window drawn.</summary>
        public void Frame()
        {
            LongEventHandler.RunQueued();
            foreach (GameComponent component in game.components)
            {
                component.GameComponentUpdate();
            }
            Gui.Frame = new List<Drawn>();
            // A window opened during the frame is drawn in the same frame.
            HashSet<Window> drawn = new HashSet<Window>();
            Window window;
            while ((window = Find.WindowStack.Windows.FirstOrDefault(drawn.Add)) != null)
            {
                Gui.BeginWindow(window);
                window.DoWindowContents(new Rect(0f, 0f, window.windowRect.width, window.windowRect.height));
            }
            Gui.LastFrame = Gui.Frame;
            if (Gui.Pending != null)
            {
                Output.Line("Nothing took the input: " + Gui.Pending.Target);
            }
            Gui.Pending = null;
            Gui.PendingEvent = null;
        }

        public string Screen()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Window window in Find.WindowStack.Windows)
            {
                sb.AppendLine($"== {window.GetType().Name} at {window.windowRect}");
                foreach (Drawn drawn in Gui.LastFrame.Where(d => d.Window == window))
                {
                    sb.AppendLine("  " + drawn);
                }
            }
            return sb.ToString();
        }

        /// <summary>Runs one typed command and returns all that was printed meanwhile.</summary>
        public string Run(string line)
        {
            StringBuilder printed = new StringBuilder();
            Action<string> write = Output.Write;
            Output.Write = text =>
            {
                write(text);
                printed.AppendLine(text);
            };
            try
            {
                Execute(line.Trim());
            }
            catch (Exception ex) when (!(ex is TargetInvocationException))
            {
                Output.Line("Error: " + ex.Message);
            }
            finally
            {
                Output.Write = write;
            }
            return printed.ToString();
        }

        private void Execute(string line)
        {
            string[] words = Split(line);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
            string rest = string.Join(" ", words.Skip(1));
            Pawn selected = Find.Selector.SingleSelectedThing as Pawn;
            switch (verb)
            {
                case "":
                    return;
                case "help":
                    Output.Line(Help);
                    return;
                case "settings":
                    Mod mod = Mods.First(m => !string.IsNullOrEmpty(m.SettingsCategory()));
                    Find.WindowStack.Add(new Dialog_ModSettings(mod));
                    break;
                case "select":
                    Find.Selector.SingleSelectedThing = Pawns.FirstOrDefault(p => string.Equals(p.LabelCap, rest, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name?.First, rest, StringComparison.OrdinalIgnoreCase))
                        ?? throw new Exception("no pawn named " + rest);
                    break;
                case "inspect":
                    Output.Line(selected.LabelCap);
                    foreach (ThingComp comp in selected.AllComps)
                    {
                        Output.Line("  " + (comp.CompInspectStringExtra() ?? "(no inspect line)"));
                        foreach (Command_Action gizmo in comp.CompGetGizmosExtra().OfType<Command_Action>())
                        {
                            Output.Line($"  gizmo: [{gizmo.defaultLabel}] icon {gizmo.icon?.name}");
                        }
                    }
                    return;
                case "gizmo":
                    selected.AllComps.SelectMany(c => c.CompGetGizmosExtra()).OfType<Command_Action>()
                        .First(g => string.Equals(g.defaultLabel, rest, StringComparison.OrdinalIgnoreCase)).action();
                    break;
                case "click":
                case "menu":
                    Aim("button", rest, verb == "menu" ? d => d.Window is FloatMenu : (Func<Drawn, bool>)null);
                    break;
                case "check":
                    Aim("check", rest);
                    break;
                case "type":
                    Aim("text", words[1]).Text = string.Join(" ", words.Skip(2));
                    break;
                case "slider":
                    Aim("slider", string.Join(" ", words.Skip(1).Take(words.Length - 2))).Value = float.Parse(words.Last());
                    break;
                case "mouse":
                    Mouse(words[1], new Vector2(float.Parse(words[2]), float.Parse(words[3])), 0f);
                    break;
                case "wheel":
                    Mouse(verb, new Vector2(float.Parse(words[1]), float.Parse(words[2])), float.Parse(words[3]));
                    break;
                case "close":
                    Find.WindowStack.Windows.LastOrDefault()?.Close();
                    break;
                case "frame":
                    for (int i = 1; i < (words.Length > 1 ? int.Parse(words[1]) : 1); i++)
                    {
                        Frame();
                    }
                    break;
                case "wait":
                    Wait(words.Length > 1 ? double.Parse(words[1]) : 60);
                    break;
                case "save":
                    Scribe.SaveFile(SavePath(rest), "savegame", ExposeGame);
                    Output.Line("Saved " + SavePath(rest));
                    return;
                case "load":
                    StartGame();
                    Scribe.LoadFile(SavePath(rest), ExposeGame);
                    Output.Line("Loaded " + SavePath(rest));
                    break;
                default:
                    Output.Line("Unknown command. " + Help);
                    return;
            }
            // A second frame shows what the input changed, as the game's next repaint would.
            Frame();
            if (verb != "frame")
            {
                Frame();
            }
            Output.Line(Screen());
        }

        /// <summary>Aims input at a control of the last frame; the next frame hands it over.</summary>
        private Input Aim(string kind, string label, Func<Drawn, bool> where = null)
        {
            Drawn target = Gui.Find(kind, label, where) ?? throw new Exception($"no {kind} '{label}' on screen");
            Gui.Pending = new Input { Target = target };
            return Gui.Pending;
        }

        /// <summary>A mouse event for the topmost window under the point; a drag or release goes to the window pressed.</summary>
        private void Mouse(string action, Vector2 point, float wheel)
        {
            Window window = (action == "drag" || action == "up") && Find.WindowStack.Windows.Contains(mouseWindow)
                ? mouseWindow
                : Find.WindowStack.Windows.LastOrDefault(w => w.windowRect.Contains(point));
            EventType type = action == "down" ? EventType.MouseDown : action == "drag" ? EventType.MouseDrag : action == "up" ? EventType.MouseUp : EventType.ScrollWheel;
            Gui.EventWindow = mouseWindow = window;
            Gui.PendingEvent = new Event
            {
                type = type,
                mousePosition = new Vector2(point.x - (window?.windowRect.x ?? 0f), point.y - (window?.windowRect.y ?? 0f)),
                delta = type == EventType.ScrollWheel ? new Vector2(0f, wheel) : new Vector2(point.x - lastMouse.x, point.y - lastMouse.y)
            };
            lastMouse = point;
        }

        /// <summary>Runs frames until nothing new has happened for a while (no request, message or change on screen) or the time runs out.</summary>
        private void Wait(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            DateTime lastChange = DateTime.UtcNow;
            string state = null;
            while (DateTime.UtcNow < end && DateTime.UtcNow - lastChange < TimeSpan.FromSeconds(1.2))
            {
                Frame();
                string now = $"{Service?.Requests.Count}/{Output.Messages.Count}/{Screen()}";
                if (now != state)
                {
                    state = now;
                    lastChange = DateTime.UtcNow;
                }
                Thread.Sleep(20);
            }
        }

        private static string SavePath(string name) => Path.Combine(GenFilePaths.SaveDataFolderPath, "Saves", name + ".rws");

        /// <summary>
        /// A save here holds only firstPawnId and each component's own data; on load the map is
        /// rebuilt from Data/Pawns.xml with those ids, while the game writes and reads the whole
        /// map and its pawns.
        /// </summary>
        private void ExposeGame()
        {
            Scribe.EnterNode("game");
            Scribe_Values.Look(ref firstPawnId, "firstPawnId");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                MakeMap();
            }
            foreach (GameComponent component in game.components)
            {
                if (Scribe.EnterNode(component.GetType().Name))
                {
                    component.ExposeData();
                    Scribe.ExitNode();
                }
            }
            Scribe.ExitNode();
        }

        /// <summary>Words split at spaces, where "a quoted part" is one word.</summary>
        private static string[] Split(string line)
        {
            return System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }
    }

    /// <summary>The game's mod settings dialog: titled by the mod's category; closing it writes the settings.</summary>
    public sealed class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseX = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 32f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose()
        {
            mod.WriteSettings();
        }
    }
}
