// The host's part, since the game cannot be had here: loads the placeholder world and the plugin as the
// loader does, plays a short session through the game's frames and prints what the player's screen shows.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

var player = PlaceholderWorld.Create();
var plugin = Chainloader.LoadPlugin<ImprovedMagicShield.Plugin>();
Console.WriteLine("Settings: " + System.IO.Path.GetRelativePath(Environment.CurrentDirectory, plugin.Config.ConfigFilePath));
// Effects are looked up by the stable hash of their name, the value NameHash gives.
int shield = PlaceholderWorld.ShieldEffect.GetStableHashCode();
EngineLoop.Run(0.5f);

Step("1. You cast a shield; your skeleton is shielded by a hit; a greyling stands 20 m away, shielded too.");
// The world's shield absorbs 50 plus 2 per skill level at world level 0, so skill 75 gives the
// player 50 + 2 × 75 = 200.
player.GetSEMan().AddStatusEffect(shield, true, 0, 75f);
var skeleton = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(0f, 0f, 5f));
// A zero-damage hit carrying the hash adds the shield in RPC_Damage: 150 here at skill 50, and 100
// for the greyling at skill 25.
skeleton.RPC_Damage(0, new HitData { m_statusEffectHash = shield, m_skillLevel = 50f });
// Its top point is about 24 m from the camera at (0, 2, -4), past the enemy HUD's 15 m, yet about
// 20 m from the player, inside the 30 m view range.
var greyling = PlaceholderWorld.Spawn("Greyling", new Vector3(2f, 0f, 20f));
greyling.RPC_Damage(0, new HitData { m_statusEffectHash = shield, m_skillLevel = 25f });
Show(1f, "after a second");

Step("2. The skeleton takes 40 damage, you take 60; a weaker recast (100) is refused, a stronger one (150) accepted.");
skeleton.RPC_Damage(0, new HitData { m_damage = 40f });
player.RPC_Damage(0, new HitData { m_damage = 60f });
Show(0.5f, "after the damage");
// With 60 taken, 140 of the player's 200 is left; skill 25 here is worth 50 + 2 × 25 = 100, and
// skill 50 below is worth 150.
player.GetSEMan().AddStatusEffect(shield, true, 0, 25f);
Show(0.5f, "after the weaker recast");
player.GetSEMan().AddStatusEffect(shield, true, 0, 50f);
Show(0.5f, "after the stronger recast");

Step("3. Six quiet seconds pass; then the greyling is alerted and targets you.");
Show(6f, "after six quiet seconds");
greyling.GetBaseAI().SetAlerted(true);
Show(0.5f, "after the greyling targets you");

Step("4. The game quits.");
UnityEngine.Object.Destroy(plugin.gameObject);
Show(0.1f, "after the plugin's OnDestroy");

static void Step(string text) => Console.WriteLine(Environment.NewLine + "== " + text);

// Runs the seconds of frames, then reads the screen as the last frame left it.
static void Show(float seconds, string when)
{
    EngineLoop.Run(seconds);
    Console.WriteLine($"-- {when} (game time {Time.time:0.0} s)");
    // FindObjectsOfTypeAll also returns prefabs, which lie in no valid scene, so only live objects
    // are kept.
    var objects = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.scene.IsValid()).ToList();
    var bar = objects.FirstOrDefault(o => o.name == "ImprovedMagicShield.ResourceBar");
    if (bar == null || !bar.activeInHierarchy) Console.WriteLine("   shield bar: hidden");
    else
    {
        var fill = bar.GetComponentsInChildren<GuiBar>()[1];
        Console.WriteLine($"   shield bar: \"{bar.GetComponentInChildren<TMP_Text>().text}\" width {fill.m_width:0.#}, " +
            $"fill {fill.m_value:0%}, opacity {bar.GetComponent<CanvasGroup>().alpha:0.##}");
    }
    foreach (var label in objects.Where(o => o.name == "ImprovedMagicShield.Protection" && o.activeInHierarchy))
        Console.WriteLine($"   label over {label.transform.parent.Find("Name").GetComponent<TMP_Text>().text}: " +
            $"\"{label.GetComponent<TMP_Text>().text}\" (native, {(label.transform.localPosition.y > 0 ? "above the name" : "below the health bar")})");
    foreach (var label in GUI.drawn.Where(l => l.textColor != Color.black))
        Console.WriteLine($"   label \"{label.text}\" (IMGUI) at screen ({label.position.x:0}, {label.position.y:0})");
    foreach (var outline in objects.Where(o => o.name == "ImprovedMagicShield.HealthOutline" && o.activeInHierarchy))
        Console.WriteLine($"   health outline over {outline.transform.parent.parent.Find("Name").GetComponent<TMP_Text>().text}: " +
            $"length {((RectTransform)outline.transform.Find("Progress")).anchorMax.x:0%}");
    // Start effects are cloned under the character they start on, so this keeps only the player's
    // own bubble.
    foreach (var bubble in objects.Where(o => o.name == "ShieldBubble(Clone)" && o.transform.parent == Player.m_localPlayer.transform))
    {
        var sphere = bubble.transform.Find("Sphere");
        Console.WriteLine($"   your shield bubble: colour " +
            $"{sphere.GetComponent<MeshRenderer>().sharedMaterials[0].GetColor("_Color")}, light " +
            $"{bubble.GetComponent<Light>().intensity:0.##}, width {sphere.GetComponent<MeshFilter>().sharedMesh.bounds.size.x:0.##}");
    }
}
