// Stand-in (game): what the game shows the player: screen messages, the message system, popup dialogs, the app
// launcher; input locks and key settings. Everything shown is printed to Console (one line each) and kept for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Everything a mod would show the player becomes one console line through ShownText and is also
/// appended to lists the host can read, while the shown objects keep only plain state. Screen
/// messages expire by Time.time and are de-duplicated, so a repost with the same words, or with
/// only its numbers changed, prints once. Launcher buttons are found by owner class, texture name
/// or position, and the host clicks them. Input locks are a dictionary whose values are OR-ed into
/// one mask.
/// </summary>
public delegate void Callback();

static class ShownText
{
    /// One console line: rich-text tags dropped, line breaks as " / ".
    public static string Line(string s)
    {
        if (s == null) return "";
        s = Regex.Replace(s, "<[^<>]*>", "");
        s = s.Replace("\r", "").Replace("\n", " / ");
        return s.Trim();
    }

    /// Prints "[kind] line" and adds it to GameHost.Shown.
    public static void Print(string kind, string line)
    {
        string l = "[" + kind + "] " + line;
        GameHost.Shown.Add(l);
        Console.WriteLine(l);
    }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER, KERBAL_EVA }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public float startTime;
    internal string printed;

    public ScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        this.message = message;
        this.duration = duration;
        this.style = style;
    }
}

public class ScreenMessages
{
    static readonly List<ScreenMessage> active = new List<ScreenMessage>();

    /// Host: every line printed so far, in order.
    public static readonly List<string> Shown = new List<string>();

    /// Host: the messages on screen now (expired ones dropped).
    public static List<ScreenMessage> Active
    {
        get
        {
            float now = Time.time;
            active.RemoveAll(m => now > m.startTime + m.duration || now < m.startTime);
            return new List<ScreenMessage>(active);
        }
    }

    public static void Clear() { active.Clear(); Shown.Clear(); }

    public static ScreenMessage PostScreenMessage(string message) { return PostScreenMessage(new ScreenMessage(message, 2.5f, ScreenMessageStyle.UPPER_CENTER)); }
    public static ScreenMessage PostScreenMessage(string message, float duration) { return PostScreenMessage(new ScreenMessage(message, duration, ScreenMessageStyle.UPPER_CENTER)); }
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style) { return PostScreenMessage(new ScreenMessage(message, duration, style)); }
    /// <summary>
    /// The colour is dropped and messages keep no tint here, while the game draws them in the given
    /// colour.
    /// </summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style, Color color) { return PostScreenMessage(new ScreenMessage(message, duration, style)); }

    /// Posting a message that is already on screen refreshes it; it is printed again only when its words change
    /// (a progress message whose numbers change each frame prints once).
    public static ScreenMessage PostScreenMessage(ScreenMessage msg)
    {
        if (msg == null) return null;
        bool showing = Active.Contains(msg);
        msg.startTime = Time.time;
        if (!showing) active.Add(msg);
        string line = ShownText.Line(msg.message);
        string key = Regex.Replace(line, "[0-9.,%:]+", "#");
        // The same words already on screen (posted again as a new message) are not printed twice.
        bool twin = !showing && active.Exists(m => m != msg && m.printed != null && ShownText.Line(m.message) == line);
        if (twin) msg.printed = key;
        if (line.Length > 0 && !twin && (!showing || key != msg.printed))
        {
            msg.printed = key;
            Shown.Add(line);
            ShownText.Print("Screen", line);
        }
        return msg;
    }

    public static void RemoveMessage(ScreenMessage msg) { active.Remove(msg); if (msg != null) msg.printed = null; }
}

namespace KSP.UI.Screens
{
    public class MessageSystemButton
    {
        public enum MessageButtonColor { RED, YELLOW, GREEN, BLUE, ORANGE }
        public enum ButtonIcons { ALERT, MESSAGE, ACHIEVE, COMPLETE, DEADLINE, FAIL }
    }

    public class MessageSystem
    {
        public class Message
        {
            public string messageTitle;
            public string message;
            public MessageSystemButton.MessageButtonColor color;
            public MessageSystemButton.ButtonIcons icon;
            public double UT;

            public Message(string title, string message, MessageSystemButton.MessageButtonColor color, MessageSystemButton.ButtonIcons icon)
            {
                messageTitle = title;
                this.message = message;
                this.color = color;
                this.icon = icon;
            }
        }

        public static MessageSystem Instance { get; private set; } = new MessageSystem();

        /// Host: the messages in the message list.
        public readonly List<Message> messages = new List<Message>();
        /// Host: every line printed so far.
        public static readonly List<string> Shown = new List<string>();

