/*
 * Drives hot-tune.txt end to end. Each case writes the file with a chosen write time, waits past
 * the poll interval, runs frames and reads what the console printed, and Restore writes the
 * defaults back before deleting the file. The cases check that keys are parsed and bad lines
 * ignored, that a file with an unchanged write time or a lock is not read, that debug gates the
 * hub snapshot and the probe output, and that the self-test builds, feeds and checks a hub. The
 * static stamp only moves forward, so every touched write looks new to the poll across all cases
 * in the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using DSPMolecularHub;
using UnityEngine;
using Xunit;

/// <summary>hot-tune.txt, the debug gate and snapshot, the probes, the self-test.</summary>
[Collection("host")]
public class TuningTests
{
    private static readonly string TunePath = Path.Combine(Host.PluginDir, "hot-tune.txt");
    /// <summary>
    /// The snapshot file is expected here only while debug is on.
    /// </summary>
    private static readonly string SnapPath = Path.Combine(Host.PluginDir, "hub-debug.json");
    /// <summary>
    /// Advanced one second per touched write, so the file's write time always differs from the last
    /// one the poll saw; passing touch: false reuses the same stamp to test the unchanged case.
    /// </summary>
    private static DateTime stamp = DateTime.UtcNow;

    /// <summary>Saves hot-tune.txt (with a new write time unless told to keep it), waits out the poll's
    /// 250 ms (it reads the clock), runs the frames and returns what the console printed meanwhile.</summary>
    private static string Tune(string text, int frames = 20, bool touch = true)
    {
        File.WriteAllText(TunePath, text);
        if (touch) stamp = stamp.AddSeconds(1);
        File.SetLastWriteTimeUtc(TunePath, stamp);
        Thread.Sleep(300);
        TextWriter old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Host.Frames(frames); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    /// <summary>Settings keep their value when a line goes, so the defaults are written back before the file goes.</summary>
    private static void Restore()
    {
        // Every key the cases change is listed, set to the value the later asserts expect, for
        // example holdmul=4 and debug off; two frames are enough for the poll to apply them.
        Tune("debug=0\ntick=1\nholdmul=4\nselftest=0\nprobeanim=0\nprobeins=0\nprobestats=0\n", 2);
        File.Delete(TunePath);
        File.Delete(SnapPath);
    }

    /// <summary>The self-test builds once a process; its state is set back so each case starts it afresh.</summary>
    private static void FreshSelfTest()
    {
        // Each static non-public field is reset to zero or null, then the static constructor runs
        // again to set the starting values. Without this, a second self-test case in the same
        // process would find the test already built.
        foreach (FieldInfo f in typeof(HubSelfTest).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        typeof(HubSelfTest).TypeInitializer.Invoke(null, null);
    }

    [Fact]
    public void Hot_tune_file_sets_debug_and_holdmul_and_debug_writes_the_hub_snapshot()
    {
        PlanetFactory factory = Host.NewSession();
        int hub = Host.PlaceHub(factory);
        File.Delete(SnapPath);
        try
        {
            // Upper and lower case in the key and spaces around the equals sign are accepted:
            // holdMul = 2 sets HoldMul.
            string log = Tune("# tuning\ndebug=1\nholdMul = 2\n");
            Assert.True(HotTune.Debug && HubLog.DebugOn);
            Assert.Equal(2, HotTune.HoldMul);
            Assert.Contains("holdMul=2", log);
            // The trailing comma stops, for example, entity 1 from matching an entityId of 12.
            Assert.Contains("\"entityId\":" + hub + ",", File.ReadAllText(SnapPath));
            File.Delete(SnapPath);
            Host.Frames(300);
            Assert.True(File.Exists(SnapPath));   // written again every 300 drive ticks
        }
        finally { Restore(); }
        // After Restore the defaults are back: debug is off and HoldMul is 4.
        Assert.False(HubLog.DebugOn);
        Assert.Equal(4, HotTune.HoldMul);
        // 301 frames cover a full snapshot period, so the missing file shows that nothing was
        // written with debug off.
        Host.Frames(301);
        Assert.False(File.Exists(SnapPath));       // debug off: no snapshot
    }

    [Fact]
    public void Unknown_keys_are_logged_bad_values_ignored_and_an_unchanged_write_time_not_reread()
    {
        Host.NewSession();
        try
        {
            // holdmul=0 and holdmul=1,000 are both ignored, so HoldMul stays 4. buscap=lots leaves
            // BusCap at 2000, probestats=yes leaves ProbeStats off, and wobble is only logged as
            // unknown.
            string log = Tune("debug=1\nholdmul=0\nbuscap=lots\nholdmul=1,000\nwobble=3\nprobestats=yes\n");
            Assert.Equal(4, HotTune.HoldMul);
            Assert.Equal(2000, HotTune.BusCap);
            Assert.False(HotTune.ProbeStats);
            Assert.Contains("忽略未知键：wobble", log);
            // The write time equals the last one seen, so the new text is not read and HoldMul
            // stays 4; touching the file then makes the 3 take effect.
            Tune("debug=1\nholdmul=3\n", touch: false);
            Assert.Equal(4, HotTune.HoldMul);
            Tune("debug=1\nholdmul=3\n");
            Assert.Equal(3, HotTune.HoldMul);
        }
        finally { Restore(); }
    }

    [Fact]
    public void A_tune_file_locked_when_polled_is_applied_once_it_is_free()
    {
        Host.NewSession();
        try
        {
            File.WriteAllText(TunePath, "holdmul=3\n");
            File.SetLastWriteTimeUtc(TunePath, stamp = stamp.AddSeconds(1));
            // FileShare.None keeps the poll from opening the file while this stream is alive.
            using (new FileStream(TunePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Thread.Sleep(300);
                Host.Frames(2);
            }
            Assert.Equal(4, HotTune.HoldMul);   // the editor still held it: not read
            // The write time is the one the locked poll already met. The file is still read, so a
            // failed read does not mark that time as seen.
            Tune("holdmul=3\n", touch: false);
            Assert.Equal(3, HotTune.HoldMul);
        }
        finally { Restore(); }
    }

    [Fact]
    public void Probes_log_the_first_hub_its_inserters_and_the_factory_statistics_only_with_debug()
    {
        PlanetFactory factory = Host.NewSession();
        int hub = Host.PlaceHub(factory);
        // An inserter attached to the hub gives the inserter probe something to list, and the 7
        // registered for 1101 is what the statistics probe prints.
        int arm = factory.AddEntityDataWithComponents(new EntityData { protoId = 2014 }, 0);
        factory.factorySystem.NewInserterComponent(arm, hub);
        GameMain.statistics.production.factoryStatPool[factory.index].productRegister[1101] = 7;
        try
        {
            // The probe switches alone print nothing while debug is off.
            Assert.DoesNotContain("[probe-", Tune("probeanim=1\nprobeins=1\nprobestats=1\n"));
            // Only debug is written here. The probe keys stay on from the previous write because
            // settings outlive their lines, so every probe now reports.
            string log = Tune("debug=1\n");
            Assert.Contains("[probe-slots] hub=" + hub, log);
            Assert.Contains("[probe-anim] +0f e=" + hub + " proto=6007", log);
            Assert.Contains("[probe-ins] +0f pool=1 ent=" + arm, log);
            // The spaces on both sides keep the match to the 1101 entry alone.
            Assert.Contains(" 1101:p7/c0 ", log);
            Assert.Contains("[probe-pool] lab cursor=1: (空)", log);
            Assert.DoesNotContain("找不到字段", log);
        }
        finally { Restore(); }
    }

    [Fact]
    public void Self_test_places_a_hub_feeds_it_and_runs_its_cases()
    {
        PlanetFactory factory = Host.NewSession();
        // The assembler and its inserter are the reference that the self-test places its hub
        // beside. The inserter both picks from and inserts into the assembler, so the self-test
        // can borrow it and must give it back.
        int asm = factory.AddEntityDataWithComponents(new EntityData { protoId = 2318, modelIndex = 456, pos = new Vector3(0f, 200f, 0f) }, 0);
        int arm = factory.AddEntityDataWithComponents(new EntityData { protoId = 2014, pos = new Vector3(0f, 200f, 3f) }, 0);
        FactorySystem fs = factory.factorySystem;
        int ins = fs.NewInserterComponent(arm, asm);
        fs.inserterPool[ins].pickTarget = asm;
        FreshSelfTest();
        try
        {
            // 3001 frames give the self-test time to run all its cases; the new hub is expected to
            // take entity id 3, the next after the two entities added here.
            string log = Tune("debug=1\ntick=1\nselftest=1\n", 3001);
            Assert.Contains("[P0-TEST] 已建枢纽：entityId=3 protoId=6007", log);
            Assert.True((factory.entityPool[3].pos - factory.entityPool[asm].pos).magnitude > 10f);   // beside the reference, not on it
            Assert.Contains("[P1-INC] 通过", log);                          // fed with inc through InsertInto
            Assert.Matches(@"\[P2-TEST\] 配方切换 \d+ → \d+\(.+\) 成功", log);
            Assert.DoesNotContain("换配方丢件", log);                        // the replaced recipe's stock went to the package
            Assert.Contains("[P2-TEST] 超容量拒绝用例通过", log);
            Assert.Contains("[P3-TEST] careNeeds 用例：分拣器 " + ins, log);
            Assert.Equal(asm, fs.inserterPool[ins].insertTarget);            // the borrowed inserter is given back
            Assert.Contains("[P6-TEST] 通过", log);
            Assert.Contains("[P4-TEST] 存档结构：新 TrailerFile.version=5 → 通过", log);
            // Only the careNeeds case fails, as it must while InserterNeeds.NeedsEnabled stays off.
            Assert.All(log.Split('\n'), l => Assert.True(!l.Contains("-TEST]") || !l.Contains("失败") || l.Contains("[P3-TEST] careNeeds"), l));
        }
        finally { Restore(); }
    }

    [Fact]
    public void Self_test_reusing_a_hub_switches_its_slot_and_feeds_the_new_recipes_ingredient()
    {
        PlanetFactory factory = Host.NewSession();
        HubComponent hub = HubRegistry.FindByEntity(factory, Host.PlaceHub(factory));
        Assert.True(hub.TrySetSlotRecipe(0, 4, out _));   // Quantum Chip: 1301 + 1201
        FreshSelfTest();
        try
        {
            // A hub already exists, so the self-test reuses it instead of building one: 30 frames
            // suffice to switch slot 0 from recipe 4 to 2 and feed 1101.
            string log = Tune("debug=1\nselftest=1\n", 30);
            Assert.Contains("[复用]", log);
            Assert.Equal(2, hub.GetSlotRecipe(0));            // Gear, from 1101
            Assert.Contains("[投料 #1] itemId=1101 ", log);
        }
        finally { Restore(); }
    }
}
