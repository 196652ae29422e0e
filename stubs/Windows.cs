// Stand-in for the game: windows, the window stack, float menus, confirmations, messages and the mod
// settings window. Drawing them records on the StandInScreen; their buttons and options are clicked by caption.
using System;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public abstract class Window
    {
        internal const float Margin = 18f;
        public static readonly Vector2 CloseButSize = new Vector2(120f, 40f);

        public bool doCloseX;
        public bool doCloseButton;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool closeOnAccept = true;

        internal WindowStack stack;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public bool IsOpen => stack != null;

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }

        public virtual void Close(bool doCloseSound = true) => stack?.TryRemove(this, doCloseSound);
    }

    public class WindowStack
    {
        readonly List<Window> windows = new List<Window>();

        public int Count => windows.Count;

        public void Add(Window window)
        {
            if (window == null || windows.Contains(window)) return;
            window.PreOpen();
            windows.Add(window);
            window.stack = this;
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (window == null || !windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.stack = null;
            window.PostClose();
            return true;
        }

        public bool IsOpen<T>() where T : Window => windows.OfType<T>().Any();

        public T WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();

        public void Clear()
        {
            foreach (Window window in windows) window.stack = null;
            windows.Clear();
        }

        // Draws each window once, bottom first: its contents, then its close button and close X.
        public void DrawAll()
        {
            foreach (Window window in windows.ToList())
            {
                if (window.stack != this) continue;
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
                StandInScreen.Record("== " + window.GetType().Name + " ==");
                Vector2 size = window.InitialSize;
                Rect inRect = new Rect(0f, 0f, size.x - Window.Margin * 2f, size.y - Window.Margin * 2f);
                window.DoWindowContents(inRect);
                if (window.doCloseButton && window.stack == this
                    && Widgets.ButtonText(new Rect(inRect.width / 2f - Window.CloseButSize.x / 2f, inRect.yMax - Window.CloseButSize.y, Window.CloseButSize.x, Window.CloseButSize.y), "CloseButton".Translate()))
                    window.Close();
                if (window.doCloseX && window.stack == this
                    && Widgets.ButtonText(new Rect(inRect.xMax - 18f, 0f, 18f, 18f), "X"))
                    window.Close();
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label { get; set; }
        public Action action;
        public TipSignal? tooltip;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public bool Disabled => action == null;
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options) => this.options = options ?? new List<FloatMenuOption>();

        public override Vector2 InitialSize => new Vector2(300f, Margin * 2f + options.Count * 30f);

        // One option acts per frame: the first enabled one clicked closes the menu and runs its action.
        public override void DoWindowContents(Rect inRect)
        {
            FloatMenuOption chosen = null;
            foreach (FloatMenuOption option in options)
            {
                StandInScreen.Record((option.Disabled ? "[option, disabled] " : "[option] ") + option.Label);
                if (option.tooltip.HasValue && !string.IsNullOrEmpty(option.tooltip.Value.text))
                    StandInScreen.Record("[tip] " + option.tooltip.Value.text);
                if (chosen == null && StandInScreen.Clicked(option.Label) && !option.Disabled)
                    chosen = option;
            }
            if (chosen == null) return;
            Close();
            chosen.action();
        }
    }

    public class Dialog_MessageBox : Window
    {
        public TaggedString text;
        public string title;
        readonly Action confirmedAct;

        Dialog_MessageBox(TaggedString text, Action confirmedAct, string title)
        {
            this.text = text;
            this.confirmedAct = confirmedAct;
            this.title = title;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        /// <summary>
        /// The destructive flag is ignored here. In the game it gives the confirm button its
        /// destructive look.
        /// </summary>
        public static Dialog_MessageBox CreateConfirmation(TaggedString text, Action confirmedAct, bool destructive = false, string title = null)
            => new Dialog_MessageBox(text, confirmedAct, title);

        public override Vector2 InitialSize => new Vector2(640f, 300f);

        public override void DoWindowContents(Rect inRect)
        {
            float y = 0f;
            if (!string.IsNullOrEmpty(title))
            {
                using (new TextBlock(GameFont.Medium))
                    Widgets.Label(new Rect(0f, 0f, inRect.width, 42f), title);
                y = 42f;
            }
            Widgets.Label(new Rect(0f, y, inRect.width, inRect.height - y - 45f), text.ToString());
            float half = (inRect.width - 10f) / 2f;
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, half, 35f), "Confirm".Translate()))
            {
                confirmedAct?.Invoke();
                Close();
            }
            if (IsOpen && Widgets.ButtonText(new Rect(half + 10f, inRect.height - 35f, half, 35f), "GoBack".Translate()))
                Close();
        }
    }

    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            StandInScreen.Record("[message] " + text);
            Shown.Add(text);
        }
    }

    public class Dialog_ModSettings : Window
    {
        readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseButton = true;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            using (new TextBlock(GameFont.Medium))
                Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f - CloseButSize.y - 10f));
        }

        public override void PostClose() => mod.WriteSettings();
    }
}
