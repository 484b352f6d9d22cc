using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OutlineTests
{
    // The active outline on the enemy-HUD entry whose name is `name`, or null.
    static GameObject Outline(string name) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o =>
        o.name == "ImprovedMagicShield.HealthOutline" && o.activeInHierarchy
        && o.transform.parent.parent.Find("Name").GetComponent<TMP_Text>().text == name);

    static float Length(string name) => ((RectTransform)Outline(name).transform.Find("Progress")).anchorMax.x;

    static Sprite Rim(string name) => Outline(name).GetComponentsInChildren<Image>().Single(i => i.name == "Rim").sprite;

    static Session Outlines() => new Session("Show shield health outline");

    [Fact]
    public void ShieldedSkeletonGetsAnOutlineAsLongAsItsRemainingShare()
    {
        using var session = Outlines();
        var skeleton = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(0f, 0f, 5f));
        Session.Cast(skeleton, 50f);
        EngineLoop.Run(0.3f);
        Assert.Equal("Health", Outline("Skeleton").transform.parent.name);
        Assert.Equal(1f, Length("Skeleton"));

        Session.Hit(skeleton, 75f);
        EngineLoop.Run(0.3f);
        Assert.Equal(0.5f, Length("Skeleton"));

        Session.Hit(skeleton, 75f);
        EngineLoop.Run(0.3f);
        Assert.Null(Outline("Skeleton"));
    }

    // What a peer of this version publishes for a character it owns.
    static void Publish(Character character, float protection, float capacity, double capacitySampledAt)
    {
        var zdo = character.GetComponent<ZNetView>().GetZDO();
        long now = (long)(ZNet.instance.GetTimeSeconds() * 1000);
        zdo.Set("Belbevel.ImprovedMagicShield.Protection".GetStableHashCode(), protection);
        zdo.Set("Belbevel.ImprovedMagicShield.Capacity".GetStableHashCode(), capacity);
        zdo.Set("Belbevel.ImprovedMagicShield.SampleTime".GetStableHashCode(), now);
        zdo.Set("Belbevel.ImprovedMagicShield.CapacitySampleTime".GetStableHashCode(), (long)(capacitySampledAt * 1000));
        zdo.Set("Belbevel.ImprovedMagicShield.Publisher".GetStableHashCode(), zdo.GetOwner());
    }

    [Fact]
    public void FractionComesFromTheOwnersShieldOrFromAPeersCapacitySampledWithItsProtection()
    {
        using var session = Outlines();
        EngineLoop.Run(1f);
        var own = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(-1f, 0f, 5f));
        Session.Cast(own, 50f);
        Session.Hit(own, 100f);
        EngineLoop.RunFrame(0.1f); // publishes 50 of 150
        // A weaker recast gives 50 of 50; the next frame comes before the next publication.
        Session.Cast(own, 0f);
        EngineLoop.RunFrame(0.01f);
        Assert.Equal(1f, Length("Skeleton"));

        var peers = PlaceholderWorld.Spawn("Greyling", new Vector3(1f, 0f, 5f), PlaceholderWorld.OtherPeer);
        Publish(peers, 30f, 120f, ZNet.instance.GetTimeSeconds());
        EngineLoop.Run(0.3f);
        Assert.Equal(0.25f, Length("Greyling"));

        // A capacity left from an earlier sample (another shield) must not size the outline.
        Publish(peers, 30f, 40f, ZNet.instance.GetTimeSeconds() - 0.5);
        EngineLoop.Run(0.3f);
        Assert.Null(Outline("Greyling"));
    }

    [Fact]
    public void OutlineFollowsTheVisibleHealthBarAndItsOwnSettingOnly()
    {
        using var session = Outlines();
        session.Display("Show local shield bar", false);
        var skeleton = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(0f, 0f, 5f));
        Session.Cast(skeleton, 50f);
        EngineLoop.Run(0.3f);
        var first = Rim("Skeleton");

        // Out of the enemy HUD's range the health bar and the outline under it go away.
        skeleton.transform.position = new Vector3(0f, 0f, 30f);
        EngineLoop.Run(0.3f);
        Assert.Null(Outline("Skeleton"));

        // Back in range a new outline is built and the lease of the destroyed one is returned.
        skeleton.transform.position = new Vector3(0f, 0f, 5f);
        EngineLoop.Run(0.3f);
        Assert.Equal(1f, Length("Skeleton"));
        Assert.True(first == null);

        // An inactive health bar hides it.
        var health = Outline("Skeleton").transform.parent;
        health.gameObject.SetActive(false);
        EngineLoop.Run(0.3f);
        Assert.False(health.Find("ImprovedMagicShield.HealthOutline").gameObject.activeSelf);
        health.gameObject.SetActive(true);

        // Labels on, outline off: the label shows, the outline does not.
        session.Display("Show remaining protection");
        session.Display("Show shield health outline", false);
        EngineLoop.Run(0.3f);
        Assert.NotNull(Session.Find("ImprovedMagicShield.Protection"));
        Assert.Null(Outline("Skeleton"));
    }

    [Fact]
    public void EqualHeightsShareOneSpritePairThatTheLastUserFrees()
    {
        using var session = Outlines();
        var skeleton = PlaceholderWorld.Spawn("Skeleton_Friendly", new Vector3(-1f, 0f, 5f));
        var greyling = PlaceholderWorld.Spawn("Greyling", new Vector3(1f, 0f, 5f));
        Session.Cast(skeleton, 50f);
        Session.Cast(greyling, 50f);
        EngineLoop.Run(0.3f);
        var shared = Rim("Skeleton");
        Assert.Same(shared, Rim("Greyling"));

        Session.Hit(skeleton, 150f);
        EngineLoop.Run(0.3f);
        Assert.Null(Outline("Skeleton"));
        Assert.Same(shared, Rim("Greyling"));
        Assert.True(shared != null);

        // A taller health bar rebuilds the outline with its own pair; the old pair's last lease goes.
        ((RectTransform)Outline("Greyling").transform.parent).sizeDelta = new Vector2(100f, 12f);
        EngineLoop.Run(0.3f);
        var taller = Rim("Greyling");
        Assert.True(shared == null && shared.texture == null);
        Assert.True(taller != null);

        Session.Hit(greyling, 150f);
        EngineLoop.Run(0.3f);
        Assert.True(taller == null && taller.texture == null);
    }
}
