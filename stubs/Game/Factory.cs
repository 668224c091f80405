// Stand-in for the game's factory data (entities, storages, assemblers, inserters, power; the pools of other buildings, left empty): plain pools with cursors.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Plain data for the factory's entities, prebuilds, assemblers, inserters and power, kept in pools
/// whose cursors start at 1; an assembler crafts from its served inputs into its produced outputs,
/// and the power system puts every consumer on a single network.
/// </summary>
public enum EObjectType { Entity = 0, Prebuild = 1 }

public enum EStorageType { Default = 0, Filtered = 2, DeliveryFiltered = 3 }

public struct EntityData
{
    public int id, protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float alt, tilt;
    public bool localized;
    public int assemblerId, storageId, powerConId, inserterId;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public Vector3 pos;
    public string content;
}

public struct SignData { public uint signType, iconType, iconId0; public float count0; }

public struct AnimData { public float time, prepare_length, working_length; public uint state; public float power; }

public class RecipeExecuteData
{
    public int[] requires, requireCounts, products, productCounts;
    public int timeSpend, extraTimeSpend;
    public bool productive;

    public RecipeExecuteData(int[] requires, int[] requireCounts, int[] products, int[] productCounts, int timeSpend, int extraTimeSpend, bool productive)
    {
        this.requires = requires; this.requireCounts = requireCounts; this.products = products; this.productCounts = productCounts;
        this.timeSpend = timeSpend; this.extraTimeSpend = extraTimeSpend; this.productive = productive;
    }
}

public struct AssemblerComponent
{
    public int id, entityId, pcId;
    public bool replicating;
    public int speed, speedOverride, time, cycleCount;
    public int recipeId;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, needs, produced;

    public void SetRecipe(int recpId, SignData[] signPool)
    {
        replicating = false;
        time = 0;
        RecipeProto proto = recpId > 0 ? LDB.recipes.Select(recpId) : null;
        if (proto == null)
        {
            recipeId = 0;
            recipeType = ERecipeType.None;
            recipeExecuteData = null;
            served = incServed = needs = produced = null;
            return;
        }
        recipeId = proto.ID;
        recipeType = proto.Type;
        recipeExecuteData = new RecipeExecuteData((int[])proto.Items.Clone(), (int[])proto.ItemCounts.Clone(), (int[])proto.Results.Clone(),
            (int[])proto.ResultCounts.Clone(), proto.TimeSpend * 10000, 0, proto.productive);
        served = new int[proto.Items.Length];
        incServed = new int[proto.Items.Length];
        needs = new int[6];
        produced = new int[proto.Results.Length];
    }

    /// <summary>One tick of crafting: consumes a cycle's inputs from served and adds to produced.</summary>
    public uint InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
    {
        if (recipeId == 0 || power < 0.1f) return 0;
        RecipeExecuteData d = recipeExecuteData;
        if (!replicating)
        {
            for (int i = 0; i < d.requires.Length; i++)
                if (served[i] < d.requireCounts[i]) return 0;
            for (int i = 0; i < d.products.Length; i++)
                if (produced[i] > d.productCounts[i] * 9) return 0;
            for (int i = 0; i < d.requires.Length; i++)
            {
                // This stub gives no proliferator bonus: the inc points taken out of incServed
                // yield no extra products or speed, and extraTimeSpend is never read, unlike the
                // game's assembler.
                int inc = served[i] > 0 ? incServed[i] * d.requireCounts[i] / served[i] : 0;
                served[i] -= d.requireCounts[i];
                incServed[i] -= inc;
                consumeRegister[d.requires[i]] += d.requireCounts[i];
            }
            replicating = true;
        }
        time += (int)(power * speed);
        if (time < d.timeSpend) return 0;
        time -= d.timeSpend;
        replicating = false;
        cycleCount++;
        for (int i = 0; i < d.products.Length; i++)
        {
            produced[i] += d.productCounts[i];
            productRegister[d.products[i]] += d.productCounts[i];
        }
        return 1;
    }
}

public struct LabComponent { public int id, entityId, recipeId; }

public struct MinerComponent { public int id, entityId; }

public struct EjectorComponent { public int id, entityId; }

public struct SiloComponent { public int id, entityId; }

public struct FractionatorComponent { public int id, entityId; }

public struct PowerGeneratorComponent { public int id, entityId; }

public enum EInserterStage { Picking = 0, Sending = 1, Inserting = 2, Returning = 3 }

public struct InserterComponent
{
    public int id, entityId, pcId;
    public int insertTarget, pickTarget;
    public short insertOffset;
    public uint insertTargetTypedId;
    public EInserterStage stage;
    public bool careNeeds;
    public int filter, itemId;
}

public struct PowerConsumerComponent
{
    public int id, entityId, networkId;
    public long requiredEnergy, workEnergyPerTick, idleEnergyPerTick;

    public void SetRequiredEnergy(bool working, int permillage) { requiredEnergy = working ? workEnergyPerTick * permillage / 1000 : idleEnergyPerTick; }
}

public class PowerNetwork
{
    public int id;
    public long energyServed, energyRequired, energyCapacity;
    public double consumerRatio = 1.0, generaterRatio = 1.0;
    public System.Collections.Generic.List<int> consumers = new System.Collections.Generic.List<int>();
}

/// <summary>Proliferator levels 0..10: one table entry a level.</summary>
public static class Cargo
{
    public static readonly int[] incTable = new int[11];
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[64];
    public int consumerCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
    public float[] networkServes = new float[8];

    public PowerSystem(PlanetFactory factory)
    {
        this.factory = factory;
        netPool[1] = new PowerNetwork { id = 1 };
        // Every consumer joins network 1, and this serve ratio stays fixed at 1, while the game
        // recomputes each network's ratio from supply and demand every tick.
        networkServes[1] = 1f;
    }

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        int id = consumerCursor++;
        if (id >= consumerPool.Length) Array.Resize(ref consumerPool, consumerPool.Length * 2);
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, networkId = 1, workEnergyPerTick = work, idleEnergyPerTick = idle, requiredEnergy = idle };
        return id;
    }

    public void RemoveConsumerComponent(int id) { consumerPool[id] = default; }
}
