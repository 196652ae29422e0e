// Stand-in for the game: the screen. Drawing calls record what they show as text lines, in order; a
// host or test reads them, and clicks a button, checkbox or menu option by its caption so that the
// next draw of it acts as clicked.
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    public static class StandInScreen
    {
        public static readonly List<string> Lines = new List<string>();

        // Pending clicks: caption, and how many draws of that caption to pass over first.
        static readonly List<(string caption, int skip)> pending = new List<(string, int)>();

        public static void Record(string line) => Lines.Add(line);

        // The next draw of this caption (its occurrence-th one, counted from 0) acts as clicked.
        public static void Click(string caption, int occurrence = 0) => pending.Add((caption, occurrence));

        // Text typed into the field with this caption, taken by that field's next draw.
        static readonly Dictionary<string, string> typed = new Dictionary<string, string>();

        public static void Enter(string caption, string text) => typed[caption] = text;

        public static bool TakeInput(string caption, out string text)
        {
            if (!typed.TryGetValue(caption, out text)) return false;
            typed.Remove(caption);
            return true;
        }

        public static void ClearClicks()
        {
            pending.Clear();
            typed.Clear();
        }

        // Asked by a drawing call for its caption: true once for the click meant for this draw.
        public static bool Clicked(string caption)
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].caption != caption) continue;
                if (pending[i].skip > 0)
                {
                    pending[i] = (caption, pending[i].skip - 1);
                    return false;
                }
                pending.RemoveAt(i);
                return true;
            }
            return false;
        }

        // Draws every window on the window stack once and gives back what was drawn.
        public static List<string> Frame()
        {
            Lines.Clear();
            Find.WindowStack?.DrawAll();
            return Lines.ToList();
        }

        public static string Text => string.Join("\n", Lines);
    }
}
