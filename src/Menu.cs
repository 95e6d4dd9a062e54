/*
 * Runs a hand-drawn portal picker on its own overlay canvas. Open builds the UI once per language,
 * resets the state for this opening, draws a first Refill and asks the server for the list. OnList
 * parses the answer into entries and the roster and calls Refill again; Refill filters, sorts and
 * rebuilds the rows, the destination line and the access band. Update and LateUpdate drive each
 * frame from the unscaled clock: input, the debounced search refill, the three-second no-answer
 * check, the layout animation and the timed close that ends by deactivating the root. Picks,
 * unlinks and sharing changes go out as routed RPCs, and coroutines ask for the list again so the
 * screen catches the server's update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Worldgate
{
    /// <summary>
    /// The portal choosing menu. It shows a name box for the source portal, the current
    /// destination, the access band, a search box, a distance/name/recent sort and the list of
    /// the other portals; hovering one highlights it, its button links it.
    ///
    /// The dialog is drawn by hand: every element is a plain fill with a line of its own, and the
    /// name box is a clone of the game's own input field. If it cannot be built, Open returns
    /// false and the vanilla name box takes over.
    /// </summary>
    public class Menu : MonoBehaviour
    {
        // Colours: dark near-black base; a warm bone white for text; cold steel blue for the
        // accent: bars, underlines, buttons, the badge, the headings.
        static readonly Color Panel = new Color(0.03f, 0.045f, 0.065f, 0.95f);
        static readonly Color Warm = new Color(0.95f, 0.93f, 0.86f, 1f);
        /// <summary>
        /// Dim is Warm at 72% alpha. Several places build further faded copies of Warm inline, for
        /// example 0.45 for an empty destination and 0.5 for unnamed rows and placeholders.
        /// </summary>
        static readonly Color Dim = new Color(0.95f, 0.93f, 0.86f, 0.72f);
        /// <summary>
        /// Accent is often rebuilt with its own alpha, including 0, so an element can start
        /// invisible and be faded in by a Tint or an effect.
        /// </summary>
        static readonly Color Accent = new Color(0.30f, 0.82f, 0.94f, 1f);
        static readonly Color AccentBright = new Color(0.57f, 0.93f, 0.96f, 1f);
        static readonly Color AccentLine = new Color(0.30f, 0.82f, 0.94f, 0.24f);
        /// <summary>
        /// HoverFx lerps a button's face from ButtonBack toward ButtonHover by its hover amount.
        /// Primary buttons use PrimaryBack toward ActiveBack instead.
        /// </summary>
        static readonly Color ButtonBack = new Color(0.05f, 0.115f, 0.185f, 0.96f);
        static readonly Color ButtonHover = new Color(0.09f, 0.235f, 0.365f, 1f);
        static readonly Color PrimaryBack = new Color(0.03f, 0.06f, 0.09f, 0.9f);
        static readonly Color ActiveBack = new Color(0.05f, 0.17f, 0.27f, 1f);
        static readonly Color FieldBack = new Color(0.04f, 0.085f, 0.13f, 1f);
        // Rows: near-transparent at rest with a blue-white wash on hover, so the panel and the dim
        // behind it show through.
        static readonly Color RowRest = new Color(0.55f, 0.75f, 1f, 0.04f);
        /// <summary>
        /// RowFx multiplies this alpha by the UI hover setting. At a setting of 0.5 the hover wash
        /// is 0.05 alpha.
        /// </summary>
        static readonly Color RowHover = new Color(0.30f, 0.82f, 0.94f, 0.10f);
        /// <summary>
        /// The resting tint of the row this portal currently links to; other rows rest at RowRest.
        /// </summary>
        static readonly Color RowChosen = new Color(0.30f, 0.82f, 0.94f, 0.07f);

        /// <summary>
        /// The pad's Y button steps through these in declaration order and wraps, so Distance,
        /// Name, Recent, Distance.
        /// </summary>
        enum SortBy { Distance, Name, Recent }

        /// <summary>
        /// One portal as read from the server. The list is replaced wholesale whenever it changes,
        /// so row callbacks capture plain values (position, id) rather than entries.
        /// </summary>
        class Entry
        {
            public ZDOID Id;
            public string Name;
            /// <summary>
            /// Added to the name while the list is on screen to tell twins apart
            /// - calculated in Refill, not shipped.
            /// </summary>
            public string Suffix = "";
            public Vector3 Pos;
            public ZDOID Target;
            public string Biome;
            public Color BiomeColour;
            /// <summary>
            /// A bit set from the server. The values 1, 2, 4, 8 and 16 back the booleans below, and
            /// everything from bit 8 up is the Why code. Example: 531 (0x213) sets Manage, Everyone
            /// and CanRename, and Why is 531 &gt;&gt; 8 = 2.
            /// </summary>
            public int Flags;
            public bool Manage => (Flags & 1) != 0;
            public bool Everyone => (Flags & 2) != 0;
            public bool WardBlocked => (Flags & 4) != 0;
            public bool Legacy => (Flags & 8) != 0;
            public bool CanRename => (Flags & 16) != 0;
            public int Why => Flags >> 8;
            /// <summary>
            /// Empty when the server sent no owner name; WhyText then uses the translated builder
            /// label.
            /// </summary>
            public string OwnerName = "";
            /// <summary>
            /// (id, name) pairs. An empty id marks a share by name, which SharedWith matches by
            /// name only.
            /// </summary>
            public List<KeyValuePair<string, string>> Shares
                = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Reflection handles into the game. A missing member is tolerated: ApplyScale falls back
        /// to scale 1, Explored counts every point as explored, and TextBox returns null.
        /// </summary>
        static readonly FieldInfo LargeGuiScale = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
        static readonly MethodInfo IsExploredM =
            AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
        static readonly FieldInfo NameInput = AccessTools.Field(typeof(Minimap), "m_nameInput");

        // The people the server knows, as (id, name) pairs.
        static List<KeyValuePair<string, string>> roster = new List<KeyValuePair<string, string>>();

        // The portals, as they are received, before filtering and before refills.
        readonly List<Entry> entries = new List<Entry>();

        // What the list shows, from entries: without the source, filtered by the search, and
        // sorted.
        List<Entry> shown = new List<Entry>();
        /// <summary>
        /// Row objects, in the same order as shown for its first MaxRows entries. Pick and pad
        /// navigation rely on rows[i] drawing shown[i].
        /// </summary>
        readonly List<GameObject> rows = new List<GameObject>();

        /// <summary>
        /// Unscaled time of a pending debounced refill, or -1 for none. Typing in the search box
        /// sets it.
        /// </summary>
        float refillAt = -1f;
        /// <summary>
        /// Unscaled time the close began, or -1 while not closing. While it is set, Animate stops
        /// placing the stage and body and LateUpdate moves them instead.
        /// </summary>
        float closingAt = -1f;
        /// <summary>
        /// Text for the empty-list label while the server's protocol differs.
        /// </summary>
        string serverNote = "";

        // The portals this player has favourited; rebuilt with the list, drawn as a small mark.
        HashSet<ZDOID> favs = new HashSet<ZDOID>();

        // When the destination above changed, so it can fade in rather than snap; -1 when there is
        // nothing to show.
        float destAt = -1f;

        /// <summary>
        /// Last GUI scale applied to the canvas. -1 makes the first ApplyScale after a build always
        /// set the reference resolution.
        /// </summary>
        float guiScale = -1f;
        /// <summary>
        /// The animated panel height. Animate eases it toward TargetPanelH every frame.
        /// </summary>
        float panelH = 600f;

        // -10 rather than 0: the panel punch reads `t < 1f`, and 0 would play it on every open.
        float punchAt = -10f;

        /// <summary>
        /// Filled only when there is no frame. Animate scales each one horizontally from 0 to 1
        /// over 0.4 s after opening.
        /// </summary>
        readonly List<RectTransform> rails = new List<RectTransform>();

        /// <summary>
        /// All sizes are in reference-canvas units. FrameW is the width the frame is built at,
        /// wider than the panel it surrounds.
        /// </summary>
        private const float PanelW = 1240f;
        private const float Pad = 40f;
        private const float FrameW = 1500f;

        /// <summary>
        /// Column x offsets inside a row. The distance label is right-aligned in a box from ColDist
        /// that is ColStar - ColDist - 8 = 130 units wide, so it ends just before the star.
        /// </summary>
        private const float ColBiome = 520f;
        private const float ColDist = 750f;
        private const float ColStar = 888f;
        private const float ColMap = 930f;
        private const float ColAct = 1018f;
        /// <summary>
        /// Distance from the panel's top to the top of the list. The panel, the view and the empty
        /// label are all sized from it.
        /// </summary>
        private const float ListY = 334f;
        /// <summary>
        /// RowH + RowGap = 56 is the pitch used wherever rows are placed, sized or scrolled.
        /// </summary>
        private const float RowH = 52f;
        private const float RowGap = 4f;
        private const float Foot = 30f;
        /// <summary>
        /// MinRows and MaxVisibleRows are equal, so every clamp between them gives 6.
        /// </summary>
        private const int MinRows = 6;
        private const int MaxVisibleRows = 6;
        /// <summary>
        /// Cap on rows built. Entries past it are still counted and sorted but not drawn, and the
        /// count label names the cap.
        /// </summary>
        private const int MaxRows = 200;
        private const float MaxPanelH = 700f;

        /// <summary>
        /// The single instance, set in Awake. Every static entry point goes through it and does
        /// nothing while it is null.
        /// </summary>
        private static Menu inst;
        /// <summary>
        /// open runs from Open until LateUpdate finishes a close. closing is set by Escape, B, the
        /// CLOSE button or the map button, and is completed in LateUpdate.
        /// </summary>
        private bool open;
        private bool closing;
        /// <summary>
        /// Set once three seconds pass after Open without a list.
        /// </summary>
        private bool noAnswer;
        /// <summary>
        /// Set by a list with another protocol. It empties the list and blocks picks, unlinks and
        /// sharing changes until a matching list arrives.
        /// </summary>
        private bool mismatch;
        private bool built;
        /// <summary>
        /// Set once any list has arrived since Open, a mismatched one included.
        /// </summary>
        private bool listed;
        private bool dropOpen;
        /// <summary>
        /// Rows stagger in only on the first non-empty fill after Open; Refill clears this
        /// afterwards.
        /// </summary>
        private bool animateRows;
        /// <summary>
        /// Set by the arrow keys. It shows the focus ring without a pad and lets Enter pick the
        /// focused row.
        /// </summary>
        private bool keyNav;
        private SortBy sortBy = SortBy.Distance;
        /// <summary>
        /// The language the UI was built in. Open rebuilds when Tr.Language no longer matches.
        /// </summary>
        private string builtIn;
        private UnityEngine.UI.ScrollRect listScroll;
        private CanvasScaler scaler;
        private TextMeshProUGUI hintText;
        /// <summary>
        /// Index of the focused row, within shown and rows.
        /// </summary>
        private int pad;
        /// <summary>
        /// Unscaled time of the next auto-repeat step while a direction is held.
        /// </summary>
        private float padNext;
        /// <summary>
        /// Unscaled time of the last Open, the zero for every entrance animation.
        /// </summary>
        private float shownAt;
        /// <summary>
        /// Unscaled time the share list opened, for its fade and drop.
        /// </summary>
        private float dropAt;
        /// <summary>
        /// Real time of the last Open, used for the three-second timeout and the 0.3 s pad grace
        /// period.
        /// </summary>
        private float openedAt;
        private Image pickFlash;
        /// <summary>
        /// The portal being edited and its id. Entries are matched against sourceId to find this
        /// portal's own record.
        /// </summary>
        private TeleportWorld source;
        private ZDOID sourceId;
        private GameObject root;
        private CanvasGroup fade;
        private RectTransform stage;
        private RectTransform panelRt;
        private RectTransform view;
        private RectTransform titleGlow;
        private FrameFx frame;
        private CanvasGroup body;
        /// <summary>
        /// After a pick, input and interaction stay blocked until holdFor seconds have passed since
        /// pickedAt.
        /// </summary>
        private bool picked;
        private float pickedAt;
        private float holdFor;
        private TMP_InputField nameField;
        private TMP_InputField searchField;
        private TextMeshProUGUI destination;
        private TextMeshProUGUI count;
        private TextMeshProUGUI empty;
        private TextMeshProUGUI title;
        private TextMeshProUGUI searchTag;
        private Image sortDistanceLine;
        private Image sortNameLine;
        private TextMeshProUGUI sortDistanceText;
        private TextMeshProUGUI sortNameText;
        private Button disconnect;
        private Button rename;
        private Button backBtn;
        private Button defaultBtn;
        private TextMeshProUGUI defaultText;
        /// <summary>
        /// The entry the BACK button picks, chosen in Refill; None when there is none.
        /// </summary>
        private ZDOID backId = ZDOID.None;
        private bool padHeldAtOpen;
        private Image sortRecentLine;
        private TextMeshProUGUI sortRecentText;
        private RectTransform content;
        private TextMeshProUGUI accessText;
        private TextMeshProUGUI everyoneText;
        private TextMeshProUGUI wardText;
        private GameObject everyoneBtn;
        private GameObject wardBtn;
        private GameObject shareBtn;
        private GameObject keepBtn;
        private GameObject privateBtn;
        private GameObject dropdown;
        private GameObject dropCatcher;
        private CanvasGroup dropGroup;
        private RectTransform dropContent;
        private RectTransform dropRect;
        private RectTransform dropView;
        /// <summary>
        /// The toggle states at the previous refill. haveToggleState is false until one has been
        /// recorded, so the first band drawn after Open does not pulse.
        /// </summary>
        private bool lastEveryone;
        private bool lastWardBlocked;
        private bool haveToggleState;

        // Where the share list sits below the access band.
        private const float DropY = -242f;

        /// <summary>
        /// Id just picked. The next row drawn as linked with this id flashes once and clears it.
        /// </summary>
        private ZDOID flashTarget = ZDOID.None;
        /// <summary>
        /// Created on the first rename and reused afterwards.
        /// </summary>
        private Sweep nameGlint;

        // Ease-out by a cube; the caller picks the duration and what moves.
        static float Ease(float t)
        {
            // The clamp lets callers pass negative times for delays and values past 1 for finished
            // moves. Ease(0.5) = 1 - 0.125 = 0.875, and Ease(-0.3) = 0.
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        /// <summary>
        /// Stays true through the close animation, until LateUpdate ends it.
        /// </summary>
        public static bool IsOpen => inst != null && inst.open;

        void Awake()
        {
            // Takes the place of any earlier instance, so the newest component serves the static
            // calls.
            inst = this;
        }

        /// <summary>Open the menu for a portal. Returns false if it could not be built.</summary>
        public static bool Open(TeleportWorld tw)
        {
            // Returns false before touching any menu state when there is no instance or the portal
            // has no valid network view.
            ZNetView nv = tw.GetComponent<ZNetView>();
            if (inst == null || nv == null || !nv.IsValid()) return false;
            // built is cleared so the TryBuild below makes a fresh root with texts in the new
            // language.
            if (inst.built && inst.builtIn != Tr.Language)
            {
                // The menu rebuilds for a new language.
                Destroy(inst.root);
                inst.root = null;
                inst.built = false;
            }
            // A failed build leaves the menu closed, and Open reports false.
            if (!inst.built && !inst.TryBuild()) return false;
            ArrivalLock.Release(tw);
            inst.source = tw;
            inst.sourceId = nv.GetZDO().m_uid;
            // The previous portal's list is dropped, so the first Refill shows the asking text
            // until OnList answers.
            inst.entries.Clear();
            inst.noAnswer = false;
            inst.listed = false;
            inst.dropOpen = false;
            inst.animateRows = true;
            inst.keyNav = false;
            inst.pad = 0;
            // The first band drawn for this portal records the toggle states without pulsing them.
            inst.haveToggleState = false;
            // A stick still held from before the menu opened is not taken as a press.
            inst.padHeldAtOpen = true;
            if (inst.nameField != null)
                // Markup stripped for the edit.
                inst.nameField.text = (tw.GetText() ?? "").RemoveRichTextTags();
            // The search filter does not carry over from the previous opening.
            if (inst.searchField != null) inst.searchField.text = "";
            inst.root.SetActive(true);
            // Update raises the fade back to 1 over 0.14 s. The body also stays hidden while the
            // frame opens, when there is a frame and animations are on.
            inst.fade.alpha = 0f;
            inst.body.alpha = inst.frame != null && Plugin.Animate ? 0f : 1f;
            inst.picked = false;
            inst.closingAt = -1f;
            inst.frame?.Open();
            // Input is enabled for the whole canvas. LateUpdate switches interactable off during a
            // pick hold or a close.
            inst.fade.interactable = inst.fade.blocksRaycasts = true;
            inst.open = true;
            inst.closing = false;
            // The timeout runs on real time; the animations run on unscaled game time.
            inst.openedAt = Time.realtimeSinceStartup;
            inst.shownAt = Time.unscaledTime;
            // The panel starts every opening at MinPanelH (700) and then eases toward the target
            // height.
            inst.panelH = MinPanelH();
            inst.destAt = -1f;
            // Drawn before the request goes out, so the screen shows the asking text while the
            // answer is pending.
            inst.Refill();
            // The answer arrives in OnList.
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.RequestList);
            return true;
        }

        /// <summary>
        /// Whether a routed RPC came from the world's server. On a client that is the server
        /// peer; on the server itself it is its own session.
        /// </summary>
        public static bool FromServer(long sender)
        {
            // On a host, a message from itself carries its own session id.
            if (ZNet.instance.IsServer()) return sender == ZDOMan.GetSessionID();
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // False while there is no server peer, so nothing is accepted then.
            return serverPeer != null && serverPeer.m_uid == sender;
        }

        /// <summary>
        /// The portal list, from the server: protocol and version, the entries and then the roster.
        /// </summary>
        public static void OnList(long sender, ZPackage pkg)
        {
            // Drops packages from anyone but the server, and any that arrive when no menu exists.
            if (inst == null || !FromServer(sender)) return;
            // Parsing goes into locals, so a package that fails partway changes neither the
            // entries nor the roster.
            List<Entry> parsed = new List<Entry>();
            List<KeyValuePair<string, string>> people =
                new List<KeyValuePair<string, string>>();
            try
            {
                int proto = pkg.ReadInt();
                // The version string is read in its own try. If it is missing it stays empty, and
                // the note shows "?" in its place.
                string shipped = "";
                try { shipped = pkg.ReadString(); } catch (Exception) { }
                if (proto != Net.Proto)
                {
                    // A server on another protocol: the screen stays read-only.
                    inst.mismatch = true;
                    inst.serverNote = Tr.U("proto_differs",
                        shipped.Length == 0 ? "?" : shipped, Plugin.Version);
                    Plugin.Log.LogWarning(
                        $"Portal Network: the server speaks protocol {proto} (version {shipped}), " +
                        $"this is protocol {Net.Proto} ({Plugin.Version}); the screen is " +
                        "read-only until the versions match");
                    // A mismatch counts as listed, so the empty label shows the note rather than
                    // the asking text.
                    inst.listed = true;
                    inst.entries.Clear();
                    if (inst.open) inst.Refill();
                    return;
                }
                inst.mismatch = false;
                // The record count is followed by that many byte arrays, and then by the roster.
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    // Each record comes in its own package.
                    ZPackage one = new ZPackage(pkg.ReadByteArray());
                    Entry e = new Entry { Id = one.ReadZDOID() };
                    string rawName = one.ReadString();
                    string authorId = one.ReadString();
                    e.Pos = one.ReadVector3();
                    e.Target = one.ReadZDOID();
                    e.Flags = one.ReadInt();
                    e.OwnerName = one.ReadString();
                    // Shares arrive as newline-separated lines, each "id|name" or a bare name,
                    // split at the first bar. "a1|Ann" gives ("a1", "Ann"), "Bob" gives ("",
                    // "Bob"), "x|y|z" gives ("x", "y|z"), and empty lines are skipped.
                    foreach (string line
                             in one.ReadString().Split(new[] { '\n' }))
                    {
                        if (line.Length == 0) continue;
                        int cut = line.IndexOf('|');
                        e.Shares.Add(cut < 0
                            ? new KeyValuePair<string, string>("", line)
                            : new KeyValuePair<string, string>(line.Substring(0, cut),
                                                                line.Substring(cut + 1)));
                    }
                    // The server keeps the raw name; the game's own filter runs at display,
                    // against each row's own author id.
                    e.Name = Plugin.FilterNames.Value
                        ? CensorShittyWords.FilterUGC(rawName, UGCType.Text,
                              authorId.Length == 0 ? Splatform.PlatformUserID.None : new Splatform.PlatformUserID(authorId),
                              0L) ?? ""
                        : rawName;
                    // The biome is worked out on this client from the position. Its name is
                    // localized, and its colour comes from BiomeColour.
                    Heightmap.Biome biome =
                        WorldGenerator.instance.GetBiome(e.Pos);
                    e.Biome = Localization.instance.Localize(
                        BiomeSector.GetBiomeName(biome));
                    e.BiomeColour = BiomeColour(biome);
                    parsed.Add(e);
                }
                // The roster follows the records as a count and then id/name string pairs.
                int personCount = pkg.ReadInt();
                for (int i = 0; i < personCount; i++)
                    people.Add(new KeyValuePair<string, string>(pkg.ReadString(),
                                                                 pkg.ReadString()));
            }
            catch (Exception ex)
            {
                // Any read error abandons the whole package. The message is logged, and entries,
                // roster and listed keep their earlier values.
                Plugin.Log.LogWarning($"Portal Network: portal list not readable: {ex.Message}");
                return;
            }
            inst.listed = true;
            // The roster is replaced whole, only after every record parsed.
            roster = people;
            // Net receives the (position, filtered name) pairs from every readable list, even one
            // that matches the current entries.
            Net.SetNames(parsed.Select(x => new KeyValuePair<Vector3, string>(x.Pos, x.Name)));
            // An unchanged list leaves the rows in place, so their entrance and hover animations
            // are not restarted.
            if (inst.open && Same(inst.entries, parsed))
            {
                // Nothing changed: the rows stay as they are, only an open share list is redrawn.
                if (inst.dropOpen) inst.Refill();
                return;
            }
            // The entries are replaced in the server's order; Refill then re-sorts them for
            // display.
            inst.entries.Clear();
            inst.entries.AddRange(parsed);
            if (inst.open) inst.Refill();
        }

        // Append a ` (k)` to every entry sharing a name, in distance order, so two portals called
        // 23 come out 23 (1) and 23 (2). Computed per refill: the suffix depends on the viewer's
        // distance.
        void NumberTwins(Vector3 here)
        {
            // Every suffix is cleared first, so a portal that is no longer a twin loses its
            // number.
            foreach (Entry e in entries) e.Suffix = "";
            // Names group after trimming and lower-casing, so "Home" and "home " are twins, and
            // unnamed portals group together under the empty name. Two portals named 23, at 40 m
            // and 900 m, become 23 (1) and 23 (2).
            foreach (IGrouping<string, Entry> grp in entries.GroupBy(e => e.Name.Trim().ToLowerInvariant()))
            {
                if (grp.Count() < 2) continue;
                int k = 0;
                foreach (Entry e in grp.OrderBy(t => Vector3.Distance(here, t.Pos)))
                    e.Suffix = $" ({++k})";
            }
        }

        // Whether a point has been explored on the map. If the game's method cannot be found,
        // every point counts as explored.
        static bool Explored(Vector3 p) =>
            IsExploredM == null || Minimap.instance == null || (bool)IsExploredM.Invoke(Minimap.instance, new object[] { p });

        /// <summary>
        /// Two lists match when they have the same length and the entries at each index agree in
        /// id, name, target, flags and number of shares. The order counts.
        /// </summary>
        static bool Same(List<Entry> a, List<Entry> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Id != b[i].Id || a[i].Name != b[i].Name
                    || a[i].Target != b[i].Target || a[i].Flags != b[i].Flags
                    || a[i].Shares.Count != b[i].Shares.Count)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The colour of the small square at the left of each row. Biomes not listed here get Dim.
        /// </summary>
        static Color BiomeColour(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows:     return new Color(0.45f, 0.72f, 0.30f);
                case Heightmap.Biome.Mountain:    return new Color(0.16f, 0.45f, 0.30f);
                case Heightmap.Biome.BlackForest: return new Color(0.50f, 0.50f, 0.18f);
                case Heightmap.Biome.Swamp:       return new Color(0.75f, 0.85f, 0.95f);
                case Heightmap.Biome.Plains:      return new Color(0.88f, 0.75f, 0.30f);
                case Heightmap.Biome.Mistlands:   return new Color(0.62f, 0.45f, 0.78f);
                case Heightmap.Biome.AshLands:    return new Color(0.85f, 0.30f, 0.15f);
                case Heightmap.Biome.DeepNorth:   return new Color(0.90f, 0.95f, 1.00f);
                case Heightmap.Biome.Ocean:       return new Color(0.25f, 0.50f, 0.85f);
                default:                          return Dim;
            }
        }

        void Update()
        {
            // Nothing runs while closed. LateUpdate still finishes a close once open has been
            // cleared.
            if (!open) return;
            Player p = Player.m_localPlayer;
            // A close starts when the portal is gone, when the player is missing or dead, or on
            // Escape or B. The retraction itself plays in LateUpdate.
            if (source == null || p == null || p.IsDead() || ZInput.GetKeyDown(KeyCode.Escape, true)
                                                           // B, so the pad closes the menu the
                                                           // way the key does.
                                                           || ZInput.GetButtonDown("JoyButtonB"))
            {
                closing = true;
            }
            if (!closing)
            {
                // The screen fades in over 0.14 s. This stops while closing, so it does not work
                // against LateUpdate's fade-out.
                fade.alpha = Mathf.MoveTowards(fade.alpha, 1f, Time.unscaledDeltaTime / 0.14f);
            }
            Animate();
            // Runs every frame, but returns early unless the game's GUI scale changed.
            ApplyScale();
            bool padNav = ZInput.IsGamepadActive();
            // Input waits during a pick hold. The pad is read while a gamepad is active, and the
            // keyboard otherwise.
            if (!picked && padNav) PadInput();
            else if (!picked) KeyInput();
            // The legend speaks the driver in use.
            string legend = padNav ? Tr.T("pad_hint") : Tr.T("hint");
            if (hintText != null && hintText.text != legend)
            {
                hintText.text = legend;
                // Focus visibility depends on whether a gamepad is active, so it is reapplied
                // whenever the driver changes.
                ApplyPad();
            }
            // The debounced search refill fires once its time has passed.
            if (refillAt >= 0f && Time.unscaledTime >= refillAt)
            {
                refillAt = -1f;
                Refill();
            }
            // No answer within three seconds: say so.
            bool lost = !listed && Time.realtimeSinceStartup - openedAt > 3f;
            if (lost != noAnswer)
            {
                noAnswer = lost;
                Refill();
            }
        }

        /// <summary>Fit the canvas to the game's GUI scale.</summary>
        void ApplyScale()
        {
            // The static scale field is read by reflection. If it is missing, zero or negative, 1
            // is used.
            float s = LargeGuiScale == null ? 1f : (float)LargeGuiScale.GetValue(null);
            if (s <= 0f) s = 1f;
            if (Mathf.Approximately(s, guiScale)) return;
            guiScale = s;
            // The 1920x1080 reference height at this scale, floored at the framed height.
            float w = Mathf.Clamp(1080f / s,
                (frame != null ? FrameFx.Height(FrameW) : MaxPanelH) + Pad, 2000f);
            // With matchWidthOrHeight at 1 only the height counts. Scale 1 gives 1080 and a
            // 1920x1080 reference; scale 1.5 gives 720, raised to 740 without a frame. A taller
            // reference draws the UI smaller on screen, and 2000 caps how small.
            scaler.referenceResolution = new Vector2(w * 16f / 9f, w);
        }

        // Everything that moves is set here, every frame, as a function of the clock.
        void Animate()
        {
            // The frame's timings apply only when a frame exists and animations are on.
            bool framed = frame != null && Plugin.Animate;
            // The settings' speed, for every duration in this file.
            float tempo = Mathf.Max(0.25f, Plugin.UiSpeed.Value);
            if (closingAt < 0f)
            {
                // The stage rises 12 units into place over 0.15 s / tempo. During a close
                // LateUpdate places it instead.
                stage.anchoredPosition = new Vector2(0f, -12f * (1f - Ease((Time.unscaledTime - shownAt) * tempo / 0.15f)));
            }
            // Skipped during a pick hold and during a close, which set the body alpha themselves.
            // At tempo 1 the body stays hidden for 0.4 s and then fades over 0.25 s: at 0.525 s it
            // is at Ease(0.5) = 0.875.
            if (!picked && closingAt < 0f)
            {
                // The body waits for the frame it sits behind.
                body.alpha = framed ? Ease(((Time.unscaledTime - shownAt) * tempo - 0.40f) / 0.25f) : 1f;
            }
            // The rules draw outward; the glow under the title swells then breathes.
            foreach (RectTransform r in rails)
            {
                // The rails grow over 0.4 s and ignore the speed setting.
                float f = Ease((Time.unscaledTime - shownAt) / 0.4f);
                r.localScale = new Vector3(f, 1f, 1f);
            }
            // The title rule grows from 0 to 110 wide between 0.1 s and 0.45 s after opening.
            titleGlow.sizeDelta = new Vector2(Mathf.Lerp(0f, 110f, Ease((Time.unscaledTime - shownAt - 0.1f) / 0.35f)), 4f);
            // The stage punches once after a pick.
            float pt = (Time.unscaledTime - punchAt) * tempo / 0.4f;
            bool punch = Plugin.Animate && pt >= 0f && pt < 1f;
            // The scale peaks at 1.022 at pt 0.5 and returns to 1. The flash starts at 0.26 alpha
            // and fades along the eased curve.
            stage.localScale = Vector3.one * (1f + (punch ? 0.022f * Mathf.Sin(Mathf.PI * pt) : 0f));
            pickFlash.color = new Color(Accent.r, Accent.g, Accent.b, punch ? 0.26f * (1f - Ease(pt)) : 0f);
            // Breathes between 0.5 and 1 alpha, about once every 2.9 s.
            titleGlow.GetComponent<Image>().color = new Color(Accent.r, Accent.g, Accent.b, 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.2f));
            // The panel glides to the height of however many rows there are now: exponential
            // toward a target, so a change mid-transition eases again from where the panel is.
            float target = TargetPanelH();
            // At 60 fps each frame covers about 21% of the remaining gap (1 - e^-0.233). It snaps
            // to the target once within 0.5.
            panelH = Mathf.Abs(panelH - target) < 0.5f ? target
                : Mathf.Lerp(panelH, target, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            panelRt.sizeDelta = new Vector2(PanelW, panelH);
            // The view is the panel less the header and foot: at 700 it is 700 - 334 - 30 = 336,
            // six rows of 56.
            view.sizeDelta = new Vector2(PanelW - 80f, panelH - ListY - Foot);
            // The share list fades in and drops slightly.
            if (dropGroup != null && dropdown.activeSelf)
            {
                float f = Ease((Time.unscaledTime - dropAt) / 0.2f);
                dropGroup.alpha = f;
                dropRect.anchoredPosition = new Vector2(dropRect.anchoredPosition.x,
                    DropY + 10f * (1f - f));
            }
            // The destination fades in over 0.22 s after each change of text. At -1 its alpha is
            // left as it is.
            if (destAt >= 0f) destination.alpha = Ease((Time.unscaledTime - destAt) / 0.22f);
            // Shows while the search box holds text.
            if (searchTag != null)
                searchTag.alpha = Mathf.MoveTowards(searchTag.alpha,
                    searchField != null && searchField.text.Length > 0 ? 0.5f : 0f, Time.unscaledDeltaTime * 6f);
        }

        /// <summary>
        /// Ends the hold after a pick, and keeps the panel on screen after it has closed, so the
        /// retraction plays.
        /// </summary>
        void LateUpdate()
        {
            // The pick hold ends here. Interaction comes back only if no close started in the
            // meantime.
            if (picked && Time.unscaledTime - pickedAt >= holdFor)
            {
                picked = false;
                if (!closing) fade.interactable = true;
            }
            // The rest runs only while closing.
            if (!closing) return;
            fade.interactable = false;
            // The first closing frame records the time and starts the frame's close.
            if (closingAt < 0f)
            {
                closingAt = Time.unscaledTime;
                frame?.Close();
            }
            bool framed = frame != null && Plugin.Animate;
            float tempo = Mathf.Max(0.25f, Plugin.UiSpeed.Value);
            // With a frame the close takes 0.3 s / tempo; without one it takes a fixed 0.12 s.
            float hold = framed ? 0.30f / tempo : 0.12f;
            float age = Time.unscaledTime - closingAt;
            // The content fades first, then the whole screen.
            body.alpha = Mathf.MoveTowards(body.alpha, 0f, Time.unscaledDeltaTime / 0.12f);
            // The whole screen holds until the last 0.1 s of the close: with a hold of 0.3 it
            // fades from 0.2 s to 0.3 s. The body has already faded at 1/0.12 per second.
            fade.alpha = 1f - Ease((age - (hold - 0.1f)) / 0.1f);
            stage.anchoredPosition = new Vector2(0f, -8f * Ease(age / hold));
            if (age < hold) return;
            // The close ends here. closingAt stays set until the next Open clears it.
            open = closing = false;
            root.SetActive(false);
        }

        /// <summary>
        /// The panel's starting and fallback height, 700.
        /// </summary>
        static float MinPanelH() { return MaxPanelH; }

        // The target height: the list's header area plus its rows and the foot.
        float TargetPanelH()
        {
            // With both bounds at 6 this always gives 6 rows: 334 + 6 * 56 + 30 = 700.
            int rows = Mathf.Clamp(Mathf.Min(shown.Count, MaxRows), MinRows, MaxVisibleRows);
            return ListY + rows * (RowH + RowGap) + Foot;
        }

        void Refill()
        {
            // The source's own record. If it is still missing once a list has arrived, the screen
            // treats the portal as not accessible (noAccess below).
            Entry cur = entries.Find(e => e.Id == sourceId);
            Vector3 here = source == null ? Vector3.zero : source.transform.position;
            // Twins are numbered before anything is drawn, because the destination and the rows
            // both append Suffix.
            NumberTwins(here);
            // What this portal currently points at.
            ZDOID target = cur != null ? cur.Target : ZDOID.None;
            Entry linked = target.IsNone() ? null : entries.Find(e => e.Id == target);
            // The destination reads NONE, UNNAMED or the upper-cased name, with any twin number
            // appended.
            string dName = linked == null ? Tr.U("none")
                : (linked.Name.Length == 0 ? Tr.U("unnamed") : linked.Name.ToUpperInvariant()) + linked.Suffix;
            // destAt is reset only on a real change, so the fade plays when the destination
            // changes, not on every refill.
            if (destination.text != dName)
            {
                destination.text = dName;
                destAt = Time.unscaledTime;
            }
            destination.color = linked == null ? new Color(Warm.r, Warm.g, Warm.b, 0.45f) : AccentBright;
            SetEnabled(disconnect, linked != null && !mismatch);
            // "Back": the portal the last jump came from, unless this portal already points there.
            Entry fromHere = !mismatch && Prefs.LastFrom(out Vector3 back)
                ? entries.Find(e => e.Id != sourceId && (e.Pos - back).sqrMagnitude < 1f) : null;
            backId = fromHere == null ? ZDOID.None : fromHere.Id;
            // BACK is disabled when no entry matches, or when the source already points at it.
            SetEnabled(backBtn, fromHere != null && fromHere.Id != target);
            // This player's default destination, by position.
            bool isDefault = linked != null && Prefs.IsDefault(linked.Pos);
            SetEnabled(defaultBtn, linked != null && !mismatch);
            defaultText.text = Tr.U(isDefault ? "default_on" : "default_set");
            defaultBtn.GetComponent<HoverFx>().SetOn(isDefault);
            // Renaming is allowed before any list has arrived (cur is null) and afterwards when
            // the server sets CanRename.
            SetEnabled(rename, cur == null || cur.CanRename);
            bool noAccess = listed && !mismatch && cur == null;
            RefreshBand(cur, noAccess);
            string q = searchField == null ? "" : searchField.text.Trim().ToLowerInvariant();
            // Shows every entry but the source, optionally only explored ones, whose lower-cased
            // name or localized biome contains the search text. "mea" matches a portal named "Mead
            // hall" and any portal whose biome name contains "mea".
            shown = entries.FindAll(e => e.Id != sourceId
                && (!Plugin.ListOnlyExplored.Value || Explored(e.Pos))
                && (q.Length == 0 || e.Name.ToLowerInvariant().Contains(q)
                    || e.Biome.ToLowerInvariant().Contains(q)));
            // Nothing to pick from without access or with a mismatched server.
            if (noAccess || mismatch) shown.Clear();
            // Favourites first, ahead of the chosen sort.
            favs = new HashSet<ZDOID>(shown.Where(e => Prefs.IsFavourite(e.Pos)).Select(e => e.Id));
            // For "recent", this client's own order, most recent first.
            Dictionary<ZDOID, int> rank = shown.ToDictionary(e => e.Id,
                e => { int k = Prefs.RecentRank(e.Pos); return k < 0 ? int.MaxValue : k; });
            // Favourites come first. Then: under Recent, the lower rank first, with equal ranks
            // falling through to distance; under Name, named before unnamed and then
            // case-insensitive ordinal; otherwise nearest first.
            shown.Sort((a, b) =>
            {
                bool favA = favs.Contains(a.Id), favB = favs.Contains(b.Id);
                if (favA != favB) return favA ? -1 : 1;
                if (sortBy == SortBy.Recent && rank[a.Id] != rank[b.Id])
                    return rank[a.Id].CompareTo(rank[b.Id]);
                if (sortBy == SortBy.Name)
                {
                    // Unnamed portals come after the named ones.
                    bool an = a.Name.Length > 0, bn = b.Name.Length > 0;
                    return an == bn
                        ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                        : (an ? -1 : 1);
                }
                return Vector3.Distance(here, a.Pos).CompareTo(Vector3.Distance(here, b.Pos));
            });
            // The count is of every shown portal, including any past the row cap.
            count.text = Tr.U(shown.Count == 1 ? "portal_one" : "portal_many", shown.Count.ToString());
            Color clear = new Color(Accent.r, Accent.g, Accent.b, 0f);
            // A Tint's first Set snaps and later ones ease, so the sort underline and label glide
            // between headers.
            sortDistanceLine.GetComponent<Tint>().Set(sortBy == SortBy.Distance ? Accent : clear);
            sortNameLine.GetComponent<Tint>().Set(sortBy == SortBy.Name ? Accent : clear);
            sortRecentLine.GetComponent<Tint>().Set(sortBy == SortBy.Recent ? Accent : clear);
            sortDistanceText.GetComponent<Tint>().Set(sortBy == SortBy.Distance ? AccentBright : Dim);
            sortNameText.GetComponent<Tint>().Set(sortBy == SortBy.Name ? AccentBright : Dim);
            sortRecentText.GetComponent<Tint>().Set(sortBy == SortBy.Recent ? AccentBright : Dim);
            // Rows are rebuilt from scratch on every refill. Destroy takes effect at the end of
            // the frame.
            foreach (GameObject r in rows) Destroy(r);
            rows.Clear();
            // Size the scroll area to its rows so the view masks the overflow.
            int visible = Mathf.Clamp(Mathf.Min(shown.Count, MaxRows), MinRows, MaxVisibleRows);
            // The content is as tall as six rows or all drawn rows, whichever is more: 10 portals
            // give 560, 3 give 336. It is 14 narrower than the view to leave room for the
            // scrollbar.
            content.sizeDelta = new Vector2(-14f, Mathf.Max(visible * (RowH + RowGap), Mathf.Min(shown.Count, MaxRows) * (RowH + RowGap)));
            empty.gameObject.SetActive(shown.Count == 0);
            // Checked in order: protocol note, no answer, still asking, no access, and finally no
            // other portals.
            empty.text = mismatch ? serverNote : noAnswer ? Tr.U("no_server") : !listed ? Tr.U("asking")
                : noAccess ? Tr.U("no_access")
                : Tr.U("no_others");
            // Name the cap, so a host knows the list is not everything
            if (shown.Count > MaxRows) count.text += "  " + Tr.U("showing", MaxRows.ToString());
            // A delayed entrance waits 0.4 s / tempo for the frame, then 0.035 s per row. At tempo
            // 1, row 3 starts at 0.505 s, and row 10 and after all start at 0.75 s. -1 means no
            // entrance.
            bool animateRow = animateRows && shown.Count > 0;
            for (int i = 0; i < Mathf.Min(shown.Count, MaxRows); i++)
                rows.Add(MakeRow(shown[i], i, target, here,
                    // The first fill of an opening staggers in after the frame has opened.
                    animateRow ? (frame != null && Plugin.Animate ? 0.4f / Mathf.Max(0.25f, Plugin.UiSpeed.Value) : 0f) + Mathf.Min(i, 10) * 0.035f : -1f));
            if (animateRow) animateRows = false;
            // The focus stays within the new row count; with no rows it is 0.
            pad = Mathf.Clamp(pad, 0, Mathf.Max(0, rows.Count - 1));
            ApplyPad();
        }

        GameObject MakeRow(Entry e, int index, ZDOID target, Vector3 here, float enterDelay)
        {
            // Whether this row is the portal the source currently targets.
            bool linked = !target.IsNone() && e.Id == target;
            // Rows hang from the top of the content and step down by the 56 pitch, so index 2 sits
            // at -112.
            RectTransform rt = Box(content, "Row", RowRest, new Vector2(0f, RowH));
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -index * (RowH + RowGap));
            // The CanvasGroup carries the entrance fade. The Outline is the focus ring, which
            // starts transparent.
            CanvasGroup group = rt.gameObject.AddComponent<CanvasGroup>();
            Outline ring = rt.gameObject.AddComponent<Outline>();
            ring.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0f);
            ring.effectDistance = new Vector2(1.5f, -1.5f);
            // The hover bar starts 0 wide; RowFx sets its width each frame.
            RectTransform bar = Box(rt, "HoverBar", Accent, new Vector2(0f, RowH));
            Pin(bar, 0f, 0f);
            RowFx fx = rt.gameObject.AddComponent<RowFx>();
            fx.Bind(rt.GetComponent<Image>(), bar, group, ring, linked);
            // A tall glint and a thin trail. RowFx plays both when the row gains hover or focus.
            Sweep rowGlint = Sweep.Add(rt, 180f, RowH - 4f, 0f, 0.20f);
            Sweep rowTrail = Sweep.Add(rt, 120f, 2f, -25f, 0.7f);
            // A linked row flashes 0.35 s after its own entrance begins.
            if (enterDelay >= 0f)
            {
                fx.Enter(enterDelay);
                if (linked) fx.FlashAt(Time.unscaledTime + enterDelay + 0.35f);
            }
            // A row drawn as the one just picked flashes once. Clearing flashTarget keeps later
            // refills from repeating it.
            if (linked && e.Id == flashTarget)
            {
                // The portal just chosen: brief flash.
                fx.FlashAt(Time.unscaledTime + 0.05f);
                flashTarget = ZDOID.None;
            }
            if (linked)
            {
                // The linked row carries a streak that loops every 3 s from 0 to 1146, the view
                // width 1160 less the content's 14.
                Sweep.Add(rt, 150f, 2f, -25f, 0.55f).Loop(0f, PanelW - 80 - 14, 3f);
            }

            // The biome square, 10 by 10, at the row's left.
            Pin(Box(rt, "Biome", e.BiomeColour, new Vector2(10f, 10f)), 22f, -21f);
            TextMeshProUGUI name = Label(rt, "Name", 24f, linked ? AccentBright : Warm, TextAlignmentOptions.Left,
                new Vector2(46f, -8f), new Vector2(440f, RowH - 16));
            // The displayed name is upper-cased plus any twin number; the stored name is not
            // changed.
            name.text = (e.Name.Length == 0 ? Tr.U("unnamed") : e.Name.ToUpperInvariant()) + e.Suffix;
            // An unnamed portal reads in a dimmer tone than a named one.
            if (e.Name.Length == 0) name.color = new Color(Warm.r, Warm.g, Warm.b, 0.5f);
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Ellipsis;
            fx.Glint(rowGlint, rowTrail, name);
            TextMeshProUGUI bm = Label(rt, "BiomeName", 19f, Dim, TextAlignmentOptions.Left,
                new Vector2(ColBiome, -12f), new Vector2(190f, 30f));
            bm.text = e.Biome.ToUpperInvariant();
            float dist = Vector3.Distance(here, e.Pos);
            TextMeshProUGUI dl = Label(rt, "Dist", 19f, Dim, TextAlignmentOptions.Right,
                new Vector2(ColDist, -12f), new Vector2(ColStar - ColDist - 8, 30f));
            // Under 1000 the distance is whole metres; above, kilometres to one decimal with a dot
            // regardless of culture. 437.6 shows as 438 m, and 12345 as 12.3 km.
            dl.text = dist < 1000f ? Tr.U("unit_m", Mathf.RoundToInt(dist).ToString())
                : Tr.U("unit_km", (dist / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));

            // The position is copied into a local so each row's callbacks use their own portal.
            Vector3 pos = e.Pos;
            RectTransform starBox = Box(rt, "Star", new Color(0, 0, 0, 0), new Vector2(36, 36));
            Pin(starBox, ColStar, -8f);
            Button star = starBox.gameObject.AddComponent<Button>();
            star.transition = Selectable.Transition.None;
            // Favourites are toggled by position. The refill then moves the row into or out of the
            // favourite block.
            star.onClick.AddListener(() =>
            {
                Prefs.ToggleFavourite(pos);
                Refill();
            });
            // The favourite mark is a small diamond.
            RectTransform gem = Box(starBox, "Gem",
                                    favs.Contains(e.Id) ? AccentBright : new Color(Warm.r, Warm.g, Warm.b, 0.3f),
                                    new Vector2(14, 14));
            gem.pivot = gem.anchorMin = gem.anchorMax = new Vector2(0.5f, 0.5f);
            gem.anchoredPosition = Vector2.zero;
            gem.localRotation = Quaternion.Euler(0f, 0f, 45f);
            gem.GetComponent<Image>().raycastTarget = false;
            // The map button closes the menu and shows the point; see ShowOnMap.
            Btn(rt, "MAP", new Vector2(ColMap, -8), new Vector2(72, 36), 16f, () => ShowOnMap(pos));
            if (linked)
            {
                RectTransform badge = Box(rt, "ActiveBadge", ActiveBack, new Vector2(112f, 36f));
                Pin(badge, ColAct, -8f);
                RectTransform under = Box(badge, "Line", Accent, new Vector2(0f, 2f));
                under.anchorMin = new Vector2(0f, 0f);
                under.anchorMax = new Vector2(1f, 0f);
                under.pivot = new Vector2(0.5f, 0f);
                under.anchoredPosition = Vector2.zero;
                Label(badge, "Active", 18f, AccentBright, TextAlignmentOptions.Center, Vector2.zero, new Vector2(112f, 36f)).text = Tr.U("active");
            }
            else
            {
                // A local copy of this row's id for the lambda; inside this branch it hides the
                // field of the same name.
                ZDOID picked = e.Id;
                Btn(rt, "ACTIVATE", new Vector2(ColAct, -8), new Vector2(112, 36), 18f, () => Pick(picked), true);
            }
            return rt.gameObject;
        }

        // ------------------------------------------------------------------ build

        bool TryBuild()
        {
            // Any exception in Build is logged, the partly built root is destroyed and false is
            // returned, so Open falls back.
            try { return Build(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Portal Network menu build failed, using the vanilla name box: {ex}");
                if (root != null) Destroy(root);
                root = null;
                return false;
            }
        }

        bool Build()
        {
            // Labels need the game's font, so without it nothing is created and the build can be
            // tried again on the next Open.
            if (UiFont.Game == null)
            {
                Plugin.Log.LogWarning("Portal Network menu not built: no game font yet");
                return false;
            }

            root = new GameObject("WorldgateMenu");
            // A rebuild starts with no rails and no scale applied, as the first build does.
            rails.Clear();
            guiScale = -1f;
            root.SetActive(false);
            // The root survives scene loads, so the built menu is reused across openings.
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above canvases with a lower sorting order.
            canvas.sortingOrder = 500;
            scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows screen height only. ApplyScale later replaces the reference
            // resolution.
            scaler.matchWidthOrHeight = 1f;
            root.AddComponent<GraphicRaycaster>();
            // The root CanvasGroup fades the whole menu, and its interactable and blocksRaycasts
            // flags gate all input to it.
            fade = root.AddComponent<CanvasGroup>();

            // The dim, so the menu is not just text floating over the world.
            RectTransform dim = Box(root.transform, "Dim", new Color(0.0f, 0.01f, 0.02f, 0.58f), Vector2.zero);
            // The dim is the root's first child, so everything built after it draws above it.
            Stretch(dim);
            // A press outside the panel closes the share list if open, touches nothing else.
            dim.gameObject.AddComponent<Button>().onClick.AddListener(CloseDrop);

            // Stage / frame / panel. The frame is built at its own width; the panel keeps its
            // width inside it. Without a frame the panel is a solid fill with two rails.
            stage = new GameObject("Stage", typeof(RectTransform)).GetComponent<RectTransform>();
            stage.SetParent(root.transform, false);
            stage.anchorMin = stage.anchorMax = stage.pivot = new Vector2(0.5f, 0.5f);
            stage.sizeDelta = Vector2.zero;
            // The frame is built at FrameW and reports its inner opening. It may be null, and then
            // the plain panel with rails is used.
            frame = FrameFx.Build(stage, FrameW, Panel, out Vector2 opening);
            panelRt = Box(stage, "Panel",
                frame != null ? new Color(0, 0, 0, 0) : Panel,   // the solid panel stays as the fallback
                new Vector2(PanelW, MinPanelH()));
            panelRt.anchorMin = panelRt.anchorMax = panelRt.pivot = new Vector2(0.5f, 0.5f);
            body = panelRt.gameObject.AddComponent<CanvasGroup>();
            if (frame != null)
            {
                // Only a warning: the panel keeps its size either way.
                if (opening.x < PanelW || opening.y < MinPanelH())
                    Plugin.Log.LogWarning($"Portal Network: the frame opening {opening} is smaller " +
                        "than the panel");
                frame.AddStreams(stage, opening.x / 2f);
            }
            else
            {
            Rail(panelRt, true);
            Rail(panelRt, false);
            }

            RectTransform panel = panelRt;
            // The flash covers the frame, or the panel when there is no frame, and lets clicks
            // through.
            pickFlash = Box(stage, "PickFlash", new Color(Accent.r, Accent.g, Accent.b, 0f), new Vector2(FrameW, frame != null ? FrameFx.Height(FrameW) : MinPanelH())).GetComponent<Image>();
            pickFlash.raycastTarget = false;

            // Header.
            title = Label(panel, "Title", 38f, AccentBright, TextAlignmentOptions.TopLeft,
                new Vector2(Pad, -20f), new Vector2(600f, 50f));
            title.text = Tr.U("title");
            // A thin lit rule under the title.
            titleGlow = Box(panel, "TitleGlow", Accent, new Vector2(0f, 3f));
            Pin(titleGlow, Pad, -66f);
            hintText = Label(panel, "Hint", 17f, Dim, TextAlignmentOptions.TopLeft,
                new Vector2(Pad, -74f), new Vector2(1020f, 22f));
            hintText.text = Tr.T("hint");
            // Only sets closing; Update and LateUpdate play the close.
            Btn(panel, "CLOSE", new Vector2(1088f, -26f), new Vector2(112f, 40f), 18f, () => closing = true);

            // The name box, the game's own field with a plain fill and an underline.
            Hairline(panel, -108f);
            Label(panel, "ThisLabel", 17f, Dim, TextAlignmentOptions.TopLeft,
                new Vector2(Pad, -118f), new Vector2(300, 22)).text = Tr.U("this_portal");

            nameField = TextBox(panel, new Vector2(Pad, -142f), new Vector2(330f, 44f), Tr.U("name_hint"));
            // Names are limited to 40 characters in the box.
            if (nameField != null) nameField.characterLimit = 40;
            rename = Btn(panel, "RENAME", new Vector2(380f, -142f), new Vector2(110f, 44f), 18f,
                () =>
                {
                    // The new name is written to the portal, the list is asked for again after 0.7
                    // s, and the name box glints.
                    if (source != null && nameField != null)
                    {
                        source.SetText(nameField.text);
                        StartCoroutine(Again());
                        RenameGlint();
                    }
                }).GetComponent<Button>();

            // The destination, with "Back", "Make default" and "Disconnect" beside it.
            Label(panel, "DestLabel", 17f, Dim, TextAlignmentOptions.TopLeft,
                new Vector2(540f, -118f), new Vector2(300, 22)).text = Tr.U("destination");
            destination = Label(panel, "Dest", 26f, AccentBright, TextAlignmentOptions.MidlineLeft,
                new Vector2(540f, -142f), new Vector2(230f, 44f));
            destination.enableWordWrapping = false;
            destination.overflowMode = TextOverflowModes.Ellipsis;
            // backId is chosen in Refill, and the button is disabled when there is none.
            backBtn = Btn(panel, "BACK", new Vector2(780f, -142f), new Vector2(84f, 44f), 17f,
                () => { if (!backId.IsNone()) Pick(backId); }).GetComponent<Button>();

            defaultBtn = Btn(panel, "MAKE DEFAULT", new Vector2(872f, -142f), new Vector2(164f, 44f), 17f,
                ToggleDefault).GetComponent<Button>();
            // The label sits at Face/Text, the path every Btn builds.
            defaultText = defaultBtn.transform.Find("Face/Text").GetComponent<TextMeshProUGUI>();
            disconnect = Btn(panel, "DISCONNECT", new Vector2(1050f, -142f), new Vector2(150f, 44f), 18f,
                Unlink).GetComponent<Button>();

            Hairline(panel, -196f);

            // The access band: who may use this portal, and the controls that change it.
            BuildBand(panel);

            // The search box: the game's name box once more; it filters the list as you type.
            searchField = TextBox(panel, new Vector2(Pad, -252f), new Vector2(460f, 40f), Tr.U("search_hint"));
            if (searchField != null)
            {
                // Each keystroke pushes the refill 0.15 s into the future, so only the last one in
                // a burst fires.
                searchField.onValueChanged.AddListener(_ => refillAt = Time.unscaledTime + 0.15f);
                searchTag = Label(panel, "SearchTag", 15f, new Color(Warm.r, Warm.g, Warm.b, 0.5f),
                    TextAlignmentOptions.MidlineRight, new Vector2(400f, -252f), new Vector2(92f, 40f));
                searchTag.text = Tr.U("search");
            }
            count = Label(panel, "Count", 17f, Dim, TextAlignmentOptions.MidlineRight,
                new Vector2(PanelW - Pad - 200f, -252f), new Vector2(200f, 40f));

            // Column header.
            float hy = -298f;
            // Each sort header sets the sort and refills at once; the sort is kept for later
            // openings.
            HeaderButton(panel, "NAME", Tr.U("name"), TextAlignmentOptions.MidlineLeft, new Vector2(86f, hy), new Vector2(120, 28), () => { sortBy = SortBy.Name; Refill(); },
                out sortNameText, out sortNameLine);
            Label(panel, "HeadBiome", 16f, Dim, TextAlignmentOptions.MidlineLeft,
                new Vector2(567f, hy), new Vector2(190f, 28)).text = Tr.U("biome");
            HeaderButton(panel, "DISTANCE", Tr.U("distance"), TextAlignmentOptions.MidlineRight, new Vector2(797f, hy), new Vector2(130, 28), () => { sortBy = SortBy.Distance; Refill(); },
                out sortDistanceText, out sortDistanceLine);
            HeaderButton(panel, "RECENT", Tr.U("recent"), TextAlignmentOptions.MidlineRight,
                         new Vector2(935f, hy), new Vector2(114, 28), () => { sortBy = SortBy.Recent; Refill(); },
                         out sortRecentText, out sortRecentLine);
            Pin(Box(panel, "HeadRule", AccentLine, new Vector2(PanelW - 80, 1)), Pad, -330f);

            // The list: a scroll view with a mask. No background sprite.
            view = Box(panel, "View", new Color(0, 0, 0, 0), new Vector2(PanelW - 80, MaxVisibleRows * (RowH + RowGap)));
            Pin(view, Pad, -ListY);
            view.gameObject.AddComponent<RectMask2D>();

            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(view, false);
            content = (RectTransform)contentGo.transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // The starting size before the first Refill sets the real height.
            content.sizeDelta = new Vector2(-14f, MaxVisibleRows * (RowH + RowGap));
            content.anchoredPosition = Vector2.zero;

            UnityEngine.UI.ScrollRect scroll = view.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            listScroll = scroll;
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            // Clamped, so the list does not overscroll past either end.
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            RectTransform barBg = Box(view, "Bar", new Color(Accent.r, Accent.g, Accent.b, 0.12f), new Vector2(6f, 0f));
            barBg.anchorMin = new Vector2(1f, 0f);
            barBg.anchorMax = new Vector2(1f, 1f);
            barBg.pivot = new Vector2(1f, 0.5f);
            barBg.anchoredPosition = Vector2.zero;
            RectTransform handle = Box(barBg, "Handle", new Color(Accent.r, Accent.g, Accent.b, 0.6f), Vector2.zero);
            Stretch(handle);
            UnityEngine.UI.Scrollbar sb = barBg.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
            sb.handleRect = handle;
            sb.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            sb.targetGraphic = handle.GetComponent<Image>();
            scroll.verticalScrollbar = sb;
            // The scrollbar hides itself while the content fits in the view.
            scroll.verticalScrollbarVisibility =
                UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide;

            // Only shown when the list is empty.
            empty = Label(panel, "Empty", 21f, new Color(Warm.r, Warm.g, Warm.b, 0.75f), TextAlignmentOptions.Center,
                new Vector2(Pad, -404f), new Vector2(PanelW - 80f, 40f));
            // The share list. Built last, so it draws above the list.
            BuildDropdown(panel);
            // The catcher must never eat the share list's own clicks.
            dropCatcher.transform.SetAsLastSibling();
            // Moved after the catcher, so it draws and takes clicks above it.
            dropdown.transform.SetAsLastSibling();

            // Kept hidden until Open shows it.
            root.SetActive(false);
            built = true;
            builtIn = Tr.Language;
            Plugin.Log.LogInfo("Portal Network menu built.");
            return true;
        }

        // A header label that is also a button, with an underline that fades in under it.
        GameObject HeaderButton(RectTransform parent, string id, string text, TextAlignmentOptions align,
                                Vector2 at, Vector2 size, UnityEngine.Events.UnityAction click,
                                out TextMeshProUGUI label, out Image line)
        {
            // A transparent hit box, so the whole label area takes the click.
            RectTransform rt = Box(parent, id, new Color(0, 0, 0, 0), size);
            Pin(rt, at.x, at.y);
            Button b = rt.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(click);
            label = Label(rt, "Text", 16f, Dim, align, Vector2.zero, size);
            label.text = text;
            // Refill's sort colours and HeaderFx's hover both go through this Tint, which lets
            // HeaderFx tell whether the sort changed during a hover.
            label.gameObject.AddComponent<Tint>();
            RectTransform u = Box(rt, "Line", new Color(Accent.r, Accent.g, Accent.b, 0f), new Vector2(0, 2));
            u.anchorMin = new Vector2(0, 0);
            u.anchorMax = new Vector2(1, 0);
            u.pivot = new Vector2(0.5f, 0);
            u.anchoredPosition = Vector2.zero;
            u.gameObject.AddComponent<Tint>();
            line = u.GetComponent<Image>();
            rt.gameObject.AddComponent<HeaderFx>().Bind(label.GetComponent<Tint>());
            return rt.gameObject;
        }

        /// <summary>
        /// The access band: its label and text on the left, and its buttons laid out
        /// right-to-left from the panel's right edge.
        /// </summary>
        void BuildBand(RectTransform panel)
        {
            Label(panel, "AccessLabel", 17f, Dim, TextAlignmentOptions.MidlineLeft,
                new Vector2(Pad, -202f), new Vector2(92f, 40f)).text = Tr.U("access");
            accessText = Label(panel, "Access", 21f, Warm, TextAlignmentOptions.MidlineLeft,
                new Vector2(134f, -202f), new Vector2(420f, 40f));
            accessText.enableWordWrapping = false;
            accessText.overflowMode = TextOverflowModes.Ellipsis;

            // Laid out right to left from 1200 with 8-unit gaps: SHARE at 1024, WARD at 888,
            // EVERYONE at 690. MAKE PRIVATE at 1010 and KEEP SHARED at 832 take the same band and
            // are shown instead of those three.
            float right = PanelW - Pad;
            shareBtn = Btn(panel, "SHARE WITH +", new Vector2(right - 176f, -202f), new Vector2(176f, 40f), 17f,
                () =>
                {
                    dropOpen = !dropOpen; if (dropOpen) dropAt = Time.unscaledTime; Refill();
                });
            wardBtn = Btn(panel, "WARD", new Vector2(right - 176f - 8f - 128f, -202f), new Vector2(128f, 40f), 17f,
                () =>
                {
                    Entry cur = entries.Find(e => e.Id == sourceId);
                    // Sends "1" while the portal's ward-blocked flag is set and "0" otherwise,
                    // then asks for the list again.
                    if (cur != null) Share((int)Net.Op.SetWard, cur.WardBlocked ? "1" : "0");
                }).GetComponent<Button>().gameObject;
            everyoneBtn = Btn(panel, "EVERYONE", new Vector2(right - 176f - 8f - 128f - 8f - 190f, -202f), new Vector2(190f, 40f), 17f,
                () =>
                {
                    Entry cur = entries.Find(e => e.Id == sourceId);
                    // Sends "0" while Everyone is set and "1" otherwise.
                    if (cur != null) Share((int)Net.Op.SetEveryone, cur.Everyone ? "0" : "1");
                }).GetComponent<Button>().gameObject;
            // Their labels are held so RefreshBand can write the on and off texts.
            everyoneText = everyoneBtn.transform.Find("Face/Text").GetComponent<TextMeshProUGUI>();
            wardText = wardBtn.transform.Find("Face/Text").GetComponent<TextMeshProUGUI>();

            // KEEP SHARED and MAKE PRIVATE, shown only for legacy portals, at the far end.
            privateBtn = Btn(panel, "MAKE PRIVATE", new Vector2(right - 190f, -202f), new Vector2(190f, 40f), 17f,
                () => Share((int)Net.Op.Absorb, "private")).GetComponent<Button>().gameObject;
            keepBtn = Btn(panel, "KEEP SHARED", new Vector2(right - 190f - 8f - 170f, -202f), new Vector2(170f, 40f), 17f,
                () => Share((int)Net.Op.Absorb, "keep")).GetComponent<Button>().gameObject;
        }

        // The share list under the share button.
        void BuildDropdown(RectTransform panel)
        {
            float right = PanelW - Pad;
            // A full-panel catcher built before the sheet (so it sits under it): a click on it
            // closes the sheet.
            RectTransform catcher = Box(panel, "DropCatcher", new Color(0, 0, 0, 0), Vector2.zero);
            Stretch(catcher);
            catcher.gameObject.AddComponent<Button>().onClick.AddListener(CloseDrop);
            dropCatcher = catcher.gameObject;
            dropCatcher.SetActive(false);
            // Fixed at 340 wide; RefreshBand resizes its height to the roster.
            RectTransform drop = Box(panel, "ShareList", new Color(0.040f, 0.075f, 0.115f, 1.00f), new Vector2(340f, 324f));
            dropdown = drop.gameObject;
            dropRect = drop;
            dropGroup = dropdown.AddComponent<CanvasGroup>();
            // Right-aligned to the band: x = 1200 - 340 = 860.
            Pin(drop, right - 340f, DropY);
            // A solid fill with a rail at its edge.
            Pin(Box(drop, "Edge", Accent, new Vector2(340, 2)), 0f, 0f);
            Label(drop, "DropTitle", 16f, AccentBright, TextAlignmentOptions.MidlineLeft,
                new Vector2(14f, -4f), new Vector2(300f, 30f)).text = Tr.U("share_with");
            dropView = Box(drop, "View", new Color(0, 0, 0, 0), new Vector2(340f, 280f));
            Pin(dropView, 0f, -36f);
            dropView.gameObject.AddComponent<RectMask2D>();
            GameObject dropGo = new GameObject("Content", typeof(RectTransform));
            dropGo.transform.SetParent(dropView, false);
            dropContent = (RectTransform)dropGo.transform;
            dropContent.anchorMin = new Vector2(0f, 1f);
            dropContent.anchorMax = new Vector2(1f, 1f);
            dropContent.pivot = new Vector2(0.5f, 1f);
            // A starting size; RefreshBand sets the real height from the roster.
            dropContent.sizeDelta = new Vector2(0f, 280f);
            UnityEngine.UI.ScrollRect dscroll = dropView.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            dscroll.content = dropContent;
            dscroll.viewport = dropView;
            dscroll.horizontal = false;
            dscroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            dscroll.scrollSensitivity = 30f;
            dropdown.SetActive(false);
        }

        void CloseDrop()
        {
            // Does nothing when the sheet is already closed; otherwise the refill hides it and its
            // catcher.
            if (!dropOpen) return;
            dropOpen = false;
            Refill();
        }

        // A glint across the name box after a rename.
        void RenameGlint()
        {
            RectTransform f = (RectTransform)nameField.transform;
            // Created on the first rename and reused, so repeated renames do not pile up streaks.
            if (nameGlint == null) nameGlint = Sweep.Add(f, 100f, 40f, 0f, 0.35f);
            nameGlint.Play(-50f, f.rect.width + 50f, 0.5f);
        }

        void ToggleDefault()
        {
            // Works on what the source links to now. With no link it returns without a change.
            Entry cur = entries.Find(e => e.Id == sourceId);
            Entry linked = cur != null && !cur.Target.IsNone() ? entries.Find(e => e.Id == cur.Target) : null;
            if (linked == null) return;
            // Clicking again on the current default clears it; otherwise the linked portal's
            // position becomes the default.
            Prefs.SetDefault(Prefs.IsDefault(linked.Pos) ? (Vector3?)null : linked.Pos);
            Refill();
        }

        /// <summary>Shows the portal on the map and closes this screen.</summary>
        void ShowOnMap(Vector3 pos)
        {
            // Ignored during a pick hold or a close. Otherwise the menu starts closing and the map
            // shows the point.
            if (picked || closing || Minimap.instance == null) return;
            closing = true;
            Minimap.instance.ShowPointOnMap(pos);
        }

        void Pick(ZDOID id)
        {
            // No pick during a hold, a close or a protocol mismatch.
            if (picked || closing || mismatch) return;
            // The server is asked to point the source at the chosen portal.
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Select, sourceId, id);
            string name = entries.Find(e => e.Id == id)?.Name ?? "";
            StartCoroutine(ConfirmLater(sourceId, id, name));
            // Marked so the rebuilt linked row flashes once the new list comes in.
            flashTarget = id;
            // rows and shown share indices, so this finds the clicked row for the pulse. A row
            // past the cap gives null.
            int index = shown.FindIndex(e => e.Id == id);
            Begin(index >= 0 && index < rows.Count ? rows[index] : null, false);
        }

        void Unlink()
        {
            if (picked || closing || mismatch) return;
            // Selecting None asks the server to clear the link.
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Select, sourceId, ZDOID.None);
            StartCoroutine(ConfirmLater(sourceId, ZDOID.None, ""));
            Begin(null, true);
        }

        /// <summary>
        /// Starts what a pick involves: the screen punches, the frame pulses toward the chosen
        /// row and the row flashes; unlinking retracts the frame. The list is asked for twice
        /// afterwards so the screen catches the server's update.
        /// </summary>
        void Begin(GameObject row, bool disconnecting)
        {
            // Starts the hold that LateUpdate ends after holdFor.
            picked = true;
            pickedAt = Time.unscaledTime;
            if (!disconnecting) punchAt = Time.unscaledTime;
            fade.interactable = false;
            float tempo = Mathf.Max(0.25f, Plugin.UiSpeed.Value);
            // Two follow-up requests catch the server's change. A pick asks at 0.55 s and 1.1 s,
            // an unlink at 0.25 s and 0.6 s, both divided by tempo.
            StartCoroutine(AskAgainIn((disconnecting ? 0.25f : 0.55f) / tempo));
            StartCoroutine(AskAgainIn((disconnecting ? 0.6f : 1.1f) / tempo));
            // Without a frame or animations the hold is a fixed 0.2 s and no effects play.
            if (frame == null || !Plugin.Animate) { holdFor = 0.2f; return; }
            // The hold matches the effect: 0.7 s / tempo for a pick, 0.3 s / tempo for a
            // retraction.
            holdFor = (disconnecting ? 0.30f : 0.70f) / tempo;
            if (disconnecting) { frame.Retract(); return; }
            // The row's position is taken in stage space. Its pivot is at its top, so subtracting
            // half a row gives its middle; with no row the pulse goes to the stage's centre.
            frame.Pulse(row == null ? 0f
                : stage.InverseTransformPoint(row.transform.position).y - RowH / 2f);
            row?.GetComponent<RowFx>()?.Flash();
        }

        System.Collections.IEnumerator AskAgainIn(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            // Skipped once the menu is closed or closing.
            if (open && !closing) ZRoutedRpc.instance.InvokeRoutedRPC(Net.RequestList);
        }

        System.Collections.IEnumerator ConfirmLater(ZDOID from, ZDOID to, string name)
        {
            // After 0.8 s the list is asked for again, and 0.6 s later the entries are checked.
            yield return new WaitForSecondsRealtime(0.8f);
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.RequestList);
            yield return new WaitForSecondsRealtime(0.6f);
            Entry cur = entries.Find(e => e.Id == from);
            // The message shows only if the new list confirms the change and the menu is no longer
            // open, or is closing. While it stays open, the screen itself shows the change.
            if (cur == null || cur.Target != to || Player.m_localPlayer == null || open && !closing) yield break;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                to.IsNone() ? Tr.T("unlinked") : Tr.T("linked", name.Length == 0 ? Tr.T("unnamed") : name));
        }

        bool PadPressed(string a, string b, ref bool held)
        {
            // True on the frame either input goes down. held reports whether either is still down.
            bool down = ZInput.GetButtonDown(a) || ZInput.GetButtonDown(b);
            held = ZInput.GetButton(a) || ZInput.GetButton(b);
            return down;
        }

        void PadInput()
        {
            bool upHeld = false;
            bool dnHeld = false;
            bool upDown = PadPressed("JoyDPadUp",   "JoyLStickUp",   ref upHeld);
            bool dnDown = PadPressed("JoyDPadDown", "JoyLStickDown", ref dnHeld);
            // A stick held since the menu opened counts only once released; the D-pad still works.
            bool stickHeld = ZInput.GetButton("JoyLStickUp") || ZInput.GetButton("JoyLStickDown");
            // This is checked before the grace period, so a stick released during the first 0.3 s
            // is not held back afterwards.
            if (padHeldAtOpen && !stickHeld) padHeldAtOpen = false;
            // For the first 0.3 s after opening no pad input counts, except that the release is
            // recorded.
            if (Time.realtimeSinceStartup - openedAt < 0.3f) return;
            // While the opening stick is still held, only the D-pad moves the focus.
            if (padHeldAtOpen) {
                upDown = ZInput.GetButtonDown("JoyDPadUp");
                dnDown = ZInput.GetButtonDown("JoyDPadDown");
                upHeld = ZInput.GetButton("JoyDPadUp");
                dnHeld = ZInput.GetButton("JoyDPadDown");
            }
            int step = 0;
            // A fresh press moves at once and waits 0.4 s before repeating. Held after that, it
            // moves every 0.09 s, about 11 rows a second.
            if (upDown)
            {
                step = -1;
                padNext = Time.unscaledTime + 0.4f;
            }
            else if (dnDown)
            {
                step = 1;
                padNext = Time.unscaledTime + 0.4f;
            }
            else if ((upHeld || dnHeld) && Time.unscaledTime >= padNext)
            {
                step = upHeld ? -1 : 1;
                padNext = Time.unscaledTime + 0.09f;
            }
            MoveSelection(step);
            // A picks the focused row, provided it is one of the drawn rows.
            if (ZInput.GetButtonDown("JoyButtonA") && pad >= 0 && pad < shown.Count && pad < MaxRows) Pick(shown[pad].Id);
            // X disconnects, Y cycles the sort.
            if (ZInput.GetButtonDown("JoyButtonX") && disconnect != null && disconnect.interactable) Unlink();
            // Y cycles the sort and refills.
            if (ZInput.GetButtonDown("JoyButtonY")) { sortBy = (SortBy)(((int)sortBy + 1) % 3); Refill(); }
        }

        void KeyInput()
        {
            int step = 0;
            // Down wins when both arrows are pressed in the same frame.
            if (ZInput.GetKeyDown(KeyCode.DownArrow, true)) step = 1;
            else if (ZInput.GetKeyDown(KeyCode.UpArrow, true)) step = -1;
            if (step != 0) keyNav = true;
            MoveSelection(step);
            // Enter picks only when arrows have moved the focus or the search box has focus with
            // text. Typing "mea" and pressing Enter picks the top result.
            if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true))
            {
                if (shown.Count > 0)
                {
                    bool typing = searchField != null && searchField.isFocused;
                    // The chosen index is clamped to the drawn rows.
                    if (keyNav || (typing && searchField.text.Length > 0))
                        Pick(shown[Mathf.Clamp(keyNav ? pad : 0, 0, Mathf.Min(shown.Count, MaxRows) - 1)].Id);
                }
            }
        }

        void MoveSelection(int step)
        {
            if (step == 0 || shown.Count == 0) return;
            // The focus stays inside the drawn rows: with 3 rows, 2 plus 1 stays 2.
            pad = Mathf.Clamp(pad + step, 0, Mathf.Min(shown.Count, MaxRows) - 1);
            ApplyPad();
        }

        void ApplyPad()
        {
            // The focus ring shows only with a pad or after arrow-key use, so mouse users never
            // see it.
            bool nav = ZInput.IsGamepadActive() || keyNav;
            for (int i = 0; i < rows.Count; i++)
            {
                RowFx fx = rows[i].GetComponent<RowFx>();
                if (fx != null) fx.SetFocus(nav && i == pad);
            }
            // Scrolling follows the focus only while navigating.
            if (!nav || listScroll == null || pad < 0 || pad >= rows.Count) return;
            float top = pad * (RowH + RowGap);
            float bot = top + RowH;
            float y = content.anchoredPosition.y;
            float h = view.sizeDelta.y;
            // Scrolls just far enough to show the focused row. Pad 7 in a 336-high view: top 392
            // and bottom 444 clamp the scroll to between 108 and 392, so from 0 it moves to 108.
            content.anchoredPosition = new Vector2(content.anchoredPosition.x,
                Mathf.Clamp(y, bot - h, top));
        }

        /// <summary>Sends a sharing change, then refetches the list so the screen shows it.</summary>
        void Share(int op, string a, string b = "")
        {
            // Nothing is sent while protocols differ.
            if (mismatch) return;
            // The server gets the source, the operation and two arguments, usually a person's id
            // and name.
            ZRoutedRpc.instance.InvokeRoutedRPC(Net.Share, sourceId, op, a, b);
            StartCoroutine(Again());
        }

        /// <summary>Why this client may use the source portal.</summary>
        static string WhyText(Entry c)
        {
            // Falls back to the builder label when the owner name is empty.
            string owner = c.OwnerName.Length == 0 ? Tr.U("builder") : c.OwnerName.ToUpperInvariant();
            switch (c.Why)
            {
                // For the viewer's own portal, the text names open-to-everyone, the number of
                // people shared with, or private.
                case Net.WhyMine: return c.Everyone ? Tr.U("why_mine_all") : (c.Shares.Count > 0 ? Tr.U("why_mine_n", c.Shares.Count.ToString()) : Tr.U("why_mine_private"));
                case Net.WhyOpen: return Tr.U("why_public", owner);
                case Net.WhyHasYou: return Tr.U("why_shared", owner);
                case Net.WhyWarded: return Tr.U("why_ward");
                case Net.WhyAdmin: return Tr.U("why_admin", owner);
                case Net.WhyLegacy: return Tr.U("why_legacy");
                default: return "";
            }
        }

        /// <summary>
        /// A share with an id matches only the same id; a share by name matches only by name,
        /// ignoring case. ("a1", "Ann") matches ("a1", "Bob"); ("", "ann") matches ("", "Ann") but
        /// not ("a1", "Ann").
        /// </summary>
        static bool SharedWith(Entry c, KeyValuePair<string, string> person)
        {
            // A by-name row never matches an id-sharing, and the other way around.
            foreach (KeyValuePair<string, string> s in c.Shares)
                if (person.Key.Length > 0 ? s.Key == person.Key
                        : s.Key.Length == 0 && string.Equals(s.Value, person.Value, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // A singleplayer world has nobody to share with, so the sharing buttons stay hidden. A
        // networked world counts even while its host is alone.
        static bool MultiplayerWorld()
        {
            // A client, a dedicated server, a host with peers, or a host whose roster is non-empty
            // all count as multiplayer.
            return ZNet.instance != null
                && (!ZNet.instance.IsServer() || ZNet.instance.IsDedicated()
                    || ZNet.instance.GetPeerConnections() > 0 || roster.Count > 0);
        }

        static void SetEnabled(Button b, bool on)
        {
            // Missing buttons, such as an unbuilt field, are skipped.
            if (b == null) return;
            b.interactable = on;
            HoverFx fx = b.GetComponent<HoverFx>();
            if (fx != null) fx.SetDisabledLook(!on);
        }

        void RefreshBand(Entry c, bool noAccess)
        {
            // Blank until a list arrives. Then the no-access text, or the reason from WhyText.
            accessText.text = !listed ? "" : noAccess ? Tr.U("not_shared") : c == null ? "" : WhyText(c);
            // The managing controls appear only when the server sets Manage and there is anyone to
            // share with.
            bool canManage = c != null && c.Manage && MultiplayerWorld();
            // An old portal shows the keep and private choice in place of the three toggles.
            bool legacy = canManage && c.Legacy;
            everyoneBtn.SetActive(canManage && !legacy);
            wardBtn.SetActive(canManage && !legacy);
            shareBtn.SetActive(canManage && !legacy);
            keepBtn.SetActive(legacy);
            privateBtn.SetActive(legacy);
            if (legacy) accessText.text = Tr.U("legacy_prompt");
            // The share list closes whenever its button is hidden.
            if (!canManage || legacy) dropOpen = false;
            if (canManage)
            {
                // The toggles show their state in text and colour, and pulse when it changes.
                everyoneText.text = Tr.U(c.Everyone ? "everyone_on" : "everyone_off");
                wardText.text = Tr.U(c.WardBlocked ? "ward_off" : "ward_on");
                HoverFx everyoneFx = everyoneBtn.GetComponent<HoverFx>();
                HoverFx wardFx = wardBtn.GetComponent<HoverFx>();
                everyoneFx.SetOn(c.Everyone);
                wardFx.SetOn(!c.WardBlocked);
                // Toggles pulse only when a state changed since the previous refill, never on the
                // first one after Open.
                if (haveToggleState)
                {
                    if (c.Everyone != lastEveryone) everyoneFx.Pulse();
                    if (c.WardBlocked != lastWardBlocked) wardFx.Pulse();
                }
                lastEveryone = c.Everyone;
                lastWardBlocked = c.WardBlocked;
                haveToggleState = true;
            }
            // The catcher follows the sheet, so clicks beside an open sheet close it.
            dropdown.SetActive(dropOpen);
            dropCatcher.SetActive(dropOpen);
            if (!dropOpen) return;
            // The sheet's rows are rebuilt each refill while it is open.
            foreach (Transform t in dropContent) Destroy(t.gameObject);
            // One row per person in the roster; scrolls when the roster outgrows the sheet.
            int n = Mathf.Max(2, roster.Count);
            float h = 36f + Mathf.Min(n, 7) * 40f + 8f;
            dropRect.sizeDelta = new Vector2(340f, h);
            dropView.sizeDelta = new Vector2(340f, Mathf.Min(n, 7) * 40f);
            dropContent.sizeDelta = new Vector2(0f, Mathf.Max(n * 40f, 40f));
            // With nobody in the roster only the nobody line is drawn.
            if (roster.Count == 0)
            {
                Label(dropContent, "None", 17f, Dim, TextAlignmentOptions.Left,
                    new Vector2(14f, -10f), new Vector2(310f, 26f)).text = Tr.U("nobody");
                return;
            }
            for (int i = 0; i < roster.Count; i++)
            {
                KeyValuePair<string, string> person = roster[i];
                bool on = SharedWith(c, person);
                RectTransform rt = Box(dropContent, "Person", RowRest, new Vector2(0f, 38f));
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // People step down by 40, so the rows of 38 keep a 2-unit gap.
                rt.anchoredPosition = new Vector2(0f, -i * 40f);
                Button pb = rt.gameObject.AddComponent<Button>();
                pb.transition = Selectable.Transition.None;
                // Each click sends the opposite of the person's current state, by id and name. The
                // list is asked for again, and the sheet updates when it arrives.
                pb.onClick.AddListener(
                    () => Share((int)(on ? Net.Op.Remove : Net.Op.Share), person.Key, person.Value));
                RectTransform bar = Box(rt, "HoverBar", Accent, new Vector2(0f, 38f));
                Pin(bar, 0f, 0f);
                CanvasGroup g = rt.gameObject.AddComponent<CanvasGroup>();
                rt.gameObject.AddComponent<RowFx>().Bind(rt.GetComponent<Image>(), bar, g, null, on);
                TextMeshProUGUI nm = Label(rt, "Name", 19f, on ? AccentBright : Warm, TextAlignmentOptions.Left, new Vector2(16f, -7f), new Vector2(210f, 26f));
                nm.text = person.Value.ToUpperInvariant();
                nm.enableWordWrapping = false;
                nm.overflowMode = TextOverflowModes.Ellipsis;
                Label(rt, "State", 15f, on ? AccentBright : Dim, TextAlignmentOptions.Right, new Vector2(228f, -10f), new Vector2(100f, 20f))
                    .text = (on ? Tr.U("shared") : person.Key.Length == 0 ? Tr.U("by_name") : "");
            }
        }

        System.Collections.IEnumerator Again()
        {
            // Asks again after 0.7 s, only if the menu is still open.
            yield return new WaitForSecondsRealtime(0.7f);
            if (open) ZRoutedRpc.instance.InvokeRoutedRPC(Net.RequestList);
        }

        // ------------------------------------------------------------------ helpers

        static RectTransform Box(Transform parent, string name, Color color, Vector2 size)
        {
            // Every element is a plain Image fill. A clear colour keeps it as an invisible box
            // that still takes raycasts.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = color;
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            return rt;
        }

        static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly, with no offsets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // Top-left anchored at x measured from the parent's left edge, which here is what every x
        // in this file means.
        static void Pin(RectTransform rt, float x, float y)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
        }

        static void Hairline(RectTransform panel, float y)
        {
            // A 1-unit line across the panel's content width (1160) at the panel padding.
            Pin(Box(panel, "Hairline", AccentLine, new Vector2(PanelW - 80, 1)), Pad, y);
        }

        /// <summary>
        /// An accent rule along the top or bottom edge of the panel, drawn outward on open.
        /// </summary>
        void Rail(RectTransform panel, bool top)
        {
            RectTransform r = Box(panel, "Rail", Accent, new Vector2(0f, 3f));
            r.anchorMin = new Vector2(0f, top ? 1f : 0f);
            r.anchorMax = new Vector2(1f, top ? 1f : 0f);
            r.pivot = new Vector2(0.5f, top ? 1f : 0f);
            r.anchoredPosition = Vector2.zero;
            // Registered so Animate draws it outward.
            rails.Add(r);
        }

        static TextMeshProUGUI Label(Transform parent, string name, float size, Color color,
            TextAlignmentOptions align, Vector2 at, Vector2 box)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            Pin(rt, at.x, at.y);
            rt.sizeDelta = box;
            // The label comes from UiFont with the game's font, so Build needs that font first.
            TextMeshProUGUI t = UiFont.AddLabel(go);
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            t.richText = false;   // names are shown as typed
            return t;
        }


        /// <summary>
        /// A button, by hand: a face, an underline and a label, with HoverFx doing the hover,
        /// press and state looks.
        /// </summary>
        static GameObject Btn(Transform parent, string text, Vector2 at, Vector2 size,
            float fontSize, UnityEngine.Events.UnityAction click, bool primary = false)
        {
            Color back = primary ? PrimaryBack : ButtonBack;
            // The root is a transparent box that takes the pointer. It holds the Button and
            // HoverFx, and the face and label beneath it are drawn without raycasts.
            RectTransform rt = Box(parent, text, new Color(0, 0, 0, 0), size);
            Pin(rt, at.x, at.y);
            Button b = rt.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(click);
            RectTransform face = Box(rt, "Face", back, Vector2.zero);
            Stretch(face);
            // The face ignores the pointer, so hover and press events land on the root where
            // HoverFx sits.
            face.GetComponent<Image>().raycastTarget = false;
            if (primary)
            {
                Outline ring = face.gameObject.AddComponent<Outline>();
                ring.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.85f);
                ring.effectDistance = new Vector2(1f, -1f);
            }
            RectTransform u = Box(face, "Line", Accent, new Vector2(0, 2f));
            u.anchorMin = new Vector2(0, 0);
            u.anchorMax = new Vector2(1, 0);
            u.pivot = new Vector2(0.5f, 0);
            u.anchoredPosition = Vector2.zero;
            TextMeshProUGUI label = Label(face, "Text", fontSize,
                primary ? AccentBright : Warm, TextAlignmentOptions.Center, Vector2.zero, size);
            // text is both the object's name and the key for the shown label, so lookups like
            // Face/Text and the translation share it.
            label.text = Tr.ButtonLabel(text);
            // The hover grows the face to 104%.
            HoverFx fx = rt.gameObject.AddComponent<HoverFx>();
            fx.Bind(face.GetComponent<Image>(), back, primary ? ActiveBack : ButtonHover, 1.04f,
                u.GetComponent<Image>(), label, primary ? AccentBright : Warm);
            // Primary buttons also glint when hovered.
            if (primary) fx.UseGlint();
            return rt.gameObject;
        }

        /// <summary>
        /// The game's own name box, cloned from the minimap so it looks and behaves like the one
        /// the game uses. Its events are cleared, its sprite replaced by a plain fill, and an
        /// accent underline added.
        /// </summary>
        TMP_InputField TextBox(Transform parent, Vector2 at, Vector2 size, string hint)
        {
            // The game's minimap name field is read by reflection. Without it callers get null,
            // and rename and search stay off.
            Component box = Minimap.instance == null ? null : NameInput?.GetValue(Minimap.instance) as Component;
            if (box == null)
            {
                Plugin.Log.LogWarning("Portal Network: the game's text field was not found; rename and search are off");
                return null;
            }
            // A copy under this panel; the game's own field is untouched.
            GameObject clone = Instantiate(box.gameObject, parent);
            clone.name = "Field";
            clone.SetActive(true);
            RectTransform rt = clone.GetComponent<RectTransform>();
            Pin(rt, at.x, at.y);
            rt.sizeDelta = size;
            TMP_InputField field = clone.GetComponent<TMP_InputField>();
            if (field == null) return null;
            // New empty events drop every listener carried over from the game's field.
            field.onSubmit = new TMP_InputField.SubmitEvent();
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            // The game's own submit callback, if the field type has one, is cleared too.
            AccessTools.Field(field.GetType(), "OnInputSubmit")?.SetValue(field, null);

            if (field.placeholder is TMP_Text ph)
            {
                ph.text = hint;
                ph.fontStyle = FontStyles.Normal;
                ph.color = new Color(Warm.r, Warm.g, Warm.b, 0.45f);
                ph.fontSize = 18f;
            }

            // No rounded sprite: a plain fill, and the field's other images off.
            Image sprite = clone.GetComponent<Image>();
            if (sprite != null)
            {
                sprite.sprite = null;
                sprite.type = Image.Type.Simple;
                sprite.color = FieldBack;
            }
            // Disables the copied field's decorative images: every image under this field except
            // its background and text objects.
            foreach (Image child in clone.GetComponentsInChildren<Image>(true))
            {
                if (child != sprite && child.GetComponentInParent<TMP_InputField>() == field
                    && child.gameObject != clone && child.GetComponent<TMP_Text>() == null)
                    child.enabled = false;
            }

            if (field.textComponent != null)
            {
                field.textComponent.color = Warm;
                field.textComponent.fontSize = 21f;
                field.textComponent.alignment = TextAlignmentOptions.Left;
                // Rich text is off, so typed markup shows as typed.
                field.textComponent.richText = false;
            }
            // The accent underline, brighter while editing.
            RectTransform under = Box(rt, "Underline", new Color(Accent.r, Accent.g, Accent.b, 0.45f), new Vector2(0, 2f));
            under.anchorMin = new Vector2(0, 0);
            under.anchorMax = new Vector2(1, 0);
            under.pivot = new Vector2(0.5f, 0);
            under.anchoredPosition = Vector2.zero;
            // FieldFx drives the underline from the field's focus.
            clone.AddComponent<FieldFx>().Bind(field, under);
            return field;
        }

        // ------------------------------------------------------------------ effects

        /// <summary>Eases a graphic's colour toward a target; the first value is set at once.</summary>
        sealed class Tint : MonoBehaviour
        {
            Graphic g;
            Color target;
            bool have;
            // How many colours have been set, so a hover can tell whether another came since.
            public int Sets;

            public void Set(Color c)
            {
                // Counts every Set, even of the same colour, so HeaderFx can spot a change made
                // during a hover.
                Sets++;
                if (g == null) g = GetComponent<Graphic>();
                // The first colour applies at once, so a label never fades in from its default.
                if (!have)
                {
                    g.color = c;
                    have = true;
                }
                target = c;
            }

            void Update()
            {
                if (!have || g == null || g.color == target) return;
                // Eases about 23% of the way per frame at 60 fps.
                g.color = Color.Lerp(g.color, target, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
            }
        }

        /// <summary>Lights a header label while the pointer is over it.</summary>
        sealed class HeaderFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            Tint label;
            Color before;
            int mark;

            public void Bind(Tint t)
            {
                label = t;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                Graphic g = label.GetComponent<Graphic>();
                // The colour in place when the pointer arrived is the one restored on exit,
                // unless a new one, such as the active sort's, was set meanwhile.
                before = g.color;
                label.Set(AccentBright);
                mark = label.Sets;
            }

            public void OnPointerExit(PointerEventData e)
            {
                // The colour from before the hover is restored only if nothing else set one
                // meanwhile; otherwise that newer colour stays.
                if (label.Sets == mark) label.Set(before);
            }
        }

        /// <summary>A button's hover, press, on, pulse and disabled looks.</summary>
        sealed class HoverFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            const float Speed = 14f;
            Graphic back;
            Button button;
            Image line;
            TextMeshProUGUI label;
            RectTransform face;
            Color rest;
            Color hover;
            Color labelRest;
            Color labelOn;
            float grow;
            float t;
            float target;
            float pulse;
            float press = 1f;
            float pressTarget = 1f;
            bool on;
            bool disabled;
            bool glintOnHover;
            Sweep glint;

            public void Bind(Graphic g, Color r, Color h, float scale, Image underline, TextMeshProUGUI text, Color labelColour)
            {
                back = g;
                face = (RectTransform)g.transform;
                rest = r;
                hover = h;
                grow = scale;
                button = g.GetComponentInParent<Button>();
                line = underline;
                label = text;
                labelRest = text.color;
                labelOn = labelColour;
            }

            public void SetOn(bool v)
            {
                on = v;
            }

            public void Pulse()
            {
                pulse = 1f;
                PlayGlint();
            }

            public void UseGlint()
            {
                glintOnHover = true;
            }

            void PlayGlint()
            {
                if (glint == null) glint = Sweep.Add(face, 56f, face.rect.height - 4f, 0f, 0.28f);
                glint.Play(-30f, face.rect.width + 30f, 0.35f);
            }

            public void SetDisabledLook(bool v)
            {
                disabled = v;
                // A disabled button drops its hover at once, and OnPointerEnter ignores it while
                // disabled.
                if (v) target = 0f;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                if (disabled) return;
                target = 1f;
                if (glintOnHover) PlayGlint();
            }

            public void OnPointerExit(PointerEventData e)
            {
                target = 0f;
                pressTarget = 1f;
            }

            public void OnPointerDown(PointerEventData e)
            {
                if (!disabled) pressTarget = 0.97f;
            }

            public void OnPointerUp(PointerEventData e)
            {
                pressTarget = 1f;
            }

            void Update()
            {
                float k = 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime);
                // Hover and press ease at about 21% per frame at 60 fps, snapping when close.
                t = Mathf.Abs(t - target) < 0.01f ? target : Mathf.Lerp(t, target, k);
                press = Mathf.Abs(press - pressTarget) < 0.002f ? pressTarget : Mathf.Lerp(press, pressTarget, k);
                // A pulse fades from 1 to 0 in about 0.29 s.
                pulse = Mathf.MoveTowards(pulse, 0f, Time.unscaledDeltaTime * 3.5f);
                // Disabled buttons draw their face at 35% alpha.
                float alpha = disabled ? 0.35f : 1f;
                if (back != null)
                    back.color = Color.Lerp(rest, hover, t) * new Color(1f, 1f, 1f, alpha);
                // A hovered and pressed face is 1.04 * 0.97, about 1.009, in size. It lifts 2
                // units on hover when animations are on.
                face.localScale = Vector3.one * (Mathf.Lerp(1f, grow, t) * press);
                face.anchoredPosition = new Vector2(0f, Plugin.Animate ? 2f * t : 0f);
                if (line != null)
                {
                    // The underline is 2 units at rest, 4 when on, 4.5 when hovered, plus up to 3
                    // more during a pulse.
                    float h = Mathf.Lerp(on ? 4f : 2f, 4.5f, t) + pulse * 3f;
                    line.rectTransform.sizeDelta = new Vector2(0f, h);
                    Color c = line.color;
                    c.a = disabled ? 0.2f : Mathf.Lerp(on ? 1f : 0.8f, 1f, t);
                    line.color = c;
                    if (pulse > 0f) line.color = Color.Lerp(line.color, AccentBright, pulse);
                }
                if (label != null)
                {
                    // The label takes the on colour while on or more than half hovered. Disabled
                    // labels drop to 0.3 alpha.
                    Color want = on || t > 0.5f ? labelOn : labelRest;
                    label.color = Color.Lerp(label.color, new Color(want.r, want.g, want.b, disabled ? 0.3f : 1f),
                        1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
                }
            }
        }

        /// <summary>
        /// A soft bright streak that glides across its parent, once or on a loop. The streak
        /// fades in and out at its ends, so no hard stop shows.
        /// </summary>
        sealed class Sweep : MonoBehaviour
        {
            static Sprite soft;
            RectTransform rt;
            Image img;
            float from;
            float to;
            float peak;
            float period;
            float start = -10f;
            float dur = 0.4f;

            public static Sweep Add(RectTransform parent, float width, float height, float y, float peakAlpha)
            {
                // One 64-pixel strip shared by every sweep. Its alpha is sin squared, 0 at both
                // ends and 1 in the middle, so the streak has no hard edge.
                if (soft == null)
                {
                    Texture2D tex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    for (int i = 0; i < 64; i++)
                    {
                        float s = Mathf.Sin(Mathf.PI * i / 63f);
                        tex.SetPixel(i, 0, new Color(1f, 1f, 1f, s * s));
                    }
                    tex.Apply(false, true);
                    soft = Sprite.Create(tex, new Rect(0f, 0f, 64f, 1f), new Vector2(0.5f, 0.5f), 100f);
                }
                GameObject go = new GameObject("Sweep", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                Image image = go.GetComponent<Image>();
                image.sprite = soft;
                image.raycastTarget = false;
                image.color = new Color(AccentBright.r, AccentBright.g, AccentBright.b, 0f);
                RectTransform r = (RectTransform)go.transform;
                r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(width, height);
                r.anchoredPosition = new Vector2(0f, y);
                Sweep sweep = go.AddComponent<Sweep>();
                sweep.rt = r;
                sweep.img = image;
                sweep.peak = peakAlpha;
                return sweep;
            }

            public void Play(float fromX, float toX, float seconds)
            {
                // With animations off this does nothing; start stays in the past and the streak
                // stays hidden.
                if (!Plugin.Animate) return;
                start = Time.unscaledTime;
                from = fromX;
                to = toX;
                dur = seconds / Mathf.Max(0.25f, Plugin.UiSpeed.Value);
                period = 0f;
            }

            public void Loop(float fromX, float toX, float seconds)
            {
                if (!Plugin.Animate) return;
                Play(fromX, toX, seconds);
                // A loop restarts every dur seconds, which Update does by moving start forward.
                period = dur;
            }

            void Update()
            {
                float p = (Time.unscaledTime - start) / dur;
                // A loop that has passed its end moves start forward by one period and recomputes
                // its progress.
                if (period > 0f && p >= 1f)
                {
                    start += period;
                    p = (Time.unscaledTime - start) / dur;
                }
                // Outside a run the streak is transparent. The alpha is written only when it is
                // not already 0.
                if (!(p >= 0f && p <= 1f))
                {
                    if (img.color.a != 0f)
                        img.color = new Color(img.color.r, img.color.g, img.color.b, 0f);
                    return;
                }
                rt.anchoredPosition = new Vector2(Mathf.Lerp(from, to, Ease(p)), rt.anchoredPosition.y);
                // The alpha rises and falls as sin(pi p), scaled by the peak and the particles
                // setting.
                float a = Mathf.Sin(Mathf.PI * p) * peak * Plugin.UiParticles.Value;
                img.color = new Color(AccentBright.r, AccentBright.g, AccentBright.b, a);
            }
        }

        /// <summary>A row's hover, focus, flash and entrance looks.</summary>
        sealed class RowFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            Image back;
            RectTransform bar;
            CanvasGroup group;
            Outline ring;
            RectTransform rt;
            bool chosen;
            Sweep sweep;
            Sweep trail;
            TextMeshProUGUI nameLabel;
            Color nameRest;
            float t;
            float target;
            float focus;
            float focusTarget;
            float lastLit;
            float start = -1f;
            float flashAt = -10f;

            public void Bind(Image b, RectTransform hoverBar, CanvasGroup g, Outline o, bool isChosen)
            {
                back = b;
                bar = hoverBar;
                group = g;
                ring = o;
                chosen = isChosen;
                rt = (RectTransform)transform;
            }

            public void Enter(float delay)
            {
                // The row stays invisible until the delay has passed; Update then fades it in.
                start = Time.unscaledTime + delay;
                group.alpha = 0f;
            }

            public void SetFocus(bool f)
            {
                focusTarget = f ? 1f : 0f;
            }

            public void Flash()
            {
                flashAt = Time.unscaledTime;
            }

            public void FlashAt(float when)
            {
                flashAt = when;
            }

            public void Glint(Sweep s, Sweep lower, TextMeshProUGUI name)
            {
                sweep = s;
                trail = lower;
                nameLabel = name;
                nameRest = name.color;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                target = 1f;
                Cross();
            }

            public void OnPointerExit(PointerEventData e)
            {
                target = 0f;
            }

            void Cross()
            {
                if (sweep == null || rt == null) return;
                sweep.Play(-90f, rt.rect.width + 90f, 0.45f);
                trail.Play(-60f, rt.rect.width + 60f, 0.6f);
            }

            void Update()
            {
                float k = 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime);
                t = Mathf.Abs(t - target) < 0.01f ? target : Mathf.Lerp(t, target, k);
                focus = Mathf.Abs(focus - focusTarget) < 0.01f ? focusTarget : Mathf.Lerp(focus, focusTarget, k);
                float lit = Mathf.Max(t, focus);
                // Focus sweeps the row when it brings the row past half lit. A pointer sweeps it
                // on entering instead.
                if (focusTarget > 0f && lastLit < 0.5f && lit >= 0.5f) Cross();
                lastLit = lit;
                // Names already dimmed, such as unnamed rows at 0.5 alpha, keep their tone and do
                // not brighten.
                if (nameLabel != null && nameRest.a > 0.9f)
                    nameLabel.color = Color.Lerp(nameRest, AccentBright, lit);
                // The background moves from rest, or from the chosen tint, toward the hover wash
                // by the larger of hover and focus.
                back.color = Color.Lerp(chosen ? RowChosen : RowRest,
                    new Color(RowHover.r, RowHover.g, RowHover.b, RowHover.a * Plugin.UiHover.Value), lit);
                // Zero before flashAt, then it fades from full to none over 0.35 s.
                float flash = Time.unscaledTime < flashAt ? 0f : 1f - Ease((Time.unscaledTime - flashAt) / 0.35f);
                if (flash > 0f)
                    back.color = Color.Lerp(back.color, new Color(AccentBright.r, AccentBright.g, AccentBright.b, 0.6f), flash);
                // The linked row's bar is always at least 4 wide, up to 6 when lit; other rows
                // show it only while lit, up to 4.
                bar.sizeDelta = new Vector2(chosen ? Mathf.Max(4f, 4f + lit * 2f) : 4f * lit, bar.sizeDelta.y);
                if (ring != null)
                    ring.effectColor = new Color(Accent.r, Accent.g, Accent.b,
                        focus * (0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 5f)));
                if (start >= 0f)
                {
                    // The entrance is a 0.2 s fade with an 8-unit slide from the left. start
                    // returns to -1 when it ends.
                    float f = Ease((Time.unscaledTime - start) / 0.2f);
                    group.alpha = f;
                    rt.anchoredPosition = new Vector2(-8f * (1f - f), rt.anchoredPosition.y);
                    if (f >= 1f) start = -1f;
                }
            }
        }

        /// <summary>Brightens and thickens a text box's underline while it is focused.</summary>
        sealed class FieldFx : MonoBehaviour
        {
            TMP_InputField field;
            Image line;
            float f;

            public void Bind(TMP_InputField input, RectTransform underline)
            {
                field = input;
                line = underline.GetComponent<Image>();
            }

            void Update()
            {
                // Focus eases the underline in over 0.125 s, from 0.45 alpha and 2 units to full
                // alpha and 3.5 units.
                f = Mathf.MoveTowards(f, field != null && field.isFocused ? 1f : 0f, Time.unscaledDeltaTime * 8f);
                line.color = new Color(Accent.r, Accent.g, Accent.b, Mathf.Lerp(0.45f, 1f, f));
                line.rectTransform.sizeDelta = new Vector2(0f, Mathf.Lerp(2f, 3.5f, f));
            }
        }
    }
}