        public static void Reset() { Instance = new MessageSystem(); Shown.Clear(); }

        public void AddMessage(Message msg) { AddMessage(msg, true); }

        public void AddMessage(Message msg, bool animate)
        {
            if (msg == null) return;
            msg.UT = Planetarium.GetUniversalTime();
            messages.Add(msg);
            string line = ShownText.Line(msg.messageTitle) + ": " + ShownText.Line(msg.message);
            Shown.Add(line);
            ShownText.Print("Message", line);
        }

        public void DiscardMessage(Message msg) { messages.Remove(msg); }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        public ApplicationLauncher.AppScenes visibleInScenes;
        public Texture texture;
        public bool isOn;
        public bool enabled = true;

        /// Host: the name of the class that added the button (from its callbacks), then the texture's name.
        public string Owner
        {
            get
            {
                Delegate d = (Delegate)onTrue ?? onFalse;
                if (d != null && d.Method != null && d.Method.DeclaringType != null)
                {
                    Type t = d.Method.DeclaringType;
                    while (t.DeclaringType != null && t.Name.StartsWith("<")) t = t.DeclaringType;
                    return t.Name;
                }
                return texture != null ? texture.name : "";
            }
        }

        public void SetTrue(bool makeCall = true) { isOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { isOn = false; if (makeCall && onFalse != null) onFalse(); }
        public void SetTexture(Texture t) { texture = t; }
        public void Enable(bool makeCall = true) { enabled = true; if (makeCall && onEnable != null) onEnable(); }
        public void Disable(bool makeCall = true) { enabled = false; if (makeCall && onDisable != null) onDisable(); }

        /// Host: a click flips the button.
        public void Click()
        {
            ShownText.Print("Launcher", Owner + (isOn ? " off" : " on"));
            if (isOn) SetFalse(); else SetTrue();
        }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32,
            ALWAYS = SPACECENTER | FLIGHT | MAPVIEW | VAB | SPH | TRACKSTATION
        }

        /// Null until the launcher of a game scene is ready (host: GameHost opens scenes).
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }

        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, onHover = onHover, onHoverOut = onHoverOut,
                onEnable = onEnable, onDisable = onDisable, visibleInScenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }

        /// Host: the buttons shown in the current scene.
        public List<ApplicationLauncherButton> Visible
        {
            get
            {
                AppScenes s = ScenesOf(HighLogic.LoadedScene);
                return buttons.Where(b => (b.visibleInScenes & s) != 0).ToList();
            }
        }

        /// Host: finds a shown button by its owner class or texture name (or "#n", its number from 1) and clicks it.
        public bool Click(string which)
        {
            List<ApplicationLauncherButton> v = Visible;
            ApplicationLauncherButton b = null;
            int n;
            if (which.StartsWith("#") && int.TryParse(which.Substring(1), out n) && n >= 1 && n <= v.Count) b = v[n - 1];
            if (b == null) b = v.FirstOrDefault(x => string.Equals(x.Owner, which, StringComparison.OrdinalIgnoreCase));
            if (b == null) b = v.FirstOrDefault(x => x.texture != null && x.texture.name != null && x.texture.name.IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0);
            if (b == null) b = v.FirstOrDefault(x => x.Owner.IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0);
            if (b == null) { Console.WriteLine("[Launcher] no button '" + which + "'"); return false; }
            b.Click();
            return true;
        }

        public static AppScenes ScenesOf(GameScenes s)
        {
            switch (s)
            {
                case GameScenes.SPACECENTER: return AppScenes.SPACECENTER;
                case GameScenes.FLIGHT: return MapView.MapIsEnabled ? AppScenes.MAPVIEW | AppScenes.FLIGHT : AppScenes.FLIGHT;
                case GameScenes.TRACKSTATION: return AppScenes.TRACKSTATION;
                case GameScenes.EDITOR: return AppScenes.VAB | AppScenes.SPH;
                default: return AppScenes.NEVER;
            }
        }

        /// Host: the launcher goes away while a scene loads...
        public static void Teardown()
        {
            if (Instance != null) GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            Instance = null;
            Ready = false;
        }

        /// ...and comes back, ready, in a game scene.
        public static void MakeReady()
        {
            Instance = new ApplicationLauncher();
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
    }
}

/// The skin of the game's UI dialogs (plain).
public class UISkinDef
{
    public string name = "KSP window";
}

public class PopupDialog
{
    public string dialogName;
    public string title;
    public string message;
    public string buttonMessage;
    public bool persistAcrossScenes;

    /// Host: the dialogs spawned (and not dismissed).
    public static readonly List<PopupDialog> Open = new List<PopupDialog>();
    /// Host: every line printed so far.
    public static readonly List<string> Shown = new List<string>();

