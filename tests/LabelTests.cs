/*
 * Tests the remaining-protection label on characters in three forms. Close up it is a native TMP
 * label inside the enemy HUD entry, and past HUD range it is a shadowed GUI.Label. The third form
 * is the ZDO values an owner publishes and other peers read. Each test starts a Session with
 * Shown, spawns characters with PlaceholderWorld, casts on or hits them, and runs EngineLoop for a
 * while before reading what is shown. Native finds live labels by object name and keys them by the
 * Name text beside them. Drawn reads what GUI.Label recorded.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class LabelTests
{
    // The ZDO keys every peer reads, so they must not change between versions.
    static int Key(string name) => ("Belbevel.ImprovedMagicShield." + name).GetStableHashCode();
    static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Network time in milliseconds, the unit in which the sample and activity timestamps are
    /// compared.
    /// </summary>
    static long NowMs => (long)(ZNet.instance.GetTimeSeconds() * 1000);

    // Active native labels by the name shown in their enemy HUD entry.
    static Dictionary<string, TMP_Text> Native() => Resources.FindObjectsOfTypeAll<GameObject>()
        .Where(o => o.name == "ImprovedMagicShield.Protection" && o.activeInHierarchy)
        .ToDictionary(o => o.transform.parent.Find("Name").GetComponent<TMP_Text>().text, o => o.GetComponent<TMP_Text>());

    /// <summary>
    /// Each IMGUI label records a shadow entry and a text entry, so one label appears twice.
    /// </summary>
    static string[] Drawn() => GUI.drawn.Select(l => l.text).ToArray();

    static Session Shown() => new Session("Show remaining protection");

    [Fact]
    public void OwnedFriendlySkeletonShowsNativeLabelAboveItsNameThatFollowsDamage()
    {
        using var session = Shown();
        var skeleton = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(0f, 0f, 5f));
        Session.Cast(skeleton, 50);
        EngineLoop.Run(0.5f);
        // Native label on the friendly skeleton; a hit of 40 later takes it from 150 to 110.
        var label = Native()["Skeleton"];
        Assert.Equal("150", label.text);
        // The label sits above the sibling Name element in the HUD entry.
        Assert.True(label.transform.localPosition.y > label.transform.parent.Find("Name").localPosition.y);
        Session.Hit(skeleton, 40);
        EngineLoop.Run(0.2f);
        Assert.Equal("110", Native()["Skeleton"].text);
        // A native label replaces the IMGUI one, so nothing was drawn.
        Assert.Empty(Drawn());
        Assert.DoesNotContain("[Error", session.Log.ToString());
    }

    [Fact]
    public void AnotherPeersSampleShowsOnlyWhileFreshAndPublishedByTheCurrentOwner()
    {
        using var session = Shown();
        // Owned by another peer, so the label can only come from the values that Publish writes.
        var greyling = PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 5f), PlaceholderWorld.OtherPeer);
        void Publish()
        {
            var zdo = Zdo(greyling);
            // The sample and activity times are stamped now, which makes the sample fresh.
            zdo.Set(Key("Protection"), 100f); zdo.Set(Key("SampleTime"), NowMs);
            zdo.Set(Key("Publisher"), PlaceholderWorld.OtherPeer); zdo.Set(Key("ActivityTime"), NowMs);
        }
        EngineLoop.Run(0.2f);
        Publish();
        EngineLoop.Run(0.2f);
        Assert.Equal("100", Native()["Greyling"].text);
        EngineLoop.Run(3f); // no new sample: three seconds old
        Assert.Empty(Native());
        Publish();
        EngineLoop.Run(0.2f);
        Assert.Single(Native());
        Zdo(greyling).SetOwner(3); // ownership moved; the old owner's sample stays behind
        EngineLoop.Run(0.2f);
        Assert.Empty(Native());
        Assert.Empty(Drawn());
    }

    [Fact]
    public void NoLabelOnTheLocalPlayerPastSixtyMetresBehindTheCameraOrOffScreen()
    {
        using var session = Shown();
        Session.Cast(session.Player, 25);
        // Cast at 70 m, behind the camera, and well off to the side. None of these gets a label,
        // and neither does the local player.
        foreach (var at in new[] { new Vector3(0f, 0f, 70f), new Vector3(0f, 0f, -10f), new Vector3(30f, 0f, 16f) })
            Session.Cast(PlaceholderWorld.Spawn("Greyling", at), 25);
        Session.Cast(PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 50f)), 5); // 54 m, in view: shown
        EngineLoop.Run(0.5f);
        // One label, drawn as shadow and text.
        Assert.Equal(new[] { "60", "60" }, Drawn());
        // At 54 m it is past the enemy HUD range, so only IMGUI draws it.
        Assert.Empty(Native());
    }

    [Fact]
    public void PlayersGoAboveTheNameOthersBelowNameAndHealth_SizedAndMovedBySettings()
    {
        using var session = Shown();
        session.Set("2 - Display", "Label scale (%)", 150);
        session.Set("2 - Display", "Label vertical offset", 10);
        Session.Cast(PlaceholderWorld.Spawn("Player", new Vector3(-2f, 0f, 6f)), 25);
        Session.Cast(PlaceholderWorld.Spawn("Greyling", new Vector3(2f, 0f, 6f)), 25);
        EngineLoop.Run(0.5f);
        var labels = Native();
        // Name spans y 6..26 and health -4..4 in the entry; font 20 x 150% = 30 in a box 60 high.
        Assert.Equal(26f + 4f + 30f + 10f, labels["Player"].transform.localPosition.y, 3);
        Assert.Equal(-4f - 4f - 30f + 10f, labels["Greyling"].transform.localPosition.y, 3);
        Assert.All(labels.Values, l => Assert.Equal(30f, l.fontSize));
    }

    [Fact]
    public void PastTheEnemyHudRangeAShadowedImguiLabelIsDrawnAndFadesAfterFiveQuietSeconds()
    {
        using var session = Shown();
        var greyling = PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 16f)); // 20 m from the camera
        Session.Cast(greyling, 25);
        EngineLoop.Run(0.5f);
        Assert.Empty(Native());
        // The IMGUI label is anchored 0.3 above the character's top point.
        var point = Camera.main.WorldToScreenPoint(greyling.GetTopPoint() + Vector3.up * 0.3f);
        var shadow = GUI.drawn[0];
        var text = GUI.drawn[1];
        Assert.Equal(new[] { "100", "100" }, Drawn());
        Assert.Equal(Color.black, shadow.textColor);
        Assert.Equal(new Color(0.85f, 0.65f, 1f), text.textColor);
        // The shadow is drawn first, one pixel right of and below the text.
        Assert.Equal(text.position.x + 1f, shadow.position.x, 3);
        Assert.Equal(text.position.y + 1f, shadow.position.y, 3);
        // Centred horizontally on the projected point.
        Assert.Equal(point.x, text.position.x + text.position.width / 2f, 3);
        // Below the projected point by the 8-pixel gap, moved down by the default offset of -20.
        Assert.Equal(Screen.height - point.y + 8f + 20f, text.position.y, 3);
        // Font 20 × 80% = 16, with the box twice the font size, as in the 150% test.
        Assert.Equal(16f, text.position.height / 2f); // default scale 80%
        // Five and a half seconds with no change hides the label, and a new hit shows it again.
        EngineLoop.Run(5.5f);
        Assert.Empty(Drawn());
        Session.Hit(greyling, 10);
        EngineLoop.Run(0.2f);
        Assert.Equal(new[] { "90", "90" }, Drawn());
    }

    [Fact]
    public void OwnerPublishesItsSampleKeepsItFreshAndWritesZeroWhenTheShieldEndsOrTheModStops()
    {
        using var session = Shown();
        var greyling = PlaceholderWorld.Spawn("Greyling", new Vector3(0f, 0f, 5f));
        var zdo = Zdo(greyling);
        Session.Cast(greyling, 25);
        // Three seconds lets the owner refresh its sample, which is at most 600 ms old afterwards.
        EngineLoop.Run(3f);
        Assert.Equal(100f, zdo.GetFloat(Key("Protection")));
        Assert.Equal(100f, zdo.GetFloat(Key("Capacity")));
        Assert.Equal(PlaceholderWorld.LocalPeer, zdo.GetLong(Key("Publisher")));
        Assert.InRange(NowMs - zdo.GetLong(Key("SampleTime")), 0, 600);
        Assert.Equal(zdo.GetLong(Key("SampleTime")), zdo.GetLong(Key("CapacitySampleTime")));
        // The activity time stays at the cast and is not moved by the refreshes.
        Assert.InRange(zdo.GetLong(Key("ActivityTime")), 0, 100); // the cast, at the start
        Session.Hit(greyling, 100);
        EngineLoop.Run(0.2f);
        // Breaking the shield writes zero protection.
        Assert.Equal(0f, zdo.GetFloat(Key("Protection")));
        Session.Cast(greyling, 25);
        EngineLoop.Run(0.2f);
        Assert.Equal(100f, zdo.GetFloat(Key("Protection")));
        // Destroying the plugin writes zero at once, before any frame runs.
        Object.Destroy(session.Plugin.gameObject);
        Assert.Equal(0f, zdo.GetFloat(Key("Protection")));
    }
}
