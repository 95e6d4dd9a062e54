// The host example: does the host's part (the game folder, loading the plug-in the way BepInEx
// does, starting a world as a listen host), then reads commands from standard input, one a line,
// runs frames for each, and prints what the player would see. The game itself is the stand-ins'.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldgate;

/// <summary>
/// Runs a scripted session against the plug-in from standard input. Main creates the game folder,
/// puts the plug-in on a manager object that survives scene loads, routes centre messages and
/// console output to standard output, starts the world, and then hands each line's words to Run,
/// which dispatches on the first word. Almost every action ends with Frames, one second of frames,
/// so its effects have settled before anything is printed. Screen, press and type all read the open
/// menu through MenuItems, which flattens the menu's object tree into Items whose order and
/// per-name indexes are how buttons and boxes are addressed. Any exception a command throws,
/// including the usage errors from Need and Portal, is caught in Main and printed, and the loop
/// goes on.
/// </summary>
static class Program
{
    /// <summary>
    /// The conventions here are those of Split, where a quoted part is one word, and of Spot, where
    /// x and z are parsed with the invariant culture, so the decimal separator is always a dot.
    /// </summary>
    const string Help = @"Commands (names with spaces in ""quotes""; x z are metres on the ground):
  build <name> <x> <z>        build a portal piece with that name
  vanilla <name> <x> <z>      build the game's own portal with that name
  ward <x> <z> [mine]         place a ward: someone else's, or with ""mine"" the player's own
  walk <x> <z>                walk the player there
  use [portal]                interact with a portal (the nearest, or by name): opens its menu
  screen                      print the open menu's labels, boxes <...> and buttons [name n],
                              marked off when they can't be pressed; and the dive overlay
  press <button> [n]          press the menu button [button n] (n counts from 0; default 0)
  type name|search <text>     type into the menu's name box or search box
  key <KeyCode>               press a key, e.g. Return, Escape, DownArrow
  enter [portal]              step into a portal (the nearest, or by name)
  hover [portal]              print a portal's hover text
  state [portal]              print a portal's state: tag, target, effect, vortex, mist, sounds
  where                       print where the player and the camera are
  wait <seconds>              let time pass
  cmd <console command>       run a console command, e.g. cmd wg_list
  join <name> <x> <z>         another player joins there
  move <name> <x> <z>         move that other player
  follower                    give the player a tamed follower
  ore                         give the player a restricted item (ore)
  lang <language>             switch the game's language, e.g. lang German
  help                        this list
  quit                        leave
Each action is followed by one second of frames.";

    // The id of a player who never comes here, the builder of "someone else's" ward.
    const long Stranger = 424242L;

    /// <summary>
    /// Overlay looks for the dive effect among this object's children, so the reference is kept
    /// after Main.
    /// </summary>
    static GameObject manager;
    /// <summary>
    /// Other players, keyed by the name given to join, compared case-sensitively; joining again
    /// under the same name replaces the entry.
    /// </summary>
    static readonly Dictionary<string, Player> others = new Dictionary<string, Player>();

    /// <summary>
    /// args[0], when given, is the game folder; a relative path resolves against the working
    /// directory.
    /// </summary>
    static void Main(string[] args)
    {
        // The game folder: where BepInEx keeps config and cache.
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Directory.CreateDirectory(game);
        Paths.SetGameFolder(game);
        Out("game folder: " + game);

        // Loaded as BepInEx does: one manager object that outlives scene loads, the plug-in on it.
        manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // The plug-in component lives on the manager object, so it survives scene loads with it.
        manager.AddComponent<Plugin>();

        // The world, as a listen host, with the local player at the origin.
        MessageHud.Shown += m => Out("[centre] " + m);
        // Both hooks are attached before the world starts, so messages printed during start-up are
        // shown too.
        global::Console.Printed += m => Out("[console] " + m);
        GameWorld.Start();
        // One second of frames lets the world settle before the first command is read.
        Loop.Seconds(1f);
        Out("world started; type help for the commands");

        // Typed commands follow a prompt; piped ones are echoed after it.
        bool echo = System.Console.IsInputRedirected;
        // Ends at end of input, where ReadLine gives null, or on quit or exit.
        while (true)
        {
            if (!echo) System.Console.Write("> ");
            string line = System.Console.ReadLine();
            if (line == null) break;
            line = line.Trim();
            // Lines starting with # are skipped, so a piped script can carry its own comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (echo) Out("> " + line);
            // There is always at least one word here because the trimmed line is not empty; a line
            // of only "" gives one empty word, which then falls through to unknown command.
            List<string> a = Split(line);
            string verb = a[0].ToLowerInvariant();
            if (verb == "quit" || verb == "exit") break;
            try
            {
                // Parse failures such as int.Parse or float.Parse on a bad number surface here as
                // an error line and do not end the session.
                Run(verb, a, line);
            }
            catch (System.Exception e)
            {
                Out("error: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The raw line is passed as well because type and cmd take their text from it, keeping its
    /// spacing, rather than from the split words.
    /// </summary>
    static void Run(string verb, List<string> a, string line)
    {
        // Used by walk, use, enter and follower; the other commands do not depend on it.
        Player me = Player.m_localPlayer;
        switch (verb)
        {
            case "help":
                Out(Help);
                return;
            case "build":
            case "vanilla":
            {
                Need(a, 4, verb + " <name> <x> <z>");
                string prefab = verb == "build" ? HousingPiece.PrefabName : "portal_wood";
                GameObject go = GameWorld.Build(prefab, Spot(a[2], a[3]), Quaternion.identity);
                TeleportWorld tw = go.GetComponent<TeleportWorld>();
                // The text given here is the name that Portal later matches, ignoring case.
                tw.SetText(a[1]);
                Frames();
                Out($"built {prefab} \"{tw.GetText()}\" at {Show(go.transform.position)}");
                return;
            }
            case "ward":
            {
                Need(a, 3, "ward <x> <z> [mine]");
                // Only a fourth word of "mine", in any case, makes the ward the player's; any
                // other fourth word gives someone else's ward.
                bool mine = a.Count > 3 && a[3].ToLowerInvariant() == "mine";
                // Someone else's ward is credited to a player who is not here.
                GameObject ward = GameWorld.Build("guard_stone", Spot(a[1], a[2]), Quaternion.identity, mine ? 0L : Stranger);
                Frames();
                Out($"ward at {Show(ward.transform.position)}, " + (mine ? "the player's own" : "someone else's"));
                return;
            }
            case "walk":
                Need(a, 3, "walk <x> <z>");
                Walk(me, Spot(a[1], a[2]));
                Out("player at " + Show(me.transform.position));
                return;
            case "use":
            {
                TeleportWorld tw = Portal(a, 1);
                tw.Interact(me, false);
                Frames();
                return;
            }
            case "screen":
                Screen();
                return;
            case "press":
            {
                Need(a, 2, "press <button> [n]");
                // n counts only buttons with this exact name, so press Rename 1 is the second
                // button named Rename in tree order.
                int n = a.Count > 2 ? int.Parse(a[2]) : 0;
                List<Item> items = MenuItems();
                // Matches the object name case-sensitively, as Screen prints it; Index is assigned
                // in the same tree order, so Skip(n) lands on the item that Screen shows as [name
                // n].
                Item it = items.Where(i => i.Button != null && i.Button.name == a[1]).Skip(n).FirstOrDefault();
                if (it == null) { Out($"no button {a[1]} {n} on the screen"); return; }
                // Pressable is false when the button itself is not interactable or a
                // non-interactable CanvasGroup sits above it.
                if (!it.Pressable) { Out($"{a[1]} {n} can't be pressed now"); return; }
                it.Button.onClick.Invoke();
                Frames();
                return;
            }
            case "type":
            {
                Need(a, 2, "type name|search <text>");
                string which = a[1].ToLowerInvariant();
                // The text is the rest of the line after the box's name, as typed.
                string text = line.Substring(line.IndexOf(a[1], line.IndexOf(' ')) + a[1].Length).Trim();
                // For example, with type search "my hall", the first space ends the verb, the box
                // word is found after it, the rest is trimmed to "my hall" with its quotes, and
                // one surrounding pair of quotes is removed here.
                if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
                // The menu builds the name box first, then the search box.
                List<TMP_InputField> boxes = MenuItems().Where(i => i.Field != null).Select(i => i.Field).ToList();
                // Index 0 is the first input field in tree order and index 1 the second, following
                // the order noted above.
                int k = which == "name" ? 0 : which == "search" ? 1 : -1;
                if (k < 0 || k >= boxes.Count) { Out("no " + which + " box on the screen"); return; }
                // Every box is deactivated before one is activated, so only the chosen box has
                // focus, as Return in the search box depends on.
                foreach (TMP_InputField f in boxes) f.DeactivateInputField();
                boxes[k].ActivateInputField();
                boxes[k].text = text;
                Frames();
                Out($"{which} box: \"{boxes[k].text}\"" + (k == 0 ? " (press RENAME to keep it)" : " (key Return picks the top row)"));
                return;
            }
            case "key":
                Need(a, 2, "key <KeyCode>");
                // Parsing ignores case, so key return works as well as key Return.
                if (!System.Enum.TryParse(a[1], true, out KeyCode key)) { Out("no key " + a[1] + "; a KeyCode name, e.g. Return"); return; }
                ZInput.Press(key);
                Frames();
                return;
            case "enter":
                Enter(me, Portal(a, 1));
                return;
            case "hover":
                Out(Portal(a, 1).GetHoverText());
                return;
            case "state":
                State(Portal(a, 1));
                return;
            case "where":
                Where(me);
                return;
            case "wait":
                Need(a, 2, "wait <seconds>");
                // The time is passed straight to Loop.Seconds, with no extra second of frames
                // after it.
                Loop.Seconds(float.Parse(a[1], CultureInfo.InvariantCulture));
                return;
            case "cmd":
                Need(a, 2, "cmd <console command>");
                // Everything after the first space goes to the console unchanged, quotes included.
                global::Console.instance.TryRunCommand(line.Substring(line.IndexOf(' ') + 1).Trim());
                Frames();
                return;
            case "join":
            {
                Need(a, 4, "join <name> <x> <z>");
                others[a[1]] = GameWorld.Join(a[1], Spot(a[2], a[3]));
                Frames();
                Out($"{a[1]} joined at {Show(others[a[1]].transform.position)}");
                return;
            }
            case "move":
            {
                Need(a, 4, "move <name> <x> <z>");
                // The null test also catches a player object destroyed since joining, because
                // Unity objects compare equal to null once destroyed.
                if (!others.TryGetValue(a[1], out Player p) || p == null) { Out("nobody called " + a[1] + " has joined"); return; }
                // Where the other player's own game puts them; the host sees it on the next frame.
                p.transform.position = Spot(a[2], a[3]);
                Frames();
                Out($"{a[1]} now at {Show(p.transform.position)}");
                return;
            }
            case "follower":
            {
                // The follower appears 1.5 m to the player's right.
                Character c = GameWorld.AddFollower(me.transform.position + me.transform.right * 1.5f);
                Frames();
                Out($"a tamed {c.name} follows the player, at {Show(c.transform.position)}");
                return;
            }
            case "ore":
                GameWorld.GiveItem("CopperOre");
                Frames();
                Out("the player carries CopperOre");
                return;
            case "lang":
                Need(a, 2, "lang <language>");
                Localization.instance.SetLanguage(a[1]);
                Frames();
                Out("language: " + Localization.instance.GetSelectedLanguage());
                return;
            default:
                Out("unknown command " + verb + "; type help");
                return;
        }
    }

    // ------------------------------------------------------------------ walking and travel

    static void Walk(Player me, Vector3 to, float cap = 120f)
    {
        // Runs frames until the walk ends or cap seconds of frame time have passed; a walk still
        // under way at the cap is cancelled by walking to the current position.
        me.WalkTo(to);
        // The time is counted as steps of Loop.FrameTime rather than read from a clock, so the cap
        // bounds the number of frames.
        for (float t = 0f; t < cap && me.IsWalking(); t += Loop.FrameTime) Loop.Step();
        if (me.IsWalking()) me.WalkTo(me.transform.position);
        Frames();
    }

    // Walks onto the portal, so its own trigger starts the jump, then waits for the jump to end.
    static void Enter(Player me, TeleportWorld tw)
    {
        string from = tw.GetText();
        me.WalkTo(tw.transform.position);
        // jumped turns true on the first teleporting frame. The loop then ends on the first frame
        // after teleporting stops, or after 120 s in all, or once 8 s have passed with the player
        // neither walking nor teleporting before any jump.
        bool jumped = false;
        float t = 0f, still = 0f;
        // A jump may wait a moment for the server's check; 8 s standing in it with none is none.
        while (t < 120f && still < 8f)
        {
            Loop.Step();
            t += Loop.FrameTime;
            // still grows only before a jump and only while not walking, so the walk to the portal
            // does not use up the 8 s.
            if (me.IsTeleporting()) jumped = true;
            else if (jumped) break;
            else if (!me.IsWalking()) still += Loop.FrameTime;
            // What the screen shows while the jump is under way, twice a second.
            if (jumped && Time.frameCount % 15 == 0)
                Out($"  {t:0.0} s: camera at {Show(Camera.main.transform.position)}, field of view {Camera.main.fieldOfView:0}, {Overlay()}");
        }
        Frames();
        if (!jumped)
        {
            Out($"stood in \"{from}\"; no jump happened");
            return;
        }
        // The portal nearest the player after landing is taken as the destination; it is null, and
        // prints as empty, when no portal exists.
        TeleportWorld at = Nearest(me.transform.position);
        Out($"jumped from \"{from}\" in {t:0.0} s; player at {Show(me.transform.position)}, beside \"{at?.GetText()}\"");
    }

    // ------------------------------------------------------------------ the screen

    sealed class Item
    {
        /// <summary>
        /// An Item is a button, with Button, Index, Pressable and the joined text of its labels; or
        /// an input field, with Field; or a plain label, with Text only. Row is the nearest
        /// enclosing object named Row or Person, and null outside a list row.
        /// </summary>
        public string Text;
        public Button Button;
        public int Index;
        public bool Pressable;
        public TMP_InputField Field;
        public GameObject Row;
    }

    /// <summary>
    /// FindObjectsByType skips inactive objects, so a menu canvas that is deactivated counts as no
    /// menu open; the result is null then.
    /// </summary>
    static Canvas MenuCanvas() =>
        UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.gameObject.name == "WorldgateMenu");

    // Every visible label, box and button of the open menu, in the order of its tree.
    static List<Item> MenuItems()
    {
        List<Item> items = new List<Item>();
        Canvas canvas = MenuCanvas();
        // The walk starts with groups allowing interaction, no row and no button; seen is shared
        // by the whole walk so indexes run across the menu.
        if (canvas != null) Walk(canvas.transform, true, null, null, items, new Dictionary<string, int>());
        return items;
    }

    /// <summary>
    /// A recursive walk in which groupsLet, row and button flow down to children, while items and
    /// seen are shared by every call.
    /// </summary>
    static void Walk(Transform t, bool groupsLet, GameObject row, Item button, List<Item> items, Dictionary<string, int> seen)
    {
        // An inactive object's children are never reached, so a hidden part of the menu adds
        // nothing and takes no index.
        if (!t.gameObject.activeSelf) return;
        CanvasGroup g = t.GetComponent<CanvasGroup>();
        // Once a CanvasGroup blocks interaction, every button below it is marked not pressable.
        if (g != null && !g.interactable) groupsLet = false;
        if (t.name == "Row" || t.name == "Person") row = t.gameObject;
        TMP_InputField field = t.GetComponent<TMP_InputField>();
        if (field != null)
        {
            items.Add(new Item { Field = field, Row = row });
            // Children of an input field are not walked, so its placeholder and text show only
            // inside the box's own entry and not as labels.
            return;
        }
        Button b = t.GetComponent<Button>();
        if (b != null)
        {
            // A name not seen yet gives n = 0, so the first button of each name has Index 0.
            seen.TryGetValue(t.name, out int n);
            seen[t.name] = n + 1;
            button = new Item { Button = b, Index = n, Pressable = b.interactable && groupsLet, Row = row, Text = "" };
            items.Add(button);
        }
        // A button's own labels are shown with it.
        TMP_Text label = t.GetComponent<TMP_Text>();
        if (label != null && label.enabled && !string.IsNullOrEmpty(label.text))
        {
            // Labels inside a button, at any depth, are joined onto that button's text, each with
            // a leading space.
            if (button != null) button.Text += " " + label.text;
            else items.Add(new Item { Text = label.text, Row = row });
        }
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), groupsLet, row, button, items, seen);
    }

    static void Screen()
    {
        List<Item> items = MenuItems();
        // MenuItems already returned an empty list in this case; the canvas is looked up again
        // only to choose the message.
        if (MenuCanvas() == null) Out("no menu open");
        else
        {
            Out("menu:");
            StringBuilder sb = new StringBuilder();
            GameObject row = null;
            foreach (Item i in items)
            {
                // The items of one list row share a line.
                if (i.Row == null || i.Row != row)
                {
                    // A new line starts at each item outside a row and wherever the row changes;
                    // items of one row are gathered after a "| " and printed together.
                    if (sb.Length > 0) Out("  " + sb.ToString().TrimEnd());
                    sb.Clear();
                    if (i.Row != null) sb.Append("| ");
                }
                row = i.Row;
                // Buttons print as [name index] with " off" when not pressable, followed by their
                // label text. Boxes print as <text>, or as <(placeholder)> when empty, with a
                // trailing | while focused. Labels print with line breaks shown as " / ".
                if (i.Button != null) sb.Append($"[{i.Button.name} {i.Index}{(i.Pressable ? "" : " off")}]{i.Text}  ");
                else if (i.Field != null) sb.Append($"<{(i.Field.text.Length > 0 ? i.Field.text : "(" + (i.Field.placeholder as TMP_Text)?.text + ")")}{(i.Field.isFocused ? "|" : "")}> ");
                else sb.Append(i.Text.Replace("\n", " / ") + "  ");
            }
            // The last line gathered is printed here, since the loop prints a line only when the
            // next one starts.
            if (sb.Length > 0) Out("  " + sb.ToString().TrimEnd());
        }
        Out("dive overlay: " + Overlay());
    }

    // The dive's overlay: a whole-screen wash and a ring of streaks on its own canvas, under the
    // plug-in's manager object; and the game's loading screen.
    static string Overlay()
    {
        // Transform.Find looks only at direct children, so the effect must be an immediate child
        // of the manager object.
        Transform fx = manager.transform.Find("WorldgateDiveFx");
        Image wash = fx == null ? null : fx.Find("Wash")?.GetComponent<Image>();
        // Inactive objects are searched too, so only an enabled Image named S counts as shown.
        int streaks = fx == null ? 0 : fx.GetComponentsInChildren<Image>(true).Count(i => i.name == "S" && i.enabled);
        // The wash reads as 0 when it is missing or disabled; the loading screen reads as 0 when
        // there is no HUD.
        return $"wash {(wash != null && wash.enabled ? wash.color.a : 0f):0.00}, streaks shown {streaks}, loading screen {LoadingAlpha():0.00}";
    }

    // ------------------------------------------------------------------ portals

    static TeleportWorld[] Portals() =>
        UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None);

