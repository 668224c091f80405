// The start: plays the host's part. BepInEx loads CommonAPI and then the plug-in (a GameObject gets the Plugin
// component, so Awake runs), CommonAPI reports the game's protos loaded, the game starts a session and runs frames.
using System;
using CommonAPI;
using CommonAPI.Systems;
using DSPMolecularHub;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 120;
        CommonAPIPlugin.Load();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The mods BepInEx loads after this plug-in: DSPQualitySystem, IcarusII.
        System.Reflection.Assembly.Load("DSPQualitySystem");
        System.Reflection.Assembly.Load("IcarusII");
        ProtoRegistry.FinishLoading();
        GameMain.StartSession(1234);
        // The session's world: one Mk.IV assembler already stands near the player.
        GameMain.localPlanet.factory.AddEntityDataWithComponents(new EntityData { protoId = 2318, modelIndex = 456, pos = new Vector3(0f, 200f, 5f) }, 0);
        for (int i = 0; i < frames; i++) EngineLoop.Frame();
        GameMain.End();
    }
}
