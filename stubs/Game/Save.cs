// Stand-in for the game's save system: a save file whose header holds the file's length (Int64 at offset 6), then the session's data.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameSave
{
    public const string saveExt = ".dsv";
    public static bool AllowRecursive = false;
    private static readonly byte[] Magic = { (byte)'V', (byte)'F', (byte)'S', (byte)'A', (byte)'V', (byte)'E' };

    public static string SavePath(string saveName) { return GameConfig.gameSaveFolder + CommonUtils.ValidFileName(saveName) + saveExt; }

    /// <summary>Writes the session (seed, history, player package, its one factory, also while the player is in space) to the save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        // The byte layout is this stub's own, not the game's format. It holds a 6-byte tag, the
        // file length at offset 6, the galaxy seed, the unlocked recipes, the player package and
        // only the first factory. The game's save holds much more of the session.
        if (GameMain.data == null) return false;
        Directory.CreateDirectory(GameConfig.gameSaveFolder);
        using (var fs = new FileStream(SavePath(saveName), FileMode.Create, FileAccess.ReadWrite))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(Magic);
            w.Write(0L);
            w.Write(GameMain.data.gameDesc.galaxySeed);
            w.Write(GameMain.history.recipeUnlocked.Count);
            foreach (int r in GameMain.history.recipeUnlocked) w.Write(r);
            WriteStorage(w, GameMain.mainPlayer.package);
            PlanetData p = GameMain.data.factories[0].planet;
            w.Write(p.id); w.Write(p.index);
            WriteFactory(w, p.factory);
            w.Flush();
            long len = fs.Length;
            fs.Seek(6, SeekOrigin.Begin);
            w.Write(len);
        }
        return true;
    }

    /// <summary>Reads the save file, refused when the length in its header is not the file's, and brings the session back; the factory
    /// through PlanetFactory.Import. Bytes past the game's data are never read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        string path = SavePath(saveName);
        if (!File.Exists(path)) return false;
        byte[] all = File.ReadAllBytes(path);
        if (all.Length < 14 || BitConverter.ToInt64(all, 6) != all.Length) return false;
        using (var r = new BinaryReader(new MemoryStream(all)))
        {
            r.ReadBytes(14);
            if (GameMain.data != null) GameMain.End();
            // Loading starts a fresh session from the seed alone, then fills in only the fields
            // written above. Nothing else from the game's session state is restored.
            GameMain.StartSession(r.ReadInt32());
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) GameMain.history.recipeUnlocked.Add(r.ReadInt32());
            ReadStorage(r, GameMain.mainPlayer.package);
            PlanetData p = GameMain.localPlanet;
            p.id = r.ReadInt32(); p.index = r.ReadInt32();
            p.factory.Import(p.index, GameMain.data, r);
        }
        return true;
    }

    private static void WriteStorage(BinaryWriter w, StorageComponent s)
    {
        w.Write(s.id); w.Write(s.entityId); w.Write(s.size); w.Write((int)s.type); w.Write(s.bans);
        for (int g = 0; g < s.size; g++)
        {
            w.Write(s.grids[g].itemId); w.Write(s.grids[g].filter); w.Write(s.grids[g].count);
            w.Write(s.grids[g].inc); w.Write(s.grids[g].stackSize);
        }
    }

    private static void ReadStorage(BinaryReader r, StorageComponent s)
    {
        s.id = r.ReadInt32(); s.entityId = r.ReadInt32(); s.size = r.ReadInt32(); s.type = (EStorageType)r.ReadInt32(); s.bans = r.ReadInt32();
        s.grids = new StorageComponent.GRID[s.size];
        for (int g = 0; g < s.size; g++)
        {
            s.grids[g].itemId = r.ReadInt32(); s.grids[g].filter = r.ReadInt32(); s.grids[g].count = r.ReadInt32();
            s.grids[g].inc = r.ReadInt32(); s.grids[g].stackSize = r.ReadInt32();
        }
    }

    private static void WriteInts(BinaryWriter w, int[] a)
    {
        w.Write(a == null ? -1 : a.Length);
        if (a != null) foreach (int v in a) w.Write(v);
    }

    private static int[] ReadInts(BinaryReader r)
    {
        int n = r.ReadInt32();
        if (n < 0) return null;
        var a = new int[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadInt32();
        return a;
    }

    internal static void WriteFactory(BinaryWriter w, PlanetFactory f)
    {
        w.Write(f.entityCursor);
        for (int i = 1; i < f.entityCursor; i++)
        {
            EntityData e = f.entityPool[i];
            w.Write(e.id); w.Write(e.protoId); w.Write(e.modelIndex);
            w.Write(e.pos.x); w.Write(e.pos.y); w.Write(e.pos.z);
            w.Write(e.assemblerId); w.Write(e.storageId); w.Write(e.powerConId); w.Write(e.inserterId);
        }
        w.Write(f.factoryStorage.storageCursor);
        for (int i = 1; i < f.factoryStorage.storageCursor; i++)
        {
            StorageComponent s = f.factoryStorage.storagePool[i];
            w.Write(s != null);
            if (s != null) WriteStorage(w, s);
        }
        FactorySystem fs = f.factorySystem;
        w.Write(fs.assemblerCursor);
        for (int i = 1; i < fs.assemblerCursor; i++)
        {
            AssemblerComponent a = fs.assemblerPool[i];
            w.Write(a.id); w.Write(a.entityId); w.Write(a.pcId); w.Write(a.recipeId); w.Write(a.speed); w.Write(a.time);
            WriteInts(w, a.served); WriteInts(w, a.incServed); WriteInts(w, a.produced);
        }
        w.Write(fs.inserterCursor);
        for (int i = 1; i < fs.inserterCursor; i++)
        {
            InserterComponent ins = fs.inserterPool[i];
            w.Write(ins.id); w.Write(ins.entityId); w.Write(ins.insertTarget); w.Write(ins.insertOffset); w.Write(ins.careNeeds); w.Write(ins.filter);
        }
        PowerSystem ps = f.powerSystem;
        w.Write(ps.consumerCursor);
        for (int i = 1; i < ps.consumerCursor; i++)
        {
            PowerConsumerComponent c = ps.consumerPool[i];
            w.Write(c.id); w.Write(c.entityId); w.Write(c.networkId); w.Write(c.workEnergyPerTick); w.Write(c.idleEnergyPerTick);
        }
    }

    internal static void ReadFactory(PlanetFactory f, BinaryReader r)
    {
        int n = r.ReadInt32();
        while (f.entityPool.Length <= n) f.Grow();
        f.entityCursor = n;
        f.entityCount = 0;
        for (int i = 1; i < n; i++)
        {
            var e = new EntityData { id = r.ReadInt32(), protoId = r.ReadInt32(), modelIndex = r.ReadInt16() };
            e.pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            e.assemblerId = r.ReadInt32(); e.storageId = r.ReadInt32(); e.powerConId = r.ReadInt32(); e.inserterId = r.ReadInt32();
            f.entityPool[i] = e;
            if (e.id != 0) { f.entityCount++; f.entityMutexs[i] = new object(); }
        }
        FactoryStorage st = f.factoryStorage;
        st.storageCursor = r.ReadInt32();
        st.storagePool = new StorageComponent[Math.Max(16, st.storageCursor + 1)];
        for (int i = 1; i < st.storageCursor; i++)
        {
            if (!r.ReadBoolean()) continue;
            var s = new StorageComponent(0);
            ReadStorage(r, s);
            st.storagePool[i] = s;
        }
        FactorySystem fs = f.factorySystem;
        fs.assemblerCursor = r.ReadInt32();
        fs.assemblerPool = new AssemblerComponent[Math.Max(32, fs.assemblerCursor + 1)];
        for (int i = 1; i < fs.assemblerCursor; i++)
        {
            int id = r.ReadInt32(), entityId = r.ReadInt32(), pcId = r.ReadInt32(), recipeId = r.ReadInt32(), speed = r.ReadInt32(), time = r.ReadInt32();
            var a = new AssemblerComponent { id = id, entityId = entityId, pcId = pcId, speed = speed };
            if (recipeId > 0) a.SetRecipe(recipeId, f.entitySignPool);
            a.time = time;
            a.served = ReadInts(r) ?? a.served; a.incServed = ReadInts(r) ?? a.incServed; a.produced = ReadInts(r) ?? a.produced;
            fs.assemblerPool[i] = a;
        }
        fs.inserterCursor = r.ReadInt32();
        fs.inserterPool = new InserterComponent[Math.Max(32, fs.inserterCursor + 1)];
        for (int i = 1; i < fs.inserterCursor; i++)
            fs.inserterPool[i] = new InserterComponent { id = r.ReadInt32(), entityId = r.ReadInt32(), insertTarget = r.ReadInt32(), insertOffset = r.ReadInt16(), careNeeds = r.ReadBoolean(), filter = r.ReadInt32() };
        PowerSystem ps = f.powerSystem;
        ps.consumerCursor = r.ReadInt32();
        ps.consumerPool = new PowerConsumerComponent[Math.Max(64, ps.consumerCursor + 1)];
        for (int i = 1; i < ps.consumerCursor; i++)
        {
            var c = new PowerConsumerComponent { id = r.ReadInt32(), entityId = r.ReadInt32(), networkId = r.ReadInt32(), workEnergyPerTick = r.ReadInt64(), idleEnergyPerTick = r.ReadInt64() };
            c.requiredEnergy = c.idleEnergyPerTick;
            ps.consumerPool[i] = c;
        }
    }
}
