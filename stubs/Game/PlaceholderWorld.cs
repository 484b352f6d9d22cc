// Stand-in only: a placeholder world in place of the host game's scene, for the host's part (the
// example and the tests). One call loads it: network, object database with a magic shield whose start
// effect is a blank placeholder bubble, network scene with character prefabs, HUD, enemy HUD, main
// camera and the local player. Characters are spawned through the network scene, owned by any peer.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class PlaceholderWorld
{
    public const long LocalPeer = 1, OtherPeer = 2;
    public const string ShieldEffect = "Shield", OtherEffect = "Burning";

    public static Player Create()
    {
        foreach (var old in Resources.FindObjectsOfTypeAll<GameObject>())
            if (old.transform.parent == null) Object.Destroy(old);
        Player.m_localPlayer = null;
        Game.m_worldLevel = 0;

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_uid = LocalPeer;
        var shield = new SE_Shield
        {
            name = ShieldEffect, m_ttl = 120f, m_absorbDamage = 50f, m_absorbDamagePerSkillLevel = 2f, m_absorbDamageWorldLevel = 25f
        };
        shield.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Bubble() } };
        main.AddComponent<ObjectDB>().m_StatusEffects.AddRange(new StatusEffect[] { shield, new StatusEffect { name = OtherEffect, m_ttl = 10f } });
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(CharacterPrefab<Player>("Player", "Player"));
        scene.m_prefabs.Add(CharacterPrefab<Character>("Skeleton_Friendly", "Skeleton"));
        scene.m_prefabs.Add(CharacterPrefab<Character>("Greyling", "Greyling"));

        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 2f, -4f);
        BuildHud();
        BuildEnemyHud();
        return Player.m_localPlayer = (Player)Spawn("Player", Vector3.zero);
    }

    public static Character Spawn(string prefab, Vector3 position, long owner = LocalPeer)
    {
        var zdo = new ZDO(prefab.GetStableHashCode(), position);
        zdo.SetOwner(owner);
        return ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
    }

    private static GameObject CharacterPrefab<T>(string prefabName, string characterName) where T : Character
    {
        var prefab = GameObject.CreatePrefab(prefabName);
        prefab.AddComponent<ZNetView>();
        if (typeof(T) != typeof(Player)) prefab.AddComponent<BaseAI>();
        prefab.AddComponent<T>().m_name = characterName;
        return prefab;
    }

    // A blank bubble: a few particles, a light and a small readable "Sphere" mesh with one material.
    private static GameObject Bubble()
    {
        var bubble = GameObject.CreatePrefab("ShieldBubble");
        var particles = bubble.AddComponent<ParticleSystem>();
        var seeds = new uint[] { 11, 12, 13 };
        var live = new ParticleSystem.Particle[seeds.Length];
        for (var i = 0; i < seeds.Length; i++)
            live[i] = new ParticleSystem.Particle
            {
                randomSeed = seeds[i], startLifetime = 4f, remainingLifetime = 3f - i,
                startColor = new Color(0.6f, 0.4f, 1f, 0.8f), startSize3D = Vector3.one * 0.2f
            };
        particles.SetParticles(live, live.Length);
        var emission = particles.emission;
        emission.rateOverTime = 12f;
        bubble.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { NewMaterial("Particles", ("_TintColor", new Color(0.6f, 0.4f, 1f, 0.5f))) };
        bubble.AddComponent<Light>().intensity = 2f;

        var sphere = new GameObject("Sphere");
        sphere.transform.SetParent(bubble.transform, false);
        var mesh = new Mesh
        {
            name = "Sphere",
            vertices = new[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) }
        };
        mesh.normals = mesh.vertices;
        mesh.tangents = new[] { new Vector4(0f, 0f, 1f, 1f), new Vector4(0f, 0f, -1f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(-1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f) };
        sphere.AddComponent<MeshFilter>().sharedMesh = mesh;
        sphere.AddComponent<MeshRenderer>().sharedMaterials = new[]
        {
            NewMaterial("Shield", ("_Color", new Color(0.6f, 0.3f, 1f, 0.8f)), ("_EmissionColor", new Color(0.4f, 0.2f, 0.8f, 1f)))
        };
        return bubble;
    }

    private static Material NewMaterial(string name, params (string property, Color color)[] colors)
    {
        var material = new Material(Shader.Find(name));
        foreach (var (property, color) in colors) material.SetColor(property, color);
        return material;
    }

    // A screen-space overlay canvas lays out in screen pixels, centred on the screen.
    private static GameObject OverlayCanvas(string name)
    {
        var canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        var rect = (RectTransform)canvas.transform;
        // Unity sizes the rect of a root screen-space overlay canvas to the screen by itself.
        // Here, the size is set by hand instead.
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        rect.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        return canvas;
    }

    private static RectTransform Child(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    // The HUD's Eitr row: its two bars and its text share one subtree under the Eitr bar root.
    private static void BuildHud()
    {
        var hud = OverlayCanvas("Hud").AddComponent<Hud>();
        var root = Child("hudroot", hud.transform, Vector2.zero, Vector2.zero);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        hud.m_rootObject = root.gameObject;
        hud.m_staminaBar2Root = Child("StaminaBar2", root, new Vector2(0f, -400f), new Vector2(144f, 24f));
        hud.m_eitrBarRoot = Child("EitrBar", root, new Vector2(0f, -440f), new Vector2(144f, 24f));
        var bars = Child("Eitr", hud.m_eitrBarRoot, Vector2.zero, new Vector2(128f, 16f));
        hud.m_eitrBarSlow = Child("BarSlow", bars, Vector2.zero, new Vector2(128f, 16f)).gameObject.AddComponent<GuiBar>();
        hud.m_eitrBarSlow.gameObject.AddComponent<Image>();
        hud.m_eitrBarFast = Child("BarFast", bars, Vector2.zero, new Vector2(128f, 16f)).gameObject.AddComponent<GuiBar>();
        hud.m_eitrBarFast.gameObject.AddComponent<Image>().color = new Color(0.3f, 0.5f, 1f);
        hud.m_eitrText = Child("EitrText", bars, Vector2.zero, new Vector2(128f, 16f)).gameObject.AddComponent<TMP_Text>();
        hud.m_eitrText.fontSize = 14f;
    }

    // The enemy HUD's template entry: a "Name" text above a "Health" bar.
    private static void BuildEnemyHud()
    {
        var enemyHud = OverlayCanvas("EnemyHud").AddComponent<EnemyHud>();
        enemyHud.m_hudRoot = enemyHud.gameObject;
        var template = Child("BaseHud", enemyHud.transform, Vector2.zero, new Vector2(100f, 40f));
        template.gameObject.SetActive(false);
        var name = Child("Name", template, new Vector2(0f, 16f), new Vector2(160f, 20f)).gameObject.AddComponent<TMP_Text>();
        name.fontSize = 16f;
        Child("Health", template, Vector2.zero, new Vector2(100f, 8f)).gameObject.AddComponent<Image>().color = Color.white;
        enemyHud.m_baseHud = template.gameObject;
    }
}
