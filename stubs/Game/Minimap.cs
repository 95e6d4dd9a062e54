// Stand-in for the game's map: plain, lets the plug-in run; not the game.
// Remembers which parts of the world the local player has seen, and the point last shown on the
// large map. Its pin-name box is the game's text field that the plug-in copies.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    // The name box of a map pin (hidden), with the game's font.
    public TMP_InputField m_nameInput;

    // Stand-in only: the point last shown on the large map, null before any.
    public Vector3? m_shownPoint;

    // The world is explored in square cells of this size, within ExploreRadius of the player.
    private const float CellSize = 32f;
    private const float ExploreRadius = 100f;
    private readonly HashSet<long> m_explored = new HashSet<long>();
    private long m_lastCell = long.MinValue;

    private void Awake()
    {
        instance = this;
        if (m_nameInput == null)
        {
            GameObject box = new GameObject("PinNameInput", typeof(RectTransform));
            box.transform.SetParent(transform, false);
            box.SetActive(false);
            ((RectTransform)box.transform).sizeDelta = new Vector2(300f, 40f);

            GameObject textArea = new GameObject("Text Area", typeof(RectTransform));
            textArea.transform.SetParent(box.transform, false);
            GameObject textObj = new GameObject("Text", typeof(RectTransform));
            textObj.transform.SetParent(textArea.transform, false);
            TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
            GameObject hintObj = new GameObject("Placeholder", typeof(RectTransform));
            hintObj.transform.SetParent(textArea.transform, false);
            TextMeshProUGUI hint = hintObj.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = new TMP_FontAsset();
            font.name = "Game UI Font";
            text.font = font;
            hint.font = font;
            hint.text = "Name";

            m_nameInput = box.AddComponent<TMP_InputField>();
            m_nameInput.textComponent = text;
            m_nameInput.placeholder = hint;
            m_nameInput.characterLimit = 40;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 p = player.transform.position;
        long cell = Cell(p);
        if (cell == m_lastCell) return;
        m_lastCell = cell;
        int reach = (int)System.Math.Ceiling(ExploreRadius / CellSize);
        int cx = Floor(p.x / CellSize), cz = Floor(p.z / CellSize);
        for (int x = cx - reach; x <= cx + reach; x++)
        {
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                float dx = (x + 0.5f) * CellSize - p.x, dz = (z + 0.5f) * CellSize - p.z;
                if (dx * dx + dz * dz <= ExploreRadius * ExploreRadius) m_explored.Add(Key(x, z));
            }
        }
    }

    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

    private static int Floor(float f) => (int)System.Math.Floor(f);

    private static long Cell(Vector3 p) => Key(Floor(p.x / CellSize), Floor(p.z / CellSize));

    // Whether the player has seen this spot on the map.
    public bool IsExplored(Vector3 p)
    {
        return m_explored.Contains(Cell(p));
    }

    // Opens the large map centred on the point.
    public void ShowPointOnMap(Vector3 point)
    {
        m_shownPoint = point;
    }
}