    /// <summary>
    /// The anchors, skin, isModal and titleExtra are ignored, and no window or button is drawn or
    /// can be clicked. The dialog only joins Open and prints a line until Dismiss, whereas the game
    /// shows a window the player interacts with.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message,
        string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        var d = new PopupDialog { dialogName = dialogName, title = title, message = message, buttonMessage = buttonMessage, persistAcrossScenes = persistAcrossScenes };
        Open.Add(d);
        string line = ShownText.Line(title) + ": " + ShownText.Line(message) + " [" + ShownText.Line(buttonMessage) + "]";
        Shown.Add(line);
        ShownText.Print("Popup", line);
        return d;
    }

    public void Dismiss() { Open.Remove(this); }

    public static void ClearAll() { Open.Clear(); Shown.Clear(); }

    /// Scene change: dialogs that do not persist go.
    public static void OnSceneChange() { Open.RemoveAll(d => !d.persistAcrossScenes); }
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1UL << 0, ROLL = 1UL << 1, YAW = 1UL << 2, THROTTLE = 1UL << 3, STAGING = 1UL << 4, SAS = 1UL << 5, RCS = 1UL << 7,
    GEARS = 1UL << 17, BRAKES = 1UL << 18, LIGHTS = 1UL << 19, ACTIONS = 1UL << 20, EVA_INPUT = 1UL << 21, KEYBOARDINPUT = 1UL << 22,
    CAMERACONTROLS = 1UL << 23, MAP_TOGGLE = 1UL << 24, TIMEWARP = 1UL << 25, QUICKSAVE = 1UL << 26, QUICKLOAD = 1UL << 27, PAUSE = 1UL << 28,
    TARGETING = 1UL << 29, VESSEL_SWITCHING = 1UL << 30, EDITOR_UI = 1UL << 31, KSC_FACILITIES = 1UL << 32, TRACKINGSTATION_UI = 1UL << 33,
    ALL_SHIP_CONTROLS = PITCH | ROLL | YAW | THROTTLE | STAGING | SAS | RCS | GEARS | BRAKES | LIGHTS | ACTIONS,
    All = ulong.MaxValue
}

public static class InputLockManager
{
    public static Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static ControlTypes SetControlLock(string lockID) { return SetControlLock(ControlTypes.All, lockID); }
    public static void RemoveControlLock(string lockID) { if (lockID != null) lockStack.Remove(lockID); }
    public static void ClearControlLocks() { lockStack.Clear(); }

    public static ControlTypes GetControlLock(string lockID) { ControlTypes c; return lockStack.TryGetValue(lockID, out c) ? c : ControlTypes.None; }

    public static ControlTypes lockMask
    {
        get { ControlTypes m = ControlTypes.None; foreach (var c in lockStack.Values) m |= c; return m; }
    }

    public static bool IsLocked(ControlTypes c) { return (lockMask & c) != 0; }
    public static bool IsUnlocked(ControlTypes c) { return (lockMask & c) == 0; }
}

public class KeyCodeExtended
{
    public KeyCode code;
    public KeyCodeExtended(KeyCode code) { this.code = code; }
    public override string ToString() { return code.ToString(); }
}

public class KeyBinding
{
    public KeyCodeExtended primary;
    public KeyCodeExtended secondary;
    public KeyBinding(KeyCode primary) { this.primary = new KeyCodeExtended(primary); secondary = new KeyCodeExtended(KeyCode.None); }

    bool Any(Func<KeyCode, bool> f) { return (primary.code != KeyCode.None && f(primary.code)) || (secondary.code != KeyCode.None && f(secondary.code)); }
    /// <summary>
    /// ignoreInputLock has no effect here: InputLockManager is never consulted, so a bound key
    /// reads as pressed even while a lock covering it is set.
    /// </summary>
    public bool GetKey(bool ignoreInputLock = false) { return Any(Input.GetKey); }
    public bool GetKeyDown(bool ignoreInputLock = false) { return Any(Input.GetKeyDown); }
    public bool GetKeyUp(bool ignoreInputLock = false) { return Any(Input.GetKeyUp); }
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
    public static float AMBIENCE_VOLUME = 1f;
    public static float MUSIC_VOLUME = 1f;
    public static float UI_VOLUME = 1f;
    public static KeyBinding EVA_Pack_up = new KeyBinding(KeyCode.LeftShift);
    public static KeyBinding EVA_Pack_down = new KeyBinding(KeyCode.LeftControl);
    public static KeyBinding EVA_Jump = new KeyBinding(KeyCode.Space);
    public static KeyBinding EVA_Use = new KeyBinding(KeyCode.F);
}
