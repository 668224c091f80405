// Stand-in for CommonAPI: its load (patches), ProtoRegistry, LocalizationModule and the ProtoSet.Select patch.
using System;
using System.Collections.Generic;
using CommonAPI.Patches;
using HarmonyLib;
using UnityEngine;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public CommonAPISubmoduleDependency(params string[] modules) { }
    }

    /// <summary>What BepInEx runs when it loads CommonAPI, before the plug-ins that depend on it.</summary>
    public static class CommonAPIPlugin
    {
        private static bool loaded;

        /// <summary>Applies CommonAPI's patches; later calls do nothing.</summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            // One patch holds for every ProtoSet<T>: their Select shares its code.
            new Harmony("dsp.common-api.CommonAPI").Patch(AccessTools.Method(typeof(ProtoSet<ItemProto>), "Select"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ProtoSet_Patch), nameof(ProtoSet_Patch.ChangeSelectDefault))));
        }
    }
}

namespace CommonAPI.Patches
{
    public static class ProtoSet_Patch
    {
        /// <summary>Postfix on ProtoSet.Select: an ID the table lacks selects the table's first proto instead of null.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ChangeSelectDefault(object __instance, ref Proto __result)
        {
            if (__result != null) return;
            var all = Traverse.Create(__instance).Field("dataArray").GetValue<Proto[]>();
            if (all != null && all.Length > 0) __result = all[0];
        }
    }
}

namespace CommonAPI.Systems
{
    /// <summary>Registers a mod's protos into the game's tables (LDB) and finishes them once the game's protos are loaded.</summary>
    public static class ProtoRegistry
    {
        /// <summary>Raised once the game's protos have loaded and the registered ones are finished.</summary>
        public static event Action onLoadingFinished;

        private static string loadingMod;
        private static bool finished;
        private static readonly List<ModelProto> models = new List<ModelProto>();
        private static readonly Dictionary<int, Material[]> modelMaterials = new Dictionary<int, Material[]>();
        private static readonly List<ItemProto> items = new List<ItemProto>();

        private sealed class ModLoadScope : IDisposable
        {
            public void Dispose() { loadingMod = null; }
        }

        /// <summary>Opens the scope the Register calls of one mod are made in.</summary>
        public static IDisposable StartModLoad(string modGuid)
        {
            loadingMod = modGuid;
            return new ModLoadScope();
        }

        private static void CheckScope()
        {
            if (loadingMod == null) throw new InvalidOperationException("ProtoRegistry: register inside StartModLoad(guid)");
        }

        public static int GetGridIndex(int tab, int x, int y) { return tab * 1000 + y * 100 + x; }

        public static IconDesc GetDefaultIconDesc(Color faceColor, Color sideColor) { return new IconDesc(); }

        /// <summary>A model whose prefabDesc is built from prefabPath when loading finishes; materials, if given, replace the prefab's.</summary>
        public static ModelProto RegisterModel(int id, string prefabPath, Material[] materials, int rendererType)
        {
            CheckScope();
            var model = new ModelProto { ID = id, PrefabPath = prefabPath, RendererType = rendererType };
            LDB.models.Add(model);
            models.Add(model);
            if (materials != null) modelMaterials[id] = materials;
            return model;
        }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex, int stackSize, EItemType type, IconDesc iconDesc)
        {
            CheckScope();
            var item = new ItemProto { ID = id, Name = name, IconPath = iconPath, GridIndex = gridIndex, StackSize = stackSize };
            LDB.items.Add(item);
            items.Add(item);
            return item;
        }

        /// <summary>Makes the item build the model.</summary>
        public static void AddModelToItemProto(ModelProto model, ItemProto item, int[] descFields, int buildIndex)
        {
            item.ModelIndex = model.ID;
            item.DescFields = descFields;
        }

        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts, int[] output, int[] outCounts,
            string description, int preTech, int gridIndex, string name, string iconPath)
        {
            CheckScope();
            var recipe = new RecipeProto { ID = id, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts, Results = output, ResultCounts = outCounts, Name = name };
            LDB.recipes.Add(recipe);
            return recipe;
        }

        public static TechProto RegisterTech(int id, string name, string description, string conclusion, string iconPath, int[] preTechs,
            int[] jellos, int[] jelloCounts, long hashNeeded, int[] unlockRecipes, Vector2 position)
        {
            CheckScope();
            var tech = new TechProto { ID = id, Name = name, PreTechs = preTechs, Items = jellos, ItemPoints = jelloCounts, UnlockRecipes = unlockRecipes };
            LDB.techs.Add(tech);
            return tech;
        }

        /// <summary>
        /// What happens when the game's protos finish loading (once): registered models build their prefabDesc,
        /// registered items take their model's, then onLoadingFinished is raised.
        /// </summary>
        public static void FinishLoading()
        {
            if (finished) return;
            finished = true;
            foreach (ModelProto model in models)
            {
                model.Preload();
                if (model.prefabDesc != null && modelMaterials.TryGetValue(model.ID, out Material[] mats)) model.prefabDesc.materials = mats;
            }
            foreach (ItemProto item in items)
                if (item.ModelIndex > 0) item.prefabDesc = LDB.models.Select(item.ModelIndex)?.prefabDesc;
            onLoadingFinished?.Invoke();
        }
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        /// <summary>Adds the key's English, Chinese and French strings to the game's Localization; empty ones are left out.</summary>
        public static void RegisterTranslation(string key, string enTrans, string cnTrans, string frTrans)
        {
            if (!string.IsNullOrEmpty(enTrans)) Localization.Set(1033, key, enTrans);
            if (!string.IsNullOrEmpty(cnTrans)) Localization.Set(2052, key, cnTrans);
            if (!string.IsNullOrEmpty(frTrans)) Localization.Set(1036, key, frTrans);
        }
    }
}
