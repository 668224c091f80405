// Stand-in for the game's session objects: GameMain, the player and its package, history, statistics, building parameters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameDesc { public int galaxySeed; }

public class GameHistoryData
{
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked.Contains(recipeId); }
}

public class ProductStat
{
    public int itemId;
    public long productionCount, consumptionCount, storageCount;
    public float refProductSpeed, refConsumeSpeed;
}

public class FactoryProductionStat
{
    public int[] productRegister = new int[12000];
    public int[] consumeRegister = new int[12000];
    public ProductStat[] productPool = new ProductStat[16];
    public int productCursor = 1;
}

public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[8]; }

public class GameStatData { public ProductionStatistics production = new ProductionStatistics(); }

public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public Player mainPlayer;
    public PlanetData localPlanet;
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
}

/// <summary>The game's main behaviour: its FixedUpdate runs the logic tick of the local planet's factory, assemblers then inserters.</summary>
public class GameMain : MonoBehaviour
{
    private static GameMain instance;
    public static GameData data;
    public static GameHistoryData history;
    public static GameStatData statistics;
    public static Player mainPlayer => data != null ? data.mainPlayer : null;
    public static PlanetData localPlanet => data != null ? data.localPlanet : null;

    /// <summary>Host: starts a session with one local planet and its factory, the main player and the game UI.</summary>
    public static void StartSession(int galaxySeed)
    {
        data = new GameData();
        data.gameDesc.galaxySeed = galaxySeed;
        history = new GameHistoryData();
        statistics = new GameStatData();
        var planet = new PlanetData { id = 103, index = 0 };
        data.factories[data.factoryCount++] = new PlanetFactory(planet, 0);
        data.localPlanet = planet;
        data.mainPlayer = new Player { factory = planet.factory };
        if (instance == null) instance = new GameObject("Game Main").AddComponent<GameMain>();
        UIRoot.CreateGameUI();
    }

    private void FixedUpdate()
    {
        if (localPlanet == null || localPlanet.factory == null) return;
        localPlanet.factory.factorySystem.GameTick(Time.frameCount, true);
        localPlanet.factory.factorySystem.GameTickInserters(Time.frameCount, true);
    }

    /// <summary>Host: ends the session (the game UI closes first, as when leaving to the menu).</summary>
    public static void End()
    {
        if (UIRoot.instance != null) UIRoot.instance.CloseGameUI();
        data = null;
        history = null;
        statistics = null;
    }
}

public class Player
{
    public PlanetFactory factory;
    public StorageComponent package = new StorageComponent(120);
    public PlayerController controller;
    public int inhandItemId;
    public Vector3 position;

    public Player() { controller = new PlayerController(this); }

    public void SetHandItems(int itemId, int count, int inc) { inhandItemId = itemId; }

    /// <summary>Adds to the package; what does not fit is dropped (the real game throws it on the ground).</summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool playerOnly = false)
    {
        return package.AddItemStacked(itemId, count, inc, out _);
    }
}

public class PlayerController
{
    public PlayerAction_Inspect actionInspect = new PlayerAction_Inspect();
    public PlayerAction_Build actionBuild;

    public PlayerController(Player player)
    {
        actionBuild = new PlayerAction_Build(player);
    }
}

public class PlayerAction_Inspect
{
    public EObjectType inspectType;
    public int inspectId;
    public int hoveringEntityId;
    public event Action onFastFillIn;
    public event Action onFastTakeOut;

    /// <summary>The player inspects an object: the game UI is told of the change.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInspectee(EObjectType objType, int objId)
    {
        inspectType = objType;
        inspectId = objId;
        if (UIRoot.instance != null && UIRoot.instance.uiGame != null) UIRoot.instance.uiGame.OnPlayerInspecteeChange(objType, objId);
    }

    public void InspectNothing() { SetInspectee(EObjectType.Entity, 0); }

    /// <summary>Host: the fill-in key (with the inspected building hovered).</summary>
    public void FastFillIn() { onFastFillIn?.Invoke(); }

    /// <summary>Host: the take-out key.</summary>
    public void FastTakeOut() { onFastTakeOut?.Invoke(); }
}

/// <summary>The build tool: the ghosts (prebuilds) it places carry the copied building parameters.</summary>
public class PlayerAction_Build
{
    public Player player;
    public bool active;

    public PlayerAction_Build(Player player) { this.player = player; }

    /// <summary>Host: the player places a building with the tool; its ghost takes the template's content. Returns the prebuild id.</summary>
    public int CreatePrebuild(int protoId, Vector3 pos)
    {
        active = true;
        PlanetFactory f = player.factory;
        int id = f.prebuildCursor++;
        if (id >= f.prebuildPool.Length) Array.Resize(ref f.prebuildPool, f.prebuildPool.Length * 2);
        f.prebuildPool[id] = new PrebuildData { id = id, protoId = (short)protoId, pos = pos, content = BuildingParameters.template.content };
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() { active = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseWithoutResetAxes() { active = false; }
}

/// <summary>The building tool's copy/paste clipboard: `content` carries extra text that buildings may use.</summary>
public struct BuildingParameters
{
    public static BuildingParameters template;
    public int recipeId;
    public string content;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory, bool copyInserters = false)
    {
        if (factory == null || objectId <= 0 || objectId >= factory.entityCursor || factory.entityPool[objectId].id != objectId) return false;
        int asm = factory.entityPool[objectId].assemblerId;
        recipeId = asm > 0 ? factory.factorySystem.assemblerPool[asm].recipeId : 0;
        content = string.Empty;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        if (factory == null || objectId <= 0 || objectId >= factory.entityCursor) return false;
        int asm = factory.entityPool[objectId].assemblerId;
        if (asm <= 0) return false;
        factory.factorySystem.assemblerPool[asm].SetRecipe(recipeId, factory.entitySignPool);
        return true;
    }

    /// <summary>Applies a prebuild's parameters to the entity built from it (PlanetFactory.AddEntityDataWithComponents calls it); the
    /// stand-in's buildings take nothing from the content.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, string content, PlanetFactory factory) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string CopiedTipText() { return "Settings copied"; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string PastedTipText() { return "Settings pasted"; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEmpty() { recipeId = 0; content = string.Empty; }
}

public static class GameConfig
{
    public static string gameSaveFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-saves") + "/";
}

public static class CommonUtils
{
    public static string ValidFileName(string name)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    public static string ValidPathedFileName(string name)
    {
        foreach (char c in System.IO.Path.GetInvalidPathChars()) name = name.Replace(c, '_');
        return name;
    }
}