    /// <summary>
    /// Nearest by squared distance, and null when no portal exists.
    /// </summary>
    static TeleportWorld Nearest(Vector3 at) =>
        Portals().OrderBy(p => (p.transform.position - at).sqrMagnitude).FirstOrDefault();

    // The portal named in the command, or the nearest one to the player.
    static TeleportWorld Portal(List<string> a, int at)
    {
        // A name is matched ignoring case; when two portals share a name, the first one found is
        // used, and FindObjectsSortMode.None leaves that order unspecified.
        TeleportWorld tw = a.Count > at
            ? Portals().FirstOrDefault(p => string.Equals(p.GetText(), a[at], System.StringComparison.OrdinalIgnoreCase))
            : Nearest(Player.m_localPlayer.transform.position);
        if (tw == null) throw new System.Exception(a.Count > at ? "no portal named " + a[at] : "no portal built");
        return tw;
    }

    static void State(TeleportWorld tw)
    {
        // The target comes from the portal's ZDO connection of the Portal type. It is shown as a
        // name and position when the connected object is loaded, and as the raw id otherwise.
        ZDO zdo = tw.GetComponent<ZNetView>().GetZDO();
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        ZDO to = target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
        TeleportWorld far = to == null ? null : ZNetScene.instance.FindInstance(to)?.GetComponent<TeleportWorld>();
        Out($"\"{tw.GetText()}\" ({tw.name}) at {Show(tw.transform.position)}");
        Out("  target: " + (target.IsNone() ? "none" : far != null ? $"\"{far.GetText()}\" at {Show(far.transform.position)}" : target.ToString()));
        // Whether the portal's effect is open: the game keeps it in the effect's own private flag.
        EffectFade fade = tw.GetComponentInChildren<EffectFade>(true);
        // m_active is private, so it is read by reflection; "?" is printed when there is no
        // EffectFade or no such field.
        object open = fade == null ? null : typeof(EffectFade).GetField("m_active", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(fade);
        Out("  effect open: " + (open ?? "?"));
        // The path is relative to the portal and reaches through _target_found_red, and the vortex
        // is reported only when its material is found.
        Transform v = tw.transform.Find("_target_found_red/WG_Vortex");
        Material m = v == null ? null : v.GetComponent<Renderer>()?.sharedMaterial;
        // Each listed property prints as its float value, or as "-" when the material lacks it.
        if (m != null)
            Out("  vortex: " + string.Join(", ", new[] { "_Phase", "_Alive", "_Night", "_Window" }
                .Select(p => p + " " + (m.HasProperty(p) ? m.GetFloat(p).ToString("0.00", CultureInfo.InvariantCulture) : "-"))));
        // Only particle systems whose names start with WG_Mist are listed, inactive ones included.
        foreach (ParticleSystem ps in tw.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("WG_Mist")))
            Out($"  {ps.name}: rate {ps.emission.rateOverTime.constant:0.00}/s, playing {ps.isPlaying}, particles {ps.particleCount}");
        // Every audio source under the portal is listed, inactive ones included.
        foreach (AudioSource s in tw.GetComponentsInChildren<AudioSource>(true))
            Out($"  sound {s.name}: {(s.clip == null ? "no clip" : s.clip.name)}, volume {s.volume:0.00}" +
                $"{(s.mute ? " muted" : "")}, {(s.isPlaying ? "playing" : "stopped")}");
    }

