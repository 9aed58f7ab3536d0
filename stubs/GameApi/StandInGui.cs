/*
 * Part of the stand-in game API: the text-mode immediate GUI. Each frame the stand-in game draws
 * every open window; each control the window draws is recorded (kind, text, the label drawn just
 * before it, its rect in window coordinates) so the frame can be printed. Scripted input is found
 * in the last frame's record and handed to the same control, by its window and draw order, in the
 * next frame; mouse events reach the window under the point through Event.current. Messages and
 * log lines go to Output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace StandIn
{
    public sealed class Drawn
    {
        public Window Window;
        public int Index;
        public string Kind;
        public string Text;
        /// <summary>The last label drawn before this control in its window.</summary>
        public string Caption;
        public Rect Rect;
        public Texture Texture;
        public string Value;

        public override string ToString()
        {
            switch (Kind)
            {
                case "label": return "label: " + Text;
                case "button": return "[" + Text + "]";
                case "invisible": return "[clickable area] at " + Rect;
                case "texture": return "texture: " + Text + " at " + Rect;
                case "text": return $"text ({Caption}): \"{Value}\"";
                case "check": return $"check [{Value}] {Text}";
                default: return $"{Kind} ({Caption}): {Value}";
            }
        }
    }

    /// <summary>Input waiting for the control it was aimed at: a click, typed text, a toggle or a slider value.</summary>
    public sealed class Input
    {
        public Drawn Target;
        public string Text;
        public float Value;
    }

    public static class Gui
    {
        public static List<Drawn> Frame = new List<Drawn>();
        public static List<Drawn> LastFrame = new List<Drawn>();
        public static Input Pending;
        public static Window EventWindow;
        public static Event PendingEvent;
        /// <summary>Textures made and not yet destroyed.</summary>
        public static int LiveTextures;

        private static Window current;
        private static int index;
        private static string caption;
        private static readonly Stack<Vector2> Groups = new Stack<Vector2>();
        private static Vector2 offset;

        public static void BeginWindow(Window window)
        {
            current = window;
            index = 0;
            caption = null;
            offset = Vector2.zero;
            Groups.Clear();
            Event.current = window == EventWindow && PendingEvent != null ? PendingEvent : new Event();
        }

        public static Drawn Draw(string kind, string text, Rect rect)
        {
            Drawn drawn = new Drawn
            {
                Window = current,
                Index = index++,
                Kind = kind,
                Text = text,
                Caption = caption,
                Rect = new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height)
            };
            Frame.Add(drawn);
            if (kind == "label")
            {
                caption = text;
            }
            return drawn;
        }

        /// <summary>The pending input if it is aimed at this control; it is used up.</summary>
        public static Input Take(Drawn drawn)
        {
            Input input = Pending;
            if (input == null || input.Target.Window != drawn.Window || input.Target.Index != drawn.Index || input.Target.Kind != drawn.Kind)
            {
                return null;
            }
            Pending = null;
            return input;
        }

        /// <summary>Finds a control of the last frame by its text (buttons, checks) or its caption (fields, sliders): exact first, then by prefix, ignoring case.</summary>
        public static Drawn Find(string kind, string label, Func<Drawn, bool> where = null)
        {
            List<Drawn> candidates = LastFrame.Where(d => d.Kind == kind && (where == null || where(d))).ToList();
            Func<Drawn, string> key = d => (kind == "text" || kind == "slider" ? d.Caption : d.Text) ?? string.Empty;
            return candidates.LastOrDefault(d => string.Equals(key(d), label, StringComparison.OrdinalIgnoreCase))
                ?? candidates.LastOrDefault(d => key(d).StartsWith(label, StringComparison.OrdinalIgnoreCase));
        }

        public static void PushGroup(Vector2 origin)
        {
            Groups.Push(offset);
            offset = new Vector2(offset.x + origin.x, offset.y + origin.y);
        }

        public static void PopGroup()
        {
            offset = Groups.Count > 0 ? Groups.Pop() : Vector2.zero;
        }

        /// <summary>The mouse position of the current event in the current group's coordinates.</summary>
        public static Vector2 Mouse => new Vector2(Event.current.mousePosition.x - offset.x, Event.current.mousePosition.y - offset.y);
    }

    public static class Output
    {
        private static readonly object Lock = new object();
        public static Action<string> Write = Console.WriteLine;
        public static readonly List<string> Messages = new List<string>();

        public static void Line(string text)
        {
            lock (Lock)
            {
                Write(text);
            }
        }

        public static void Message(string text)
        {
            lock (Lock)
            {
                Messages.Add(text);
            }
            Line("Message: " + text);
        }
    }
}
