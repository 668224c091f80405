using System;
using System.IO;
using CommonAPI;
using CommonAPI.Systems;
using DSPMolecularHub;
using UnityEngine;
using Xunit;

/// <summary>
/// Plays the host once per process, as the example does: CommonAPI loads, the loader adds the Plugin
/// component (Awake runs), the game's protos finish loading. Harmony patches are process-wide.
/// </summary>
public sealed class Host
{
    public static readonly string PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    public Host()
    {
        File.Delete(Path.Combine(PluginDir, "hot-tune.txt"));
        CommonAPIPlugin.Load();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The mods BepInEx loads after this plug-in (by name, so their assemblies load only now).
        System.Reflection.Assembly.Load("DSPQualitySystem");
        System.Reflection.Assembly.Load("IcarusII");
        ProtoRegistry.FinishLoading();
    }

    /// <summary>A fresh game session with the hub recipe unlocked, and a few frames run.</summary>
    public static PlanetFactory NewSession(int frames = 2)
    {
        GameMain.End();
        GameMain.StartSession(1234);
        Frames(frames);
        return GameMain.localPlanet.factory;
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    /// <summary>The storage on an entity (the hub's 60 grids).</summary>
    public static StorageComponent StorageOf(PlanetFactory f, int entityId) { return f.factoryStorage.storagePool[f.entityPool[entityId].storageId]; }

    /// <summary>The player places a hub: the game adds the entity with its components.</summary>
    public static int PlaceHub(PlanetFactory factory)
    {
        return factory.AddEntityDataWithComponents(new EntityData { protoId = 6007, modelIndex = 666, pos = new Vector3(0f, 200f, 0f) }, 0);
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }
