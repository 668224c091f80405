// Stand-in for the game's planet factory, factory system and storages: pools with cursors, and grids that really hold items.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds a planet's entities and their storages, assemblers and inserters in arrays used from index
/// 1, with cursors past the last slot in use, and storage grids that really stack and remove items.
/// AddEntityDataWithComponents links an entity to the components its prefab asks for by id. The
/// factory's ticks advance assemblers and then inserters. InsertInto routes an inserter's item into
/// an assembler's served slot or else into a storage.
/// </summary>
public class StorageComponent
{
    public struct GRID
    {
        public int itemId, filter, count, inc, stackSize;
    }

    public int id, entityId, next, bottom;
    public EStorageType type;
    public int size, bans;
    public GRID[] grids;
    public int lastFullItem;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public void SetBans(int bans) { this.bans = Math.Max(0, Math.Min(size, bans)); }

    public void SetFilterDirect(int gridIndex, int filterId, int stackSize)
    {
        grids[gridIndex].filter = filterId;
        grids[gridIndex].stackSize = stackSize;
    }

    public void ResetOptimizationFlags() { lastFullItem = -1; }

    public void NotifyStorageChange() { }

    public void InitConn() { }

    private int StackOf(int itemId, int g)
    {
        if (grids[g].stackSize > 0) return grids[g].stackSize;
        ItemProto p = LDB.items.Select(itemId);
        return p != null ? p.StackSize : 100;
    }

    private bool Accepts(int g, int itemId, bool useBan)
    {
        if (useBan && g >= size - bans) return false;
        if (type >= EStorageType.Filtered && grids[g].filter > 0 && grids[g].filter != itemId) return false;
        return grids[g].itemId == 0 || grids[g].itemId == itemId;
    }

    /// <summary>Adds up to count items (stacking first, then empty grids); returns how many went in.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int added = 0;
        for (int pass = 0; pass < 2 && added < count; pass++)
        {
            for (int g = 0; g < size && added < count; g++)
            {
                if (!Accepts(g, itemId, useBan)) continue;
                if (pass == 0 ? grids[g].itemId != itemId : grids[g].itemId != 0) continue;
                int room = StackOf(itemId, g) - grids[g].count;
                if (room <= 0) continue;
                int n = Math.Min(room, count - added);
                int nInc = count - added == 0 ? 0 : remainInc * n / (count - added);
                grids[g].itemId = itemId;
                grids[g].count += n;
                grids[g].inc += nInc;
                remainInc -= nInc;
                added += n;
            }
        }
        if (added < count) lastFullItem = itemId;
        return added;
    }

    /// <summary>Takes up to count of the item; returns how many were taken and their inc points.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int g = size - 1; g >= 0 && taken < count; g--)
        {
            if (grids[g].itemId != itemId || grids[g].count <= 0) continue;
            int n = Math.Min(grids[g].count, count - taken);
            int nInc = grids[g].inc * n / grids[g].count;
            grids[g].count -= n;
            grids[g].inc -= nInc;
            inc += nInc;
            taken += n;
            if (grids[g].count == 0) { grids[g].itemId = grids[g].filter; grids[g].inc = 0; if (type < EStorageType.Filtered) grids[g].itemId = 0; }
        }
        return taken;
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int g = 0; g < size; g++) if (grids[g].itemId == itemId) n += grids[g].count;
        return n;
    }

    /// <summary>Package form: adds stacked, never uses bans.</summary>
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc) { return AddItem(itemId, count, inc, out remainInc, false); }
}

public class FactoryStorage
{
    public PlanetFactory factory;
    public StorageComponent[] storagePool = new StorageComponent[16];
    public int storageCursor = 1;

    public FactoryStorage(PlanetFactory factory) { this.factory = factory; }

    public StorageComponent NewStorageComponent(int entityId, int size)
    {
        int id = storageCursor++;
        if (id >= storagePool.Length) Array.Resize(ref storagePool, storagePool.Length * 2);
        var sc = new StorageComponent(size) { id = id, entityId = entityId };
        storagePool[id] = sc;
        factory.entityPool[entityId].storageId = id;
        return sc;
    }

    public void RemoveStorageComponent(int id) { storagePool[id] = null; }
}

public class FactorySystem
{
    public PlanetFactory factory;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[32];
    public int assemblerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[32];
    public int inserterCursor = 1;
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[8];
    public int minerCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[8];
    public int siloCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[8];
    public int fractionatorCursor = 1;

    public FactorySystem(PlanetFactory factory) { this.factory = factory; }

    /// <summary>The factory's logic tick for its assemblers: each live entry crafts with the power its consumer's network
    /// serves, counted in the planet's production statistics.</summary>
    public void GameTick(long time, bool isActive)
    {
        // Only assemblers advance here, with power read straight from their network's serve ratio;
        // the game's tick also runs miners, labs, ejectors, silos, fractionators and other
        // buildings, which this stub leaves idle.
        FactoryProductionStat stat = GameMain.statistics.production.factoryStatPool[factory.index];
        PowerSystem ps = factory.powerSystem;
        for (int i = 1; i < assemblerCursor; i++)
        {
            ref AssemblerComponent a = ref assemblerPool[i];
            if (a.id != i) continue;
            float power = ps.networkServes[ps.consumerPool[a.pcId].networkId];
            a.InternalUpdate(power, stat.productRegister, stat.consumeRegister);
        }
    }

    public int NewAssemblerComponent(int entityId, int speed)
    {
        int id = assemblerCursor;
        for (int i = 1; i < assemblerCursor; i++) if (assemblerPool[i].id == 0) { id = i; break; }
        if (id == assemblerCursor) assemblerCursor++;
        if (id >= assemblerPool.Length) Array.Resize(ref assemblerPool, assemblerPool.Length * 2);
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId, speed = speed };
        factory.entityPool[entityId].assemblerId = id;
        return id;
    }

    public void RemoveAssemblerComponent(int id)
    {
        assemblerPool[id] = default;
    }

    /// <summary>Returns a slot's buffered inputs and products to the player's package.</summary>
    public void TakeBackItems_Assembler(Player player, int asmId)
    {
        ref AssemblerComponent a = ref assemblerPool[asmId];
        if (a.id == 0 || a.recipeId == 0 || player == null) return;
        for (int i = 0; i < a.served.Length; i++)
        {
            if (a.served[i] > 0) player.TryAddItemToPackage(a.recipeExecuteData.requires[i], a.served[i], a.incServed[i], true, 0, false);
            a.served[i] = 0; a.incServed[i] = 0;
        }
        for (int i = 0; i < a.produced.Length; i++)
        {
            if (a.produced[i] > 0) player.TryAddItemToPackage(a.recipeExecuteData.products[i], a.produced[i], 0, true, 0, false);
            a.produced[i] = 0;
        }
    }

    public int NewInserterComponent(int entityId, int insertTarget)
    {
        int id = inserterCursor++;
        if (id >= inserterPool.Length) Array.Resize(ref inserterPool, inserterPool.Length * 2);
        inserterPool[id] = new InserterComponent { id = id, entityId = entityId };
        factory.entityPool[entityId].inserterId = id;
        SetInserterInsertTarget(id, insertTarget, 0);
        return id;
    }

    /// <summary>Aims an inserter; it cares about needs when its target is an assembler or a storage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInserterInsertTarget(int inserterId, int insertTarget, int offset)
    {
        inserterPool[inserterId].insertTarget = insertTarget;
        inserterPool[inserterId].insertOffset = (short)offset;
        inserterPool[inserterId].careNeeds = insertTarget > 0 && (factory.entityPool[insertTarget].assemblerId > 0 || factory.entityPool[insertTarget].storageId > 0);
    }

    /// <summary>One inserter tick: each inserter holding a filter item delivers one to its target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTickInserters(long time, bool isActive)
    {
        // Unlike the game, where an inserter picks an item from its pick target and carries it
        // through its stages, here each tick makes one filter item out of nothing and hands it to
        // the target; pickTarget, stage and itemId are never read.
        for (int i = 1; i < inserterCursor; i++)
        {
            ref InserterComponent ins = ref inserterPool[i];
            if (ins.id != i || ins.insertTarget <= 0 || ins.filter <= 0) continue;
            if (ins.careNeeds && !factory.EntityNeeds(ins.insertTarget, ins.filter)) continue;
            byte remain = 0;
            factory.InsertInto(ins.insertTarget, ins.insertOffset, ins.filter, 1, 0, ref remain);
        }
    }
}

public class PlanetData
{
    public int id, index;
    public PlanetFactory factory;
    public bool factoryLoaded;
    public FactorySystem factorySystem => factory != null ? factory.factorySystem : null;
}

public class PlanetFactory
{
    public PlanetData planet;
    public int index;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public int entityCount;
    public int[][] entityNeeds = new int[64][];
    public object[] entityMutexs = new object[64];
    public SignData[] entitySignPool = new SignData[64];
    public AnimData[] entityAnimPool = new AnimData[64];
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public FactorySystem factorySystem;
    public FactoryStorage factoryStorage;
    public PowerSystem powerSystem;

    public PlanetFactory(PlanetData planet, int index)
    {
        this.planet = planet;
        this.index = index;
        planet.factory = this;
        planet.factoryLoaded = true;
        if (GameMain.statistics != null) GameMain.statistics.production.factoryStatPool[index] = new FactoryProductionStat();
        factorySystem = new FactorySystem(this);
        factoryStorage = new FactoryStorage(this);
        powerSystem = new PowerSystem(this);
    }

