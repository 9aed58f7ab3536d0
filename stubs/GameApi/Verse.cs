/*
 * Stand-in for the parts of the game's API (Verse, Verse.Sound, RimWorld) that the mod calls, and
 * no more: mods and their settings, saving to real XML, translation from the loaded keyed
 * strings, windows and widgets drawn in text mode (StandInGui.cs), messages, and the pawn data the
 * mod reads. The stand-in game (stubs/Game) fills in the maps, the selection and the window stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using StandIn;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Log
    {
        public static void Warning(string text) => Output.Line("Warning: " + text);
        public static void Error(string text) => Output.Line("Error: " + text);
    }

    public static class Translator
    {
        /// <summary>Filled by the stand-in game from the mods' Languages/English/Keyed files.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static string Translate(this string key, params object[] args)
        {
            if (!Keyed.TryGetValue(key, out string text))
            {
                Log.Warning("Missing translation: " + key);
                return key;
            }
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", Convert.ToString(args[i], CultureInfo.InvariantCulture));
            }
            return text;
        }
    }

    public static class GenFilePaths
    {
        /// <summary>Set by the GAME_SAVE_DATA_FOLDER environment variable, or a folder under the user's local data.</summary>
        public static string SaveDataFolderPath =>
            Environment.GetEnvironmentVariable("GAME_SAVE_DATA_FOLDER") is string path && path.Length > 0
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandInGame");
    }

    public static class Rand
    {
        private static readonly System.Random Random = new System.Random();

        public static int Range(int min, int max)
        {
            lock (Random)
            {
                return Random.Next(min, max);
            }
        }
    }

    public static class LongEventHandler
    {
        private static readonly Queue<Action> Actions = new Queue<Action>();

        public static void ExecuteWhenFinished(Action action)
        {
            lock (Actions)
            {
                Actions.Enqueue(action);
            }
        }

        /// <summary>Run by the stand-in game on its main thread at the start of each frame.</summary>
        public static void RunQueued()
        {
            while (true)
            {
                Action action;
                lock (Actions)
                {
                    if (Actions.Count == 0)
                    {
                        return;
                    }
                    action = Actions.Dequeue();
                }
                action();
            }
        }
    }

    // ---- Mods, settings and saving ----

    public sealed class ModContentPack
    {
        public static readonly List<ModContentPack> All = new List<ModContentPack>();
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir, string packageId)
        {
            RootDir = rootDir;
            PackageId = packageId;
            All.Add(this);
        }
    }

    public abstract class Mod
    {
        private ModSettings settings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T { Path = System.IO.Path.Combine(GenFilePaths.SaveDataFolderPath, "Config", $"Mod_{Content.PackageId}_{GetType().Name}.xml") };
                if (File.Exists(settings.Path))
                {
                    Scribe.LoadFile(settings.Path, () =>
                    {
                        Scribe.EnterNode("ModSettings");
                        settings.ExposeData();
                        Scribe.ExitNode();
                    });
                }
            }
            return (T)settings;
        }

        public virtual string SettingsCategory() => string.Empty;

        public void WriteSettings()
        {
            settings?.Write();
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings
    {
        internal string Path;

        public virtual void ExposeData()
        {
        }

        public void Write()
        {
            Scribe.SaveFile(Path, "SettingsBlock", () =>
            {
                Scribe.EnterNode("ModSettings");
                ExposeData();
                Scribe.ExitNode();
            });
        }
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        PostLoadInit,
    }

    public enum LookMode
    {
        Value,
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement node;

        /// <summary>Writes an XML file whose root holds what body saves.</summary>
        public static void SaveFile(string path, string rootName, Action body)
        {
            XmlDocument doc = new XmlDocument();
            node = doc.CreateElement(rootName);
            doc.AppendChild(node);
            mode = LoadSaveMode.Saving;
            try
            {
                body();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            doc.Save(path);
        }

        /// <summary>Runs body over the file's root once to read the values, then once more for post-load work.</summary>
        public static void LoadFile(string path, Action body)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    node = doc.DocumentElement;
                    body();
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        /// <summary>Steps into a child node, made when saving; false when loading finds none.</summary>
        public static bool EnterNode(string name)
        {
            XmlElement child = node[name];
            if (mode == LoadSaveMode.Saving)
            {
                child = node.OwnerDocument.CreateElement(name);
                node.AppendChild(child);
            }
            if (child == null)
            {
                return false;
            }
            node = child;
            return true;
        }

        public static void ExitNode()
        {
            node = (XmlElement)node.ParentNode;
        }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static T FromText<T>(string text)
        {
            return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Saving always writes the value, even when it equals defaultValue. The game's
            // Scribe_Values.Look leaves such a value out unless forceSave is set, and this stub
            // has no forceSave parameter.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.node.OwnerDocument.CreateElement(label);
                element.InnerText = Scribe.ToText(value);
                Scribe.node.AppendChild(element);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.node[label];
                value = element == null ? defaultValue : Scribe.FromText<T>(element.InnerText);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Saved as keys and values lists; loading a save without the node gives null.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            // Both look modes are ignored, and every key and value is turned into text and back;
            // the game saves each one in the way its LookMode asks.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null || !Scribe.EnterNode(label))
                {
                    return;
                }
                foreach (var pair in dict)
                {
                    Scribe.EnterNode("li");
                    Scribe.node.SetAttribute("key", Scribe.ToText(pair.Key));
                    Scribe.node.InnerText = Scribe.ToText(pair.Value);
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.node[label];
                dict = element?.ChildNodes.OfType<XmlElement>().ToDictionary(li => Scribe.FromText<K>(li.GetAttribute("key")), li => Scribe.FromText<V>(li.InnerText));
            }
        }
    }

    // ---- Windows and widgets ----

    public enum WindowLayer
    {
        GameUI,
        Dialog,
    }

    public abstract class Window
    {
        public Rect windowRect;
        public bool draggable;
        public bool doCloseX;
        public bool doCloseButton;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool focusWhenOpened = true;
        public bool closeOnClickedOutside;
        public bool preventCameraMotion = true;
        public WindowLayer layer = WindowLayer.Dialog;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        /// <summary>Centres the window at its initial size.</summary>
        public virtual void PreOpen()
        {
            Vector2 size = InitialSize;
            windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
        }

        public virtual void PreClose()
        {
        }

        public abstract void DoWindowContents(Rect inRect);

        /// <summary>
        /// doCloseSound is ignored and no sound plays; in the game, true plays the window's close
        /// sound.
        /// </summary>
        public virtual void Close(bool doCloseSound = true)
        {
            Find.WindowStack.TryRemove(this);
        }
    }

    public sealed class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window)
        {
            window.PreOpen();
            Windows.Add(window);
        }

        public T WindowOfType<T>() where T : Window
        {
            return Windows.OfType<T>().FirstOrDefault();
        }

        public bool TryRemove(Window window)
        {
            if (!Windows.Contains(window))
            {
                return false;
            }
            window.PreClose();
            Windows.Remove(window);
            return true;
        }
    }

    public sealed class FloatMenuOption
    {
        public readonly string Label;
        public readonly Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>Draws its options as buttons; choosing one runs it and closes the menu.</summary>
    public sealed class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }

        public override Vector2 InitialSize => new Vector2(240f, options.Count * 30f);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 28f), options[i].Label))
                {
                    Close();
                    options[i].action();
                }
            }
        }
    }

    public static class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(Gui.Mouse);
    }

    public enum GameFont
    {
        Tiny,
        Small,
        Medium,
    }

    public static class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;

        /// <summary>About seven pixels a character and 22 a line.</summary>
        public static float CalcHeight(string text, float width)
        {
            int perLine = Math.Max(1, (int)(width / 7f));
            return 22f * (text ?? string.Empty).Split('\n').Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine));
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin)
        {
            return new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
        }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label)
        {
            Gui.Draw("label", label, rect);
        }

        public static bool ButtonText(Rect rect, string label)
        {
            return Gui.Take(Gui.Draw("button", label, rect)) != null;
        }

        /// <summary>True when the left mouse button is released over the rect.</summary>
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true)
        {
            Gui.Draw("invisible", null, butRect);
            if (Event.current.type == EventType.MouseUp && Event.current.button == 0 && Mouse.IsOver(butRect))
            {
                Event.current.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws nothing in this stub, unlike the game, which fills the rect with the colour.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static string TextArea(Rect rect, string text)
        {
            return TextField(rect, text);
        }

        internal static string TextField(Rect rect, string text)
        {
            Drawn drawn = Gui.Draw("text", null, rect);
            text = Gui.Take(drawn)?.Text ?? text;
            drawn.Value = text;
            return text;
        }

        /// <summary>
        /// The content is only shifted by scrollPosition. No scrollbar is drawn, nothing is
        /// clipped, and scrollPosition never changes here, whereas the game's scroll view lets the
        /// user move it.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            Gui.PushGroup(new Vector2(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y));
        }

        public static void EndScrollView()
        {
            Gui.PopGroup();
        }
    }

    public sealed class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            // Rows are placed in the rect's own coordinates. The game's Begin opens a GUI group on
            // the rect, so its rows start at local 0,0.
            curY = rect.y;
        }

        /// <summary>
        /// Does nothing here; in the game, End closes the group that Begin opened.
        /// </summary>
        public void End()
        {
        }

        private Rect Next(float height)
        {
            Rect next = new Rect(rect.x, curY, rect.width, height);
            curY += height + 2f;
            return next;
        }

        public void Label(string label) => Widgets.Label(Next(24f), label);

        public bool ButtonText(string label) => Widgets.ButtonText(Next(30f), label);

        public void GapLine() => curY += 12f;

        public string TextEntry(string text) => Widgets.TextField(Next(28f), text);

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            Drawn drawn = Gui.Draw("check", label, Next(24f));
            if (Gui.Take(drawn) != null)
            {
                checkOn = !checkOn;
            }
            drawn.Value = checkOn ? "x" : " ";
        }

        public float Slider(float val, float min, float max)
        {
            Drawn drawn = Gui.Draw("slider", null, Next(22f));
            Input input = Gui.Take(drawn);
            val = input != null ? Mathf.Clamp(input.Value, min, max) : val;
            drawn.Value = $"{Scribe.ToText(val)} [{min}..{max}]";
            return val;
        }
    }

    public static class Messages
    {
        public static void Message(string text, RimWorld.MessageTypeDef def, bool historical = true)
        {
            Output.Message($"[{def.defName}] {text}");
        }
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Loads Textures/PATH.png from a loaded mod; null when no mod ships it.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (ModContentPack mod in ModContentPack.All)
            {
                string file = Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                if (!File.Exists(file))
                {
                    continue;
                }
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
                {
                    tex.name = itemPath;
                    return tex as T;
                }
            }
            if (reportFailure)
            {
                Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            }
            return null;
        }
    }

    // ---- The game, its things and pawns ----

    public class Game
    {
        public readonly List<GameComponent> components = new List<GameComponent>();
    }

    public abstract class GameComponent
    {
        public virtual void GameComponentUpdate()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public static class Find
    {
        public static WindowStack WindowStack = new WindowStack();
        public static Selector Selector = new Selector();
        public static List<Map> Maps = new List<Map>();
    }

    public sealed class Selector
    {
        public Thing SingleSelectedThing;
    }

    public sealed class Map
    {
        public readonly MapPawns mapPawns = new MapPawns();
    }

    public sealed class MapPawns
    {
        public readonly List<Pawn> AllPawns = new List<Pawn>();

        public List<Pawn> FreeColonists => AllPawns.Where(p => p.Faction == RimWorld.Faction.OfPlayer && p.RaceProps.Humanlike).ToList();
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public sealed class ThingDef : Def
    {
        public RaceProperties race;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public sealed class RaceProperties
    {
        public bool Humanlike;
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;

        public virtual string CompInspectStringExtra() => null;

        public virtual IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield break;
        }
    }

    public abstract class Gizmo
    {
    }

    public sealed class Command_Action : Gizmo
    {
        public string defaultLabel;
        public Texture2D icon;
        public Action action;
    }

    public class Thing
    {
        public int thingIDNumber;
        public ThingDef def;

        public virtual string LabelCap => def.label.Substring(0, 1).ToUpperInvariant() + def.label.Substring(1);
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new List<ThingComp>();
    }

    public sealed class Apparel : Thing
    {
    }

    public sealed class Name
    {
        public string First, Nick, Last;

        public string ToStringShort => Nick;
        public string ToStringFull => Nick == First || Nick == Last ? $"{First} {Last}" : $"{First} '{Nick}' {Last}";
    }

    public enum Gender
    {
        None,
        Male,
        Female,
    }

    public sealed class Pawn : ThingWithComps
    {
        public Name Name;
        public Gender gender;
        public RimWorld.Faction Faction;
        public bool Dead;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_StoryTracker story;
        public Pawn_StyleTracker style;
        public Pawn_ApparelTracker apparel;
        public Pawn_SkillTracker skills;
        public Pawn_NeedsTracker needs;

        public RaceProperties RaceProps => def.race;
        public override string LabelCap => Name?.ToStringShort ?? base.LabelCap;
        public string LabelShortCap => LabelCap;
    }

    public sealed class Pawn_AgeTracker
    {
        public float AgeBiologicalYearsFloat;
    }

    public sealed class Pawn_StoryTracker
    {
        public Def hairDef, bodyType, headType;
        public Color SkinColor;
        public Color hairColor;
        public Color eyeColor;
        public TraitSet traits = new TraitSet();
    }

    public sealed class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
    }

    public sealed class Trait
    {
        public string LabelCap;
    }

    public sealed class Pawn_StyleTracker
    {
        public Def beardDef, BodyTattoo, FaceTattoo;
    }

    public sealed class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel = new List<Apparel>();
    }

    public sealed class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
    }

    public sealed class SkillRecord
    {
        public Def def;
        public int Level;
    }

    public sealed class Pawn_NeedsTracker
    {
        public Need_Mood mood;
    }

    public sealed class Need_Mood
    {
        public float CurLevel;
    }
}

namespace Verse.Sound
{
    /// <summary>The mod imports this namespace but calls nothing in it.</summary>
    internal static class SoundStarter
    {
    }
}

namespace RimWorld
{
    public sealed class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public sealed class MessageTypeDef : Verse.Def
    {
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef TaskCompletion = new MessageTypeDef { defName = "TaskCompletion" };
        public static readonly MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static readonly MessageTypeDef SituationResolved = new MessageTypeDef { defName = "SituationResolved" };
    }

    /// <summary>The mod looks for a pane rect here by reflection and places the HUD by default when there is none.</summary>
    public static class InspectPaneUtility
    {
    }
}
