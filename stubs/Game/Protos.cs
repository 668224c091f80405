// Stand-in for the game's proto tables (LDB, ProtoSet, item/recipe/model/tech protos, PrefabDesc), seeded with a few vanilla entries as plain data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research }

public enum EItemType { Production }

public class Proto
{
    public int ID;
    public string Name;
    /// <summary>Name in the current language.</summary>
    public string name { get { return Localization.Translate(Name); } }
}

/// <summary>A proto table: Select answers by ID, null when the ID is absent.</summary>
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private readonly Dictionary<int, int> indices = new Dictionary<int, int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public T Select(int id) { return indices.TryGetValue(id, out int i) ? dataArray[i] : null; }

    /// <summary>Adds a proto, or replaces the one with the same ID.</summary>
    public void Add(T proto)
    {
        if (!indices.TryGetValue(proto.ID, out int i))
        {
            i = dataArray.Length;
            System.Array.Resize(ref dataArray, i + 1);
            indices[proto.ID] = i;
        }
        dataArray[i] = proto;
    }
}

public struct ColliderData { public Vector3 ext; }

/// <summary>What a building's prefab declares; the game builds one per model from the prefab asset.</summary>
public class PrefabDesc
{
    public GameObject prefab;
    public Material[] materials;
    public Material[][] lodMaterials;
    public ColliderData buildCollider;
    public bool isPowerConsumer, isAssembler, isStorage;
    public long workEnergyPerTick, idleEnergyPerTick;
    public int assemblerSpeed;
    public ERecipeType assemblerRecipeType;
    public int storageCol, storageRow;
    public bool multiLevel, multiLevelAllowPortsOrSlots, multiLevelAllowRotate;
    public Vector3 lapJoint;

    /// <summary>A fresh desc for each load; the Material objects are shared with the asset, the arrays are not.</summary>
    internal PrefabDesc Copy()
    {
        var d = (PrefabDesc)MemberwiseClone();
        d.materials = materials == null ? null : (Material[])materials.Clone();
        if (lodMaterials != null)
        {
            d.lodMaterials = new Material[lodMaterials.Length][];
            for (int i = 0; i < lodMaterials.Length; i++)
                d.lodMaterials[i] = lodMaterials[i] == null ? null : (Material[])lodMaterials[i].Clone();
        }
        return d;
    }
}

public class IconDesc { }

public class ItemProto : Proto
{
    public string IconPath;
    public int GridIndex, StackSize, ModelIndex;
    public int[] DescFields;
    public PrefabDesc prefabDesc;
    public Sprite _iconSprite;

    /// <summary>Loaded from IconPath on first use.</summary>
    public Sprite iconSprite { get { return _iconSprite ?? (_iconSprite = LDB.LoadIcon(IconPath)); } }

    /// <summary>Value shown on the stat line DescFields[index] of the item tip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetPropValue(int index, StringBuilder sb, int incLevel)
    {
        // Only stat codes 11, 12 and 22 give a value in this stub, and any other code gives an
        // empty string. The game formats many more kinds of stat line.
        if (DescFields == null || index < 0 || index >= DescFields.Length || prefabDesc == null) return "";
        switch (DescFields[index])
        {
            case 11: return (prefabDesc.workEnergyPerTick * 60) + " W";
            case 12: return (prefabDesc.idleEnergyPerTick * 60) + " W";
            case 22: return (prefabDesc.assemblerSpeed / 10000f).ToString("0.##") + "x";
            default: return "";
        }
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool productive;

    /// <summary>Icon of the first product.</summary>
    public Sprite iconSprite { get { return Results != null && Results.Length > 0 ? LDB.items.Select(Results[0])?.iconSprite : null; } }
}

public class ModelProto : Proto
{
    public string PrefabPath;
    public PrefabDesc prefabDesc;
    public int HpMax, HpUpgrade, HpRecover, ObjectType, RendererType, RotSymmetry, Order;

    /// <summary>Builds prefabDesc from the prefab asset at PrefabPath, as the game does when it loads models.</summary>
    public void Preload()
    {
        prefabDesc = PrefabPath != null && LDB.prefabs.TryGetValue(PrefabPath, out PrefabDesc asset) ? asset.Copy() : null;
    }
}

public class TechProto : Proto
{
    public int[] PreTechs, PreTechsImplicit, Items, ItemPoints, UnlockRecipes;
}

/// <summary>The game's proto database. The vanilla entries are seeded when LDB is first used.</summary>
public static class LDB
{
    public static readonly ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static readonly ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static readonly ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
    public static readonly ProtoSet<TechProto> techs = new ProtoSet<TechProto>();

    /// <summary>The game's assets by path: building prefabs and item icons.</summary>
    internal static readonly Dictionary<string, PrefabDesc> prefabs = new Dictionary<string, PrefabDesc>();
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

    internal static Sprite LoadIcon(string path) { return path != null && icons.TryGetValue(path, out Sprite s) ? s : null; }

    /// <summary>
    /// Every table here is filled in code with a few hand-written entries: nine items, five
    /// recipes, one tech, and 620 models of which only 456 has a prefab. The game instead loads its
    /// full proto sets from its packed asset data.
    /// </summary>
    static LDB()
    {
        const string mk4Path = "Entities/Prefabs/assembler-mk-4";
        Material Mat(string name, Color c)
        {
            var m = new Material(Shader.Find("VF Shaders/Forward/PBR Standard")) { name = name };
            m.SetColor("_Color", c);
            m.SetColor("_EmissionColor", c * 0.5f);
            return m;
        }
        Material[] mats = { Mat("assembler-mk-4-body", new Color(0.2f, 0.2f, 0.22f)), Mat("assembler-mk-4-glass", new Color(0.5f, 0.6f, 0.7f)), Mat("assembler-mk-4-light", new Color(0.9f, 0.4f, 0.1f)) };
        prefabs[mk4Path] = new PrefabDesc
        {
            prefab = new GameObject("assembler-mk-4"), materials = mats, lodMaterials = new[] { (Material[])mats.Clone(), (Material[])mats.Clone() },
            buildCollider = new ColliderData { ext = new Vector3(2.5f, 2.5f, 2.5f) },
            isPowerConsumer = true, workEnergyPerTick = 45000, idleEnergyPerTick = 1600,
            isAssembler = true, assemblerSpeed = 30000, assemblerRecipeType = ERecipeType.Assemble,
        };
        for (int id = 1; id <= 620; id++) models.Add(new ModelProto { ID = id });
        ModelProto mk4 = models.Select(456);
        mk4.PrefabPath = mk4Path;
        mk4.HpMax = 300; mk4.HpUpgrade = 50; mk4.HpRecover = 5; mk4.RotSymmetry = 1; mk4.Order = 456;
        mk4.Preload();

        // Each icon here is a flat 80 by 80 single-colour sprite made in code, not the game's
        // artwork.
        void Item(int id, string name, int stack, Color color, string icon = null)
        {
            icon = icon ?? "Icons/ItemRecipe/item-" + id;
            var tex = new Texture2D(80, 80, TextureFormat.RGBA32, false);
            var pix = new Color[80 * 80];
            for (int i = 0; i < pix.Length; i++) pix[i] = color;
            tex.SetPixels(pix);
            icons[icon] = Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f));
            items.Add(new ItemProto { ID = id, Name = name, StackSize = stack, IconPath = icon });
        }
        Item(1001, "Iron Ore", 100, new Color(0.45f, 0.5f, 0.6f));
        Item(1101, "Iron Ingot", 100, new Color(0.7f, 0.72f, 0.75f));
        Item(1201, "Gear", 100, new Color(0.8f, 0.7f, 0.4f));
        Item(1301, "Circuit Board", 200, new Color(0.2f, 0.6f, 0.3f));
        Item(1305, "Quantum Chip", 100, new Color(0.3f, 0.4f, 0.9f));
        Item(2014, "Pile Sorter", 50, new Color(0.9f, 0.9f, 0.9f));
        Item(2305, "Assembling Machine Mk.III", 50, new Color(0.3f, 0.5f, 0.8f));
        Item(2318, "Assembling Machine Mk.IV", 50, new Color(0.15f, 0.15f, 0.18f), "Icons/ItemRecipe/assembler-4");
        Item(6006, "Universe Matrix", 200, new Color(1f, 1f, 1f));
        ItemProto mk4Item = items.Select(2318);
        mk4Item.ModelIndex = 456;
        mk4Item.DescFields = new[] { 22, 11, 12 };
        mk4Item.prefabDesc = mk4.prefabDesc;

        void Recipe(int id, string name, ERecipeType type, int time, int[] items, int[] counts, int[] results, int[] resultCounts)
        {
            recipes.Add(new RecipeProto { ID = id, Name = name, Type = type, TimeSpend = time, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts, productive = true });
        }
        Recipe(1, "Iron Ingot", ERecipeType.Smelt, 60, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 });
        Recipe(2, "Gear", ERecipeType.Assemble, 60, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 });
        Recipe(3, "Circuit Board", ERecipeType.Assemble, 60, new[] { 1101 }, new[] { 2 }, new[] { 1301 }, new[] { 2 });
        Recipe(4, "Quantum Chip", ERecipeType.Assemble, 360, new[] { 1301, 1201 }, new[] { 2, 2 }, new[] { 1305 }, new[] { 1 });
        Recipe(5, "Universe Matrix", ERecipeType.Research, 900, new[] { 1305 }, new[] { 1 }, new[] { 6006 }, new[] { 1 });

        techs.Add(new TechProto { ID = 1705, Name = "Tech 1705" });
    }
}
