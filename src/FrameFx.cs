/*
 * Builds the menu frame from three embedded resources (a text layout, a steel texture and a glow
 * atlas) and then animates it. Build parses the layout and places a fill panel, the steel image
 * and one glow image per slice line under a new root. It returns the component, or logs and
 * returns null when any piece is missing or malformed. Open, Close, Pulse and Retract only set the
 * phase and time stamps on the shared clock since. Update advances that clock, and Apply turns the
 * phase and stamps into alphas for the steel, fill, slices and the optional streams added by
 * AddStreams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Worldgate
{
    /// The menu portal's frame: the steel art drawn beneath the page, with its light slices opening, pulsing, dimming and closing. These run in unscaled time, so a slowed game does not slow the controls.
    internal sealed class FrameFx : MonoBehaviour
    {
        // the art's pixel size.
        public const float ArtW = 1448f, ArtH = 1064f;

        /// <summary>
        /// Chosen per slice in Build from its name: a name starting eye, exactly valknut, or
        /// starting tree; any other name falls to Path.
        /// </summary>
        private enum Kind { Path, Tree, Eye, Valknut }

        /// <summary>
        /// While Closed, Update returns at once. Opening becomes Open once since reaches OpenTime,
        /// and Closing becomes Closed once it reaches CloseTime.
        /// </summary>
        private enum Phase { Closed, Opening, Open, Closing }
        /// <summary>
        /// For Path and Tree, S is the layout step divided by the largest step of that kind, so
        /// with a largest path step of 8, a step of 2 gives 0.25.
        /// </summary>
        private sealed class Slice
        {
            public Image Img;
            public Kind Kind;
            public float S;                       // position along its run, 0..1
            /// <summary>
            /// Three point seven times the slice's one-based order in the layout, used as the
            /// second Perlin coordinate so each eye flickers on its own curve.
            /// </summary>
            public float Seed;
            /// <summary>
            /// Starting at -1 makes the first Apply write, since any alpha in 0..1 differs from it
            /// by more than the threshold.
            /// </summary>
            public float Last = -1f;              // the alpha last written, so a still frame does not write it again
        }

        private Phase phase = Phase.Closed;
        /// <summary>
        /// Reset to zero by Open and Close and advanced only by Update; pulse, retract and stream
        /// times are kept as readings of this clock.
        /// </summary>
        private float since;
        private Image baseImg, fill;
        private readonly List<Slice> slices = new List<Slice>();
        /// <summary>
        /// Minus ten lies well before the pulse and retract windows (under 0.8s), so nothing shows
        /// until Pulse or Retract is called.
        /// </summary>
        private float pulseAt = -10f, retractAt = -10f;

        // the stream : a wash of light along a line, out from the row on both sides.
        private RectTransform streamL, streamR;
        private Image streamImgL, streamImgR;
        /// <summary>
        /// streamY is the row the stream runs along, and streamHalf is the longest each side grows.
        /// </summary>
        private float streamAt = -10f, streamY, streamHalf;

        private CanvasGroup group;
        /// <summary>
        /// Lengths of the opening and closing, in the sped-up seconds of since.
        /// </summary>
        private const float OpenTime = 0.65f, CloseTime = 0.30f;

        public bool Done => phase == Phase.Closed || (phase == Phase.Closing && since >= CloseTime);
        /// <summary>
        /// Keeps the art's aspect: a width of 724 gives a height of 532.
        /// </summary>
        public static float Height(float width) { return width * ArtH / ArtW; }

        /// <summary>
        /// When false, Apply holds every slice at 0.85 instead of animating it.
        /// </summary>
        private static bool On { get { return Plugin.Animate; } }
        /// <summary>
        /// Multiplies the clock rate: at 2, the 0.65s opening takes about 0.33 real seconds.
        /// </summary>
        private static float Speed { get { return Mathf.Max(0.25f, Plugin.UiSpeed.Value); } }  // never a full stop : a frozen frame reads as a broken one

        /// <summary>
        /// On a missing resource, an unreadable layout or any exception, it returns null with
        /// openingUnits left at zero, so the caller can fall back to a plain panel.
        /// </summary>
        public static FrameFx Build(RectTransform stage, float width, Color fillColour, out Vector2 openingUnits)
        {
            openingUnits = Vector2.zero;
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                // Layout lines are space-separated. opening and fill carry four ints (left, top,
                // right, bottom in art pixels), atlas carries two (the second is read as the atlas
                // height), and slice lines carry name, step, x, y, w, h, atlas x and atlas y.
                string layout = Text(a, "frame_layout.txt");
                Texture2D baseTex = Load(a, "frame_base.ctex");
                Texture2D glow = Load(a, "frame_glow.ctex");
                // Checked only after all three loads, so one message covers any missing piece.
                if (layout == null || baseTex == null || glow == null)
                {
                    Plugin.Log.LogWarning("Portal Network: the menu frame pieces are missing; plain panel used");
                    return null;
                }

                // Stage units per art pixel: a width of 724 gives 0.5.
                float unit = width / ArtW;
                int[] opening = null, fillUnits = null, atlas = null;
                List<string[]> parts = new List<string[]>();
                foreach (string raw in layout.Split('\n'))
                {
                    // Trim drops a trailing carriage return. Lines with under two fields or an
                    // unknown keyword are skipped, and a repeated opening, fill or atlas line
                    // replaces the earlier one.
                    string[] f = raw.Trim().Split(' ');
                    if (f.Length >= 2)
                    {
                        if (f[0] == "opening") { opening = Ints(f, 1, 4); }
                        else if (f[0] == "fill") { fillUnits = Ints(f, 1, 4); }
                        else if (f[0] == "atlas") { atlas = Ints(f, 1, 2); }
                        else if (f[0] == "slice") { parts.Add(f); }
                    }
                }
                // A layout with no slice lines is rejected rather than giving a frame with no
                // light.
                if (opening == null || fillUnits == null || atlas == null || parts.Count == 0)
                {
                    Plugin.Log.LogWarning("Portal Network: the menu frame layout is not readable; plain panel used");
                    return null;
                }

                GameObject root = new GameObject("Frame", typeof(RectTransform));
                root.transform.SetParent(stage, false);
                RectTransform rt = (RectTransform)root.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(width, Height(width));

                // the opening is seated on the stage's centre : its own centre minus the frame's centre (at 724,532), turned the way the stage counts up.
                float ox = (opening[0] + opening[2]) / 2f, oy = (opening[1] + opening[3]) / 2f;
                // Example: an opening spanning x 600..900 and y 400..700 has its centre at
                // 750,550, so at unit 0.5 the frame moves by (-13, 9).
                rt.anchoredPosition = new Vector2(-(ox - 724f) * unit, (oy - 532f) * unit);
                // The same opening at unit 0.5 gives 150 by 150 stage units.
                openingUnits = new Vector2((opening[2] - opening[0]) * unit, (opening[3] - opening[1]) * unit);

                // Update does nothing while phase is Closed, so nothing animates until Open.
                FrameFx fx = root.AddComponent<FrameFx>();
                fx.group = root.AddComponent<CanvasGroup>();

                // what belongs behind the steel.
                fx.fill = Part(rt, "Fill", fillColour, fillUnits[0] * unit, fillUnits[1] * unit, (fillUnits[2] - fillUnits[0]) * unit, (fillUnits[3] - fillUnits[1]) * unit);

                // the steel, whole, and then its light, slice by slice.
                fx.baseImg = Part(rt, "Steel", Color.white, 0f, 0f, width, Height(width));
                fx.baseImg.sprite = UnityEngine.Sprite.Create(baseTex, new Rect(0, 0, baseTex.width, baseTex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);

                // how many steps along the path, and how many up the tree.
                float pathMax = 1f, treeMax = 1f;
                // pathMax and treeMax start at 1, so the divisions below never divide by zero.
                foreach (string[] f in parts)
                {
                    // Path steps are counted only from names starting L or R. Any other unmatched
                    // name still becomes Path below, which is why its S is clamped.
                    if (f[1][0] == 'L' || f[1][0] == 'R') { pathMax = Mathf.Max(pathMax, Int(f[2])); }
                }
                foreach (string[] f in parts)
                {
                    if (f[1].StartsWith("tree")) { treeMax = Mathf.Max(treeMax, Int(f[2])); }
                }
                int seed = 0;
                // Each slice line needs at least nine fields. A shorter one throws, and the catch
                // turns that into a null result with a warning.
                foreach (string[] f in parts)
                {
                    string name = f[1];
                    int s = Int(f[2]);
                    int sx = Int(f[3]), sy = Int(f[4]), sw = Int(f[5]), sh = Int(f[6]);
                    int atlasX = Int(f[7]), atlasY = Int(f[8]);
                    // Placed at its art-pixel rectangle scaled by unit, so it sits over the same
                    // spot of the steel.
                    Image img = Part(rt, name, Color.white, sx * unit, sy * unit, sw * unit, sh * unit);
                    // the atlas counts from the top, the sprite from the bottom.
                    img.sprite = UnityEngine.Sprite.Create(glow, new Rect(atlasX, atlas[1] - atlasY - sh, sw, sh), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                    Slice sl = new Slice { Img = img, Seed = ++seed * 3.7f };
                    if (name.StartsWith("eye")) { sl.Kind = Kind.Eye; }
                    else if (name == "valknut") { sl.Kind = Kind.Valknut; }
                    else if (name.StartsWith("tree")) { sl.Kind = Kind.Tree; sl.S = s / treeMax; }
                    else { sl.Kind = Kind.Path; sl.S = Mathf.Clamp01(s / pathMax); }
                    fx.slices.Add(sl);
                }
                fx.phase = Phase.Closed;
                Plugin.Log.LogInfo("Portal Network menu frame built: " + fx.slices.Count + " light slices.");
                return fx;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Portal Network: the menu frame could not be built, plain panel used: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The invariant culture keeps parsing independent of the player's locale. A non-integer
        /// field throws and ends Build through its catch.
        /// </summary>
        private static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reads n consecutive fields starting at index from: Ints(f, 1, 4) reads fields 1 to 4.
        /// </summary>
        private static int[] Ints(string[] f, int from, int n)
        {
            int[] v = new int[n];
            for (int i = 0; i < n; i++) { v[i] = Int(f[from + i]); }
            return v;
        }

        /// <summary>
        /// Positions from the parent's top-left corner with y counted downward, as in the art: x
        /// 10, y 20 becomes anchoredPosition (10, -20).
        /// </summary>
        private static Image Part(RectTransform parent, string name, Color c, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            RectTransform r = (RectTransform)go.transform;
            r.pivot = new Vector2(0f, 1f);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return img;
        }

        private static string Text(Assembly asm, string name)
        {
            // Null when no resource has exactly that manifest name.
            using (Stream s = asm.GetManifestResourceStream(name)) { return s == null ? null : new StreamReader(s).ReadToEnd(); }
        }

        /// <summary>
        /// Expects a 20-byte header whose first four bytes spell CTEX and whose bytes 8..15 hold
        /// width and height as 32-bit ints in the machine's byte order, followed by raw RGBA32
        /// pixels. A missing resource, a short read or a wrong header gives null.
        /// </summary>
        private static Texture2D Load(Assembly asm, string name)
        {
            using (Stream s = asm.GetManifestResourceStream(name))
            {
                if (s == null) { return null; }
                byte[] bytes = new byte[s.Length];
                int got = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends early.
                while (got < bytes.Length)
                {
                    int n = s.Read(bytes, got, bytes.Length - got);
                    if (n <= 0) { return null; }

                    got += n;
                }
                if (bytes.Length < 20 || bytes[0] != 'C' || bytes[1] != 'T' || bytes[2] != 'E' || bytes[3] != 'X')
                {
                    return null;
                }

                int w = BitConverter.ToInt32(bytes, 8), h = BitConverter.ToInt32(bytes, 12);
                byte[] raw = new byte[bytes.Length - 20];
                Array.Copy(bytes, 20, raw, 0, raw.Length);
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = name;
                tex.LoadRawTextureData(raw);
                // Uploads to the GPU without building mipmaps and leaves the texture readable.
                tex.Apply(false, false);
                return tex;
            }
        }

        // the stream : grows outward from the row (0.15-0.50s), then darkens.
        public void AddStreams(RectTransform stage, float halfWidth)
        {
            // Optional: without AddStreams, UpdateStream does nothing.
            streamHalf = halfWidth;
            // The left streak pivots on its right edge and the right one on its left edge, so
            // widening both grows them outward from the centre.
            streamL = Streak(stage, "StreamL", new Vector2(1f, 0.5f), out streamImgL);
            streamR = Streak(stage, "StreamR", new Vector2(0f, 0.5f), out streamImgR);
        }

        private static RectTransform Streak(RectTransform stage, string name, Vector2 pivot, out Image img)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(stage, false);
            img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = new Color(0.57f, 0.93f, 0.96f, 0f);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = pivot;
            // Zero wide and transparent, so it stays invisible until UpdateStream sizes it.
            r.sizeDelta = new Vector2(0f, 3f);
            return r;
        }

        /// <summary>
        /// Clearing the pulse, retract and stream stamps keeps a stale effect from replaying. The
        /// immediate Apply shows the opening's first state at once, with the steel at alpha zero.
        /// </summary>
        public void Open() { phase = Phase.Opening; since = 0f; pulseAt = retractAt = -10f; streamAt = -10f; Apply(); }

        public void Close()
        {
            // A repeated Close does not restart the fade. A Close during Opening cuts it short.
            if (phase == Phase.Closed || phase == Phase.Closing) { return; }
            phase = Phase.Closing;
            since = 0f;
        }

        /// <summary>
        /// The slices answer 0.35 to 0.8s after this call, and the stream, if AddStreams was
        /// called, from 0.15 to 0.5s.
        /// </summary>
        public void Pulse(float rowY)
        {
            pulseAt = since;                    // the frame's light answers once
            streamY = rowY;                     // the stream runs out along this row
            streamAt = since;
        }

        /// <summary>
        /// The dip runs over the next 0.45s of the clock.
        /// </summary>
        public void Retract() { retractAt = since; }

        private void Update()
        {
            if (phase == Phase.Closed) { return; }
            since += Time.unscaledDeltaTime * Speed;
            if (phase == Phase.Opening && since >= OpenTime) { phase = Phase.Open; }
            // The clock advances before Closed is set, so Apply is skipped from the frame the
            // close completes onward.
            if (phase == Phase.Closing && since >= CloseTime) { phase = Phase.Closed; return; }
            Apply();
        }

        // a cubic ease-out.
        private static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t) * (1f - t); }

        // a sine bump over [a,b] : nought outside them.
        private static float Bump(float t, float a, float b) { return (t <= a || t >= b) ? 0f : Mathf.Sin(Mathf.PI * (t - a) / (b - a)); }

        // a Gaussian, 1 at zero.
        private static float Gauss(float d, float w) { return Mathf.Exp(-(d / w) * (d / w)); }

        /// <summary>
        /// Recomputes every alpha from since alone, so calling it twice at the same time changes
        /// nothing.
        /// </summary>
        private void Apply()
        {
            float t = since;
            bool animate = On;
            float ambient = Plugin.UiAmbient.Value;  // ambient: the level the steady light settles at
            bool runes = Plugin.UiRunes.Value;       // runes: the sweep along the path
            float closeT = phase == Phase.Closing ? since : -1f;
            // The steel and fill fade in over the first 0.15s of opening. With animation off they
            // are whole at once.
            float frameAlpha = (phase == Phase.Opening) & animate ? Ease(t / 0.15f) : 1f;

            // When closing, this replaces the fade-in. The frame is whole until 0.2s and gone by
            // 0.3s: at 0.25s, Ease(0.5) is 0.875, so alpha is 0.125.
            if (closeT >= 0f) { frameAlpha = 1f - Ease((closeT - 0.2f) / 0.1f); }
            baseImg.color = new Color(1f, 1f, 1f, frameAlpha);
            // Keeps the fill's own colour from Build and caps its alpha at 0.95.
            fill.color = new Color(fill.color.r, fill.color.g, fill.color.b, 0.95f * frameAlpha);
            UpdateStream();
            // Time since the last pulse or retract. The -10 stamps make these at least 10, outside
            // every window.
            float pN = t - pulseAt, rN = t - retractAt;
            foreach (Slice sl in slices)
            {
                float a;
                // With animation off, slices sit at 0.85 times the frame alpha, with no pulse, dip
                // or staggered close.
                if (!animate) { a = 0.85f; }
                else
                {
                    float onAt, level, appear;
                    switch (sl.Kind)
                    {
                        case Kind.Tree:
                            // Tree slices come on between 0.15 and 0.27s, bottom first, and then
                            // sway between 0.75 and 1 every 4 seconds.
                            onAt = 0.15f + 0.12f * sl.S;                                            // up the tree, in order
                            level = 0.875f + 0.125f * Mathf.Sin(2f * Mathf.PI * t / 4f);
                            break;
                        case Kind.Eye:
                            onAt = 0.28f;
                            level = 0.55f + 0.45f * Mathf.PerlinNoise(t * 0.9f, sl.Seed);         // a flicker, not a blink
                            break;
                        case Kind.Valknut:
                            onAt = 0.55f;
                            // Swings between 0.7 and 1 every 5 seconds.
                            level = 0.7f + 0.3f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * t / 5f));// a breath
                            break;
                        default:
                            // Path slices come on between 0.2 and 0.55s along the path. A bright
                            // head crosses it every 8 seconds, or the level holds at 0.6 with
                            // runes off.
                            onAt = 0.2f + 0.35f * sl.S;
                            float head = Mathf.Repeat(t / 8f, 1f);
                            level = runes ? 0.55f + 0.45f * Gauss(sl.S - head, 0.06f) : 0.6f;    // one gentle sweep along the path
                            break;
                    }
                    // Ambient keeps only that fraction of the dimming: a level of 0.6 becomes 0.8
                    // at ambient 0.5, and any level becomes 1 at ambient 0.
                    level = 1f - (1f - level) * ambient;
                    // Each slice fades in over 0.12s from its onAt. A path slice at S 0.5 starts
                    // at 0.375s and is full at 0.495s.
                    appear = phase == Phase.Opening ? Ease((t - onAt) / 0.12f) : 1f;
                    a = level * appear;
                    // the pulse, once.
                    if (pN >= 0f && pN < 0.8f)
                    {
                        // Eyes and tree peak at 0.45s and the valknut at 0.6s. A bright spot runs
                        // along the path from S 0 at 0.5s to S 1 at 0.65s, so a slice at S 0.5
                        // peaks near 0.575s.
                        if (sl.Kind == Kind.Eye || sl.Kind == Kind.Tree) { a += 0.8f * Bump(pN, 0.35f, 0.55f); }
                        else if (sl.Kind == Kind.Valknut) { a += 0.9f * Bump(pN, 0.5f, 0.7f); }
                        else { a += 1.0f * Gauss(sl.S - Mathf.Clamp01((pN - 0.5f) / 0.15f), 0.12f) * Bump(pN, 0.45f, 0.8f); }
                    }
                    // retracting : a dip, the path's slices in order along it.
                    if (rN >= 0f && rN < 0.45f)
                    {
                        // The valknut dims by up to 75% and the others by up to 50%. Path slices
                        // start their dip S*0.12s late, so the dip runs along the path.
                        float v = Bump(rN, 0f, 0.45f);
                        float from = (sl.Kind == Kind.Path) ? sl.S * 0.12f : 0f;
                        float vv = Bump(rN, from, 0.45f);
                        a *= 1f - (sl.Kind == Kind.Valknut ? 0.75f : 0.5f) * ((sl.Kind == Kind.Path) ? vv : v);
                    }
                    // closing : the valknut first, then the eyes, the tree last; the path in order along it.
                    if (closeT >= 0f)
                    {
                        // Each fades over 0.1s from its start. Path slices near S 1 start at 0s
                        // and those near S 0 at 0.12s.
                        float from = sl.Kind == Kind.Valknut ? 0.03f : sl.Kind == Kind.Eye ? 0.10f : sl.Kind == Kind.Tree ? 0.16f : 0.12f * (1f - sl.S);
                        a *= 1f - Ease((closeT - from) / 0.1f);
                    }
                }

                // written only where it has to change - a still frame costs nothing.
                float alpha = Mathf.Clamp01(a) * frameAlpha;
                // 0.004 is just above one 8-bit alpha step (1/255), so changes too small to show
                // are not written.
                if (Mathf.Abs(alpha - sl.Last) > 0.004f) { sl.Last = alpha; sl.Img.color = new Color(1f, 1f, 1f, alpha); }
            }
        }

        // the stream : out from the row's two edges, then it darkens.
        private void UpdateStream()
        {
            // Without AddStreams, there is nothing to update.
            if (streamL == null) { return; }
            float n = since - streamAt, on, off, aStrip;
            // Outside 0.15 to 0.5s both streaks go transparent, including when streamAt is still
            // -10.
            if (n < 0.15f || n > 0.5f)
            {
                streamImgL.color = streamImgR.color = new Color(0.57f, 0.93f, 0.96f, 0f);
                return;
            }
            // Grows between 0.15 and 0.35s and fades between 0.35 and 0.5s. At 0.25s each side is
            // 0.875 of streamHalf long.
            on = Ease((n - 0.15f) / 0.2f);
            off = 1f - Ease((n - 0.35f) / 0.15f);
            aStrip = 0.9f * off * Plugin.UiParticles.Value;  // particles: how bright the stream is
            Color g = new Color(0.57f, 0.93f, 0.96f, Mathf.Clamp01(aStrip));
            streamImgL.color = streamImgR.color = g;
            // Both sit at the stage's centre on the row's y, and their pivots send them opposite
            // ways.
            streamL.anchoredPosition = streamR.anchoredPosition = new Vector2(0f, streamY);
            streamL.sizeDelta = streamR.sizeDelta = new Vector2(streamHalf * on, 3f);
        }
    }
}
