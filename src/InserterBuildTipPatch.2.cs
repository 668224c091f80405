/*
 * Replaces the filter choices in the inserter build tip when the inserter's output entity is a
 * registered hub. Install must run once to patch SetOutputEntity and to fetch handles for the
 * tip's private filter list and icon images; if any lookup fails, it logs and leaves the tip
 * alone. After each SetOutputEntity call, the postfix reads the recipe products of the hub's
 * interface assembler and builds a candidate list of 0 followed by the distinct products. It
 * writes that list into the tip, then either hides the filter group or redraws the icon grid and
 * restores the selection.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>
    /// 在分拣器建造 tip 中，把 MolecularHub 本座配方的产物作为 filter 候选列表（首项 0 = 不筛选），
    /// 并据此重新构建 filter 图标栅格。
    ///
    /// 安装：Harmony 反射补丁 UIInserterBuildTip.SetOutputEntity（postfix）。
    /// 反射取 UIInserterBuildTip 的 private 字段 filterItems / iconImages
    /// （AccessTools.FieldRefAccess）。无 [HarmonyPatch] 特性：由 Install 显式安装。
    /// 任一失败（方法/字段缺失）→ 安静降级，快速筛选 UI 不启用。
    /// </summary>
    internal static class InserterBuildTipPatch
    {
        private static bool installed;
        /// <summary>
        /// This is the entity the tip was last rebuilt for; together with an unchanged candidate
        /// list, it makes the postfix return early.
        /// </summary>
        private static int lastTipEntity;   // 防刷新死循环：同一实体仅在候选集变化时刷新

        // 反射句柄
        private static AccessTools.FieldRef<UIInserterBuildTip, List<int>> filterItemsRef;
        private static AccessTools.FieldRef<UIInserterBuildTip, List<UnityEngine.UI.Image>> iconImagesRef;

        /// <summary>只安装一次。用 Harmony 对象显式 Patch。</summary>
        public static void Install()
        {
            if (installed) { return; }
            // The flag is set before the try, so a failed install is not retried on a later call.
            installed = true;
            try
            {
                MethodInfo target = AccessTools.Method(typeof(UIInserterBuildTip), "SetOutputEntity",
                                                      null, null);
                if (target == null) { Plugin.Log.LogWarning("[insertertip] UIInserterBuildTip.SetOutputEntity 不存在，快速筛选 UI 不启用"); return; }

                MethodInfo post = AccessTools.Method(typeof(InserterBuildTipPatch), nameof(Postfix_SetOutputEntity));
                if (post == null) { Plugin.Log.LogWarning("[insertertip] postfix 方法缺失，快速筛选 UI 不启用"); return; }

                // 反射字段句柄：私有字段按声明类取（AccessTools 在继承链上查找）
                filterItemsRef = AccessTools.FieldRefAccess<UIInserterBuildTip, List<int>>("filterItems");
                iconImagesRef = AccessTools.FieldRefAccess<UIInserterBuildTip, List<UnityEngine.UI.Image>>("iconImages");
                if (filterItemsRef == null || iconImagesRef == null)
                { Plugin.Log.LogWarning("[insertertip] 反射字段失败，快速筛选 UI 不启用"); return; }

                var harmony = new Harmony("org.telremex.dsp.molecularhub.insertertip");
                harmony.Patch(target, postfix: new HarmonyMethod(post));
                Plugin.Log.LogDebug("[insertertip] 已安装分拣器快速筛选 UI 补丁");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[insertertip] 安装失败（快速筛选 UI 关闭）：" + ex.Message);
            }
        }

        /// <summary>
        /// SetOutputEntity 完成后，仅当实体属于 HubComponent 时，以本座配方产物重建候选并刷新栅格。
        /// 契约：UI 层只读，不改任何逻辑态。候选不足 3 项（仅"不筛选"+ 一种产物）时隐藏筛选组。
        /// </summary>
        private static void Postfix_SetOutputEntity(UIInserterBuildTip __instance, int entityId)
        {
            try
            {
                if (__instance == null) { return; }
                if (entityId <= 0) { return; }
                // Only the local player's current factory is searched, so entityId is checked
                // against that factory's entity pool.
                PlanetFactory f = GameMain.mainPlayer?.factory;
                if (f == null) { return; }
                FactorySystem fs = f.factorySystem;
                if (fs == null) { return; }
                if (f.entityPool == null || entityId >= f.entityPool.Length) { return; }

                HubComponent hc = HubRegistry.FindByEntity(f, entityId);
                if (hc == null) { return; }   // 不是分子容器 → 维持原 UI

                List<int> originalFilters = filterItemsRef(__instance);
                if (originalFilters == null) { return; }

                // 取本座具体拥有的配方 products[]
                int aslot = hc.InterfacePoolId;
                // The interface slot must index a live assembler whose id matches it; otherwise
                // the tip keeps the game's list.
                if (aslot <= 0 || aslot >= fs.assemblerPool.Length) { return; }
                AssemblerComponent asm = fs.assemblerPool[aslot];
                if (asm.id != aslot) { return; }   // 槽失配

                RecipeExecuteData red = asm.recipeExecuteData;
                if (red?.products == null) { return; }   // 无配方态：候选不变

                // 首项 0 = 不筛选，其后为去重后的产物
                List<int> candidates = new List<int>(red.products.Length + 1);
                candidates.Add(0);
                for (int i = 0; i < red.products.Length; i++)
                {
                    int product = red.products[i];
                    // Zero or negative products are skipped and repeats collapse; for example,
                    // products {5, 7, 5} give candidates {0, 5, 7}.
                    if (product > 0 && !candidates.Contains(product)) { candidates.Add(product); }
                }

                // Both the entity and the list contents must match; a different hub, or the same
                // hub after a recipe change, triggers a rebuild.
                if (lastTipEntity == entityId && SameList(originalFilters, candidates))
                { return; }                          // 同座且无变化：不重复刷新

                lastTipEntity = entityId;
                // The tip's own list is refilled in place rather than replaced, so its field now
                // holds the candidates.
                originalFilters.Clear();
                originalFilters.AddRange(candidates);
                // Fewer than 3 entries means 0 plus at most one product, which leaves no real
                // choice.
                if (originalFilters.Count < 3)
                {
                    __instance.filterGroup.SetActive(false);
                    // The hidden group leaves no choice, so a filter kept from an earlier panel
                    // is dropped.
                    __instance.selectedIndex = 0;
                    __instance.selectedFilter = 0;
                    return;
                }
                RenderIcons(__instance, originalFilters);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("[insertertip] 刷新筛选 UI 失败：" + ex.Message); }
        }

        private static bool SameList(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) { return false; }
            for (int i = 0; i < a.Count; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        /// <summary>
        /// 按候选次序重建图标格（逐格布局，每行 3 格），多余格隐藏，并恢复选中项。
        /// </summary>
        private static void RenderIcons(UIInserterBuildTip inst, List<int> filters)
        {
            List<Image> icons = iconImagesRef(inst);
            // A missing image list is created and stored back through the field handle, so images
            // made below stay on the tip.
            if (icons == null) { icons = new List<Image>(); iconImagesRef(inst) = icons; }

            int displaySelIdx = 0;
            if (inst.selectedIndex >= 0 && inst.selectedIndex < filters.Count)
            { displaySelIdx = inst.selectedIndex; }

            // selectedFilter is used first, then tryFindFilter; if that filter appears in the new
            // list, its position wins. Otherwise the previous index is kept while it is still in
            // range, and index 0 is shown when it is not.
            int newSelFilter = inst.selectedFilter;
            if (newSelFilter == 0) { newSelFilter = inst.tryFindFilter; }
            int idx;
            if (newSelFilter != 0)
            {
                idx = filters.IndexOf(newSelFilter);
                if (idx >= 0) { displaySelIdx = idx; }
            }

            for (int i = 0; i < filters.Count; i++)
            {
                ItemProto itemProto = LDB.items.Select(filters[i]);
                Sprite sprite = itemProto?.iconSprite;
                Image image;
                if (i < icons.Count) { image = icons[i]; }
                else
                {
                    // Extra images are cloned from the prototype under the same parent and kept in
                    // the list for reuse.
                    image = UnityEngine.Object.Instantiate(inst.iconImageProto, inst.iconImageProto.transform.parent);
                    icons.Add(image);
                }
                image.gameObject.SetActive(true);
                image.enabled = itemProto != null;
                image.sprite = sprite;
                // The grid has three columns spaced 50 apart; for example, i = 4 gives column 1,
                // row 1, which is position (63, -87).
                image.rectTransform.anchoredPosition = new Vector2((float)(i % 3 * 50 + 13), (float)(i / 3 * -50 - 37));
            }

            int extraIcons = filters.Count;
            // Images beyond the candidate count are hidden, not destroyed.
            for (int i = extraIcons; i < icons.Count; i++)
            { icons[i].gameObject.SetActive(false); }

            inst.filterGroup.SetActive(filters.Count > 1);
            int w = filters.Count > 3 ? 3 : filters.Count;
            // w is capped at 3 columns and d is the row count; for example, 4 candidates give w =
            // 3 and d = 2, so the size is (166, 174).
            int d = (filters.Count - 1) / 3 + 1;
            inst.filterTrans.sizeDelta = new Vector2((float)(50 * w + 16), (float)(50 * d + 74));
            inst.selectedIndex = displaySelIdx;
            // displaySelIdx is always within the list, so selectedFilter becomes one of the
            // candidates, with 0 meaning no filter.
            inst.selectedFilter = filters[displaySelIdx];
        }
    }
}