    /// <summary>Places an entity and creates the components its prefab asks for; returns the entity id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = entityCursor;
        for (int i = 1; i < entityCursor; i++) if (entityPool[i].id == 0) { id = i; break; }
        if (id == entityCursor) entityCursor++;
        if (id >= entityPool.Length) Grow();
        entity.id = id;
        entity.assemblerId = entity.storageId = entity.powerConId = entity.inserterId = 0;
        entityPool[id] = entity;
        entityMutexs[id] = new object();
        entitySignPool[id] = default;
        entityAnimPool[id] = default;
        entityCount++;
        // Only power consumers, storages and assemblers get components here; the game's version
        // also creates belts, inserters, labs, miners and the other components a prefab describes.
        PrefabDesc desc = LDB.items.Select(entity.protoId)?.prefabDesc;
        if (desc != null)
        {
            if (desc.isPowerConsumer) entityPool[id].powerConId = powerSystem.NewConsumerComponent(id, desc.workEnergyPerTick, desc.idleEnergyPerTick);
            if (desc.isStorage) factoryStorage.NewStorageComponent(id, desc.storageCol * desc.storageRow);
            if (desc.isAssembler)
            {
                int a = factorySystem.NewAssemblerComponent(id, desc.assemblerSpeed);
                factorySystem.assemblerPool[a].pcId = entityPool[id].powerConId;
            }
        }
        if (prebuildId > 0 && prebuildPool[prebuildId].id == prebuildId) BuildingParameters.ApplyPrebuildParametersToEntity(id, prebuildPool[prebuildId].content, this);
        return id;
    }

    /// <summary>A prebuild's construction finishes: it becomes an entity with its parameters and leaves the prebuild pool.</summary>
    public int BuildFinally(int prebuildId)
    {
        if (prebuildId <= 0 || prebuildId >= prebuildCursor || prebuildPool[prebuildId].id != prebuildId) return 0;
        PrebuildData pb = prebuildPool[prebuildId];
        int id = AddEntityDataWithComponents(new EntityData { protoId = pb.protoId, modelIndex = (short)LDB.items.Select(pb.protoId).ModelIndex, pos = pb.pos }, prebuildId);
        prebuildPool[prebuildId] = default;
        return id;
    }

    internal void Grow()
    {
        int n = entityPool.Length * 2;
        Array.Resize(ref entityPool, n); Array.Resize(ref entityNeeds, n); Array.Resize(ref entityMutexs, n);
        Array.Resize(ref entitySignPool, n); Array.Resize(ref entityAnimPool, n);
    }

    /// <summary>Dismantles an entity and frees its components.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id, bool notifyScripts = true)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id == 0) return;
        ref EntityData e = ref entityPool[id];
        if (e.assemblerId > 0) factorySystem.RemoveAssemblerComponent(e.assemblerId);
        if (e.storageId > 0) factoryStorage.RemoveStorageComponent(e.storageId);
        if (e.powerConId > 0) powerSystem.RemoveConsumerComponent(e.powerConId);
        if (e.inserterId > 0) factorySystem.inserterPool[e.inserterId] = default;
        entityPool[id] = default;
        entityNeeds[id] = null;
        entityMutexs[id] = null;
        entityCount--;
    }

    /// <summary>True when the entity's needs list asks for the item (no list: anything).</summary>
    public bool EntityNeeds(int entityId, int itemId)
    {
        int[] needs = entityNeeds[entityId];
        if (needs == null) return true;
        for (int i = 0; i < needs.Length; i++) if (needs[i] == itemId) return true;
        return false;
    }

    /// <summary>An inserter's delivery: into the entity's assembler slot or its storage; returns how many went in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, ref byte remainInc)
    {
        remainInc = itemInc;
        if (entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId) return 0;
        int asm = entityPool[entityId].assemblerId;
        // Only assemblers and storages take items in this stub; the game's InsertInto also feeds
        // belts, labs and other buildings.
        if (asm > 0 && factorySystem.assemblerPool[asm].id == asm && factorySystem.assemblerPool[asm].recipeId > 0)
        {
            ref AssemblerComponent a = ref factorySystem.assemblerPool[asm];
            int[] req = a.recipeExecuteData.requires;
            for (int i = 0; i < req.Length; i++)
            {
                if (req[i] != itemId) continue;
                a.served[i] += itemCount;
                a.incServed[i] += itemInc;
                remainInc = 0;
                return itemCount;
            }
        }
        int sid = entityPool[entityId].storageId;
        if (sid > 0 && factoryStorage.storagePool[sid] != null)
        {
            int added = factoryStorage.storagePool[sid].AddItem(itemId, itemCount, itemInc, out int rest, true);
            remainInc = (byte)rest;
            return added;
        }
        return 0;
    }

    /// <summary>Brings the factory back from a save: the host's loader calls this after reading the data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(int _index, GameData data, System.IO.BinaryReader r)
    {
        GameSave.ReadFactory(this, r);
    }
}
