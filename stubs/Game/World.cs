// Stand-in for the host game's world, network and HUD (not the game itself): the object database, the
// network scene, time and object ownership, effect lists, the HUD's Eitr bar, the enemy HUD's name and
// health entries, and the game's small utilities. Plain members only, as the plugin and example call them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class Piece : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    /// <summary>
    /// Copies only the status-effect list; the game's CopyOtherDB also copies items and recipes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
}

public class ZDO
{
    public int m_prefab;
    public Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(int prefab, Vector3 position) { m_prefab = prefab; m_position = position; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var value) ? value : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid;
    private double m_netTime;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    public long GetUID() => m_uid;
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake() => m_zdo = m_initZDO;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.instance.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    // The object for a network object: its prefab, instantiated at its position and bound to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = m_prefabs.Find(p => p.name.GetStableHashCode() == zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.m_position, Quaternion.identity); }
        finally { ZNetView.m_initZDO = null; }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    /// <summary>
    /// Ignores the variant argument and parents each instance to any given parent; the game's
    /// effect list skips entries of another variant and attaches only entries marked to attach.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect.m_prefab == null) continue;
            var instance = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) instance.transform.SetParent(baseParent, true);
            instance.transform.localScale = Vector3.one * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class GuiBar : MonoBehaviour
{
    public bool m_smoothDrain = true;
    public bool m_smoothFill;
    public float m_value, m_maxValue = 1f, m_width;
    public Color m_color = Color.white;

    public void SetMaxValue(float value) => m_maxValue = value;
    /// <summary>
    /// Sets the shown value at once; the game's bar moves toward a new value over frames when
    /// smooth drain or fill is on.
    /// </summary>
    public void SetValue(float value) => m_value = value;

    public void SetWidth(float width)
    {
        m_width = width;
        ((RectTransform)transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }

    public void SetColor(Color color)
    {
        m_color = color;
        var image = GetComponent<Image>();
        if (image) image.color = color;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root, m_eitrBarRoot;
    public GuiBar m_eitrBarFast, m_eitrBarSlow;
    public TMP_Text m_eitrText;
    public bool m_userHidden;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => !m_userHidden && m_rootObject && m_rootObject.activeInHierarchy;
}

// Name and health entries over the characters near the camera, placed at their projected top points.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 15f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        var camera = Utils.GetMainCamera();
        var shown = new HashSet<Character>();
        foreach (var character in camera ? Character.GetAllCharacters() : new List<Character>())
        {
            if (character == Player.m_localPlayer || character.IsBoss() || character.IsDead()) continue;
            var top = character.GetTopPoint();
            var screen = camera.WorldToScreenPoint(top);
            if (screen.z <= 0f || Vector3.Distance(top, camera.transform.position) > m_maxShowDistance) continue;
            if (!m_huds.TryGetValue(character, out var hud))
            {
                var gui = Instantiate(m_baseHud, m_hudRoot.transform, false);
                gui.SetActive(true);
                gui.transform.Find("Name").GetComponent<TMP_Text>().text = character.m_name;
                m_huds.Add(character, hud = new HudData { m_character = character, m_gui = gui });
            }
            hud.m_gui.transform.position = new Vector3(screen.x, screen.y, 0f);
            shown.Add(character);
        }
        foreach (var gone in m_huds.Keys.Where(c => !shown.Contains(c)).ToList())
        {
            Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    /// <summary>
    /// Returns the plain camera projection; the game's version scales it for a render resolution
    /// that differs from the screen's.
    /// </summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}

public static class StringExtensionMethods
{
    // The same value on every run and every peer (32-bit FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 2166136261u;
            // Hashes from this stub match no hash the game stores, since the game's stable hash
            // uses a different algorithm.
            foreach (var c in text) hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }
    }
}