    static void Where(Player me)
    {
        Out($"player at {Show(me.transform.position)}{(me.IsTeleporting() ? ", teleporting" : "")}");
        Camera cam = Camera.main;
        // Nothing is printed for the camera when there is no main camera.
        if (cam != null) Out($"camera at {Show(cam.transform.position)}, looking {Show(cam.transform.forward)}, field of view {cam.fieldOfView:0.0}");
        Out($"loading screen {LoadingAlpha():0.00}");
        TeleportWorld near = Nearest(me.transform.position);
        if (near != null) Out($"nearest portal \"{near.GetText()}\", {Vector3.Distance(near.transform.position, me.transform.position):0.0} m");
    }

    /// <summary>
    /// Reads as 0 when there is no HUD or it has no loading screen.
    /// </summary>
    static float LoadingAlpha() => Hud.instance != null && Hud.instance.m_loadingScreen != null ? Hud.instance.m_loadingScreen.alpha : 0f;

    // ------------------------------------------------------------------ helpers

    static void Frames() => Loop.Seconds(1f);

    /// <summary>
    /// y is always 0, and a bad number throws FormatException, which Main prints.
    /// </summary>
    static Vector3 Spot(string x, string z) =>
        new Vector3(float.Parse(x, CultureInfo.InvariantCulture), 0f, float.Parse(z, CultureInfo.InvariantCulture));

    /// <summary>
    /// One decimal with the invariant culture, for example (3.0, 0.0, -12.5).
    /// </summary>
    static string Show(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

    /// <summary>
    /// n counts the verb too, so build, which needs a name and two coordinates, asks for 4 words.
    /// </summary>
    static void Need(List<string> a, int n, string usage)
    {
        if (a.Count < n) throw new System.Exception("usage: " + usage);
    }

    // Words split on spaces; a "quoted part" is one word.
    static List<string> Split(string line)
    {
        // For example, build "Old Mill" 3 4 gives build, Old Mill, 3 and 4. Runs of spaces make no
        // empty words, "" makes one empty word, and an unclosed quote runs to the end of the line.
        List<string> words = new List<string>();
        StringBuilder w = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == ' ' && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; }
            else { w.Append(c); any = true; }
        }
        if (any) words.Add(w.ToString());
        return words;
    }

    static void Out(string s) => System.Console.WriteLine(s);
}
