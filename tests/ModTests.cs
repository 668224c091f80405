/*
 * Checks the hub's look and texts and how the plug-in behaves next to other mods. It covers the
 * recoloured icon and a PNG that replaces it, language-dependent names and property rows, the
 * self-test logged once CommonAPI's Select answers unknown ids with null, the hub state in
 * IcarusII's BuildData, and a quality level from DSPQualitySystem on a crafted product. Every test
 * that changes shared static state restores it in a finally block: a file beside the DLL, the
 * language, the probe's counters, console output or a building's quality bonus. The whole "host"
 * collection runs in one process.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using DSPMolecularHub;
using HarmonyLib;
using IcarusII.Game.Tools;
using UnityEngine;
using Xunit;

/// <summary>The icon, the texts, and the other mods: the CommonAPI compat probe, IcarusII, DSPQualitySystem.</summary>
[Collection("host")]
public class ModTests
{
    [Fact]
    public void The_hub_icon_is_the_assembler_icon_recoloured_or_the_png_beside_the_dll()
    {
        ItemProto hub = LDB.items.Select(6007);
        Sprite icon = hub.iconSprite, mk4 = LDB.items.Select(2318).iconSprite;
        Assert.NotSame(mk4, icon);
        Assert.Equal((80, 80, new Rect(0, 0, 80, 80)), (icon.texture.width, icon.texture.height, icon.rect));
        // A bottom pixel lies on the deep-teal -> teal ramp at the source's brightness, with its alpha.
        Color s = mk4.texture.GetPixel(40, 2);
        // Luminance uses the 0.299, 0.587 and 0.114 weights. Dividing by 0.5 means any source
        // pixel at half brightness or more lands on full teal, because Color.Lerp clamps t. For
        // example, a luminance of 0.25 gives t = 0.5, halfway between 0.35 teal and full teal.
        float lum = s.r * 0.299f + s.g * 0.587f + s.b * 0.114f;
        Color want = Color.Lerp(HubConst.TintTeal * 0.35f, HubConst.TintTeal, lum / 0.5f);
        Color got = icon.texture.GetPixel(40, 2);
        // Multiplying a Color by 0.35 scales its alpha too, so only r, g and b are taken from the
        // ramp. The expected alpha is the source pixel's own.
        Assert.Equal((want.r, want.g, want.b, s.a), (got.r, got.g, got.b, got.a));
        Assert.True(icon.texture.GetPixel(40, 79).r > got.r);   // the top rows lean to gold

        // A 2x2 PNG: red, green over blue, half-transparent white.
        string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Resources");
        string png = Path.Combine(dir, "molecularhub-hub.png");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAE0lEQVR42mP4z8DwHwyBNAg0AABJSQl4nFEXkgAAAABJRU5ErkJggg=="));
        try
        {
            HubIcon.Apply(hub);
            Texture2D t = hub.iconSprite.texture;
            // While the PNG exists, Apply uses the image at its own 2 by 2 size instead of the
            // recoloured 80 px copy.
            Assert.Equal((2, 2, new Rect(0, 0, 2, 2)), (t.width, t.height, hub.iconSprite.rect));
            // Texture rows count from the bottom, so the image's top row is read at y = 1 and its
            // bottom row at y = 0.
            Assert.Equal(new Color(1f, 0f, 0f, 1f), t.GetPixel(0, 1));
            Assert.Equal(new Color(0f, 0f, 1f, 1f), t.GetPixel(0, 0));
            Assert.Equal(128 / 255f, t.GetPixel(1, 0).a);
        }
        finally
        {
            // Deleting the PNG and applying again brings back the recoloured 80 px icon, which the
            // last assert and later tests expect.
            File.Delete(png);
            HubIcon.Apply(hub);
        }
        Assert.Equal(80, hub.iconSprite.texture.width);
    }

    [Fact]
    public void Hub_texts_follow_the_language_and_the_speed_row_reads_1x8()
    {
        ItemProto hub = LDB.items.Select(6007);
        // The language is process-wide, so the LCID is saved here and restored in finally whatever
        // the asserts do.
        int lcid = Localization.CurrentLanguageLCID;
        try
        {
            Localization.CurrentLanguageLCID = 2052;
            Assert.Equal("分子装配枢纽", hub.name);
            Localization.CurrentLanguageLCID = 1033;
            Assert.Equal("Molecular Assembly Hub", hub.name);
            Localization.CurrentLanguageLCID = 1036;   // no French text: English
            Assert.Equal("Molecular Assembly Hub", Localization.Translate("molecularHubName"));
            Assert.StartsWith("Copied 8 slot recipes", Localization.Translate("molecularHubCopyMessage"));
            Assert.Equal("Iron Ore", LDB.items.Select(1001).name);
        }
        finally { Localization.CurrentLanguageLCID = lcid; }
        // The row is located by where field 22 sits in DescFields. ContentTests fixes that array
        // as { 23, 22, 11, 12 }, so this reads index 1.
        Assert.Equal("1x8", hub.GetPropValue(Array.IndexOf(hub.DescFields, 22), new StringBuilder(), 0));
        Assert.Equal("3x", LDB.items.Select(2318).GetPropValue(0, new StringBuilder(), 0));
    }

    [Fact]
    public void The_compat_probe_stops_commonapis_select_default_and_logs_its_self_test()
    {
        // A session is started so the probe's in-game self-test has a frame to run in.
        Host.NewSession();
        Assert.Null(LDB.items.Select(99999));    // CommonAPI's postfix would answer the first item
        Assert.Null(LDB.recipes.Select(99999));
        // The self-test ran at the first in-game frame; run it again with the log shown.
        Traverse.Create(typeof(CompatProbe)).Field("selfTestDone").SetValue(false);
        Traverse.Create(typeof(CompatProbe)).Field("frames").SetValue(0);
        TextWriter old = Console.Out;
        var log = new StringWriter();
        // The debug flag and the console redirect are both undone in finally, so later tests
        // neither log nor lose their output.
        HubWindow.DebugEnabled = true;
        Console.SetOut(log);
        try { Host.Frames(1); }
        finally { Console.SetOut(old); HubWindow.DebugEnabled = false; }
        Assert.Contains("[compat-probe] Select 自检：异常 0 次（关键指标，应为 0）；铁块1001=ok；枢纽物品6007=ok；枢纽配方163=ok；游戏内=True", log.ToString());
    }

    [Fact]
    public void IcarusII_BuildData_of_a_hub_carries_the_hub_state()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        int other = f.AddEntityDataWithComponents(new EntityData { protoId = 2318, modelIndex = 456 }, 0);
        // BuildData's result is turned into text and parsed again, so the test reads plain JSON
        // keys.
        JsonNode data = JsonNode.Parse(EntityTool.BuildData(f.planet, id, 0, null).ToString());
        Assert.Equal(id, (int)data["id"]);
        Assert.Equal(id, (int)data["molecularHub"]["entityId"]);
        JsonNode plain = JsonNode.Parse(EntityTool.BuildData(f.planet, other, 2318, null).ToString());
        Assert.False(plain.AsObject().ContainsKey("molecularHub"));
    }

    [Fact]
    public void A_product_moved_into_storage_takes_the_level_of_the_quality_roll()
    {
        PlanetFactory f = Host.NewSession();
        int id = Host.PlaceHub(f);
        HubComponent hub = HubRegistry.FindByEntity(f, id);
        hub.SetSlotRecipe(0, 2);
        StorageComponent st = Host.StorageOf(f, id);
        st.AddItem(1101, 20, 40, out _);   // level 2 iron ingots
        DSPQualitySystem.QualityData.SetBuildingInc(f.planet.id, id, 10);   // from 10 points a cycle rises 2 levels
        try
        {
            // One frame feeds the slot and 60 more finish the 60-tick craft, as in RuntimeTests.
            Host.Frames(61);   // the game's tick crafts a gear
        }
        finally { DSPQualitySystem.QualityData.SetBuildingInc(f.planet.id, id, 0); }
        // Grid 1 is recipe 2's product grid. Without the bonus the same gear arrives with inc 2
        // (see RuntimeTests), so 4 is the ingots' 2 raised by the two-level roll. The bonus is
        // reset in finally so later sessions craft without it.
        Assert.Equal((1201, 1, 4), (st.grids[1].itemId, st.grids[1].count, st.grids[1].inc));
    }
}
