// 可选增强（非必需）：分拣器建造面板的物品筛选格在枢纽换多物品配方时，
// 默认选中位置上的物品可能不是产物 → UI 显示有物品实际没放。
// 本补丁在面板显示时，用枢纽配方产物实时覆盖 filterItems / 图标 / 默认选中项，
// 使 UI 反映枢纽真实接受的物品。
// 全程反射 + try/catch：类型/成员名变动时只关掉此增强，不影响核心枢纽功能。
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPMolecularHub
{
    /// <summary>
    /// Targets of the build tip that HubRegistry resolves to a hub get their filter candidates
    /// replaced by "no filter" plus the distinct products of the hub's assembler recipe. Other
    /// targets are left as the game built them.
    /// </summary>
    internal static class InserterBuildTipPatch
    {
        /// <summary>
        /// Set before the try block, so a failed install is not retried and a second call never
        /// patches twice.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Entity of the last rewritten tip. Together with SameList it lets the per-frame postfix
        /// skip UI work when neither the target nor the candidate list has changed. It is static,
        /// so one value serves every tip instance.
        /// </summary>
        private static int lastTipEntity;

        // UIInserterBuildTip.filterItems / iconImages 是私有字段，按原版名字取。
        private static AccessTools.FieldRef<UIInserterBuildTip, List<int>> filterItemsRef;
        private static AccessTools.FieldRef<UIInserterBuildTip, List<Image>> iconImagesRef;

        public static void Install()
        {
            if (installed) return;
            installed = true;

            try
            {
                // If the method cannot be found, the build tip keeps its stock behaviour and
                // nothing is patched.
                MethodInfo target = AccessTools.Method(typeof(UIInserterBuildTip), "SetOutputEntity");
                if (target == null)
                {
                    Plugin.Log.LogWarning("[insertertip] UIInserterBuildTip.SetOutputEntity 不存在，快速筛选 UI 不启用");
                    return;
                }
                MethodInfo post = AccessTools.Method(typeof(InserterBuildTipPatch), nameof(Postfix_SetOutputEntity));
                if (post == null)
                {
                    Plugin.Log.LogWarning("[insertertip] postfix 方法缺失，快速筛选 UI 不启用");
                    return;
                }
                // Both accessors are resolved before Patch is called, so the postfix is only
                // attached once it can read the private lists.
                filterItemsRef = AccessTools.FieldRefAccess<UIInserterBuildTip, List<int>>("filterItems");
                iconImagesRef = AccessTools.FieldRefAccess<UIInserterBuildTip, List<Image>>("iconImages");
                if (filterItemsRef == null || iconImagesRef == null)
                {
                    Plugin.Log.LogWarning("[insertertip] 反射字段失败，快速筛选 UI 不启用");
                    return;
                }
                new Harmony("org.telremex.dsp.molecularhub.insertertip").Patch(target, postfix: new HarmonyMethod(post));
                Plugin.Log.LogDebug("[insertertip] 已安装分拣器快速筛选 UI 补丁");
            }
            catch (Exception e)
            {
                // An exception from any lookup or from patching ends up here and leaves the
                // enhancement off.
                Plugin.Log.LogWarning("[insertertip] 安装失败（快速筛选 UI 关闭）：" + e.Message);
            }
        }

        // SetOutputEntity 每帧被原版调用 → 每帧刷新，但只在候选集变化时才真正动 UI。
        private static void Postfix_SetOutputEntity(UIInserterBuildTip __instance, int entityId)
        {
            try
            {
                // An entityId of zero or less means the tip currently has no target.
                if (__instance == null || entityId <= 0) return;
                var factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
                // The range check runs before the registry lookup so an id beyond the entity pool
                // is never used.
                if (factory == null || factory.factorySystem == null || factory.entityPool == null || entityId >= factory.entityPool.Length) return;
                var hub = HubRegistry.FindByEntity(factory, entityId);
                if (hub == null) return;

                var filters = filterItemsRef(__instance);
                if (filters == null) return;

                int assemblerId = hub.InterfacePoolId;
                FactorySystem fs = factory.factorySystem;
                // The hub's InterfacePoolId indexes assemblerPool. The id match rejects a slot
                // that is empty or holds a different assembler.
                if (assemblerId <= 0 || assemblerId >= fs.assemblerPool.Length || fs.assemblerPool[assemblerId].id != assemblerId) return;
                var exec = fs.assemblerPool[assemblerId].recipeExecuteData;
                if (exec == null || exec.products == null) return;

                // 候选集 = {无筛选} 在首位 + products 去重
                var desired = new List<int>(exec.products.Length + 1);
                desired.Add(0); // 无筛选置首位
                for (int i = 0; i < exec.products.Length; i++)
                {
                    int id = exec.products[i];
                    // For example, products [1101, 1101, 1102] give desired [0, 1101, 1102]. Zero
                    // and negative ids are dropped, and duplicates are kept only at their first
                    // position.
                    if (id > 0 && !desired.Contains(id)) desired.Add(id);
                }

                // The comparison is order-sensitive, so the same items in a different order still
                // count as a change and trigger a rebuild.
                if (lastTipEntity == entityId && SameList(filters, desired)) return;
                lastTipEntity = entityId;

                // The tip's own list object is cleared and refilled in place rather than replaced,
                // so the tip keeps the same reference.
                filters.Clear();
                filters.AddRange(desired);

                // A count below 3 means the list is only [0, product], or just [0] when no product
                // id is positive.
                if (filters.Count < 3)
                {
                    __instance.filterGroup.SetActive(false); // 只有一个产物时关掉整块
                    // The hidden group leaves no choice, so a filter kept from an earlier panel
                    // is dropped.
                    __instance.selectedIndex = 0;
                    __instance.selectedFilter = 0;
                }
                else
                {
                    RenderIcons(__instance, filters);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[insertertip] 刷新筛选 UI 失败：" + e.Message);
            }
        }

        private static bool SameList(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // 重建筛选图标：
        //   - 对齐当前选择到 filters 里的相同位置（候选集变化不丢选择）；
        //   - 不存在时兜底 0（无筛选）；
        //   - 最后重算 filterGroup 尺寸。
        private static void RenderIcons(UIInserterBuildTip inst, List<int> filters)
        {
            List<Image> icons = iconImagesRef(inst);
            if (icons == null) { icons = new List<Image>(); iconImagesRef(inst) = icons; }

            // 对齐 selection：
            //     1) selectedIndex 仍在 filters 范围内 → 用它；
            //     2) selectedFilter（或 tryFindFilter）仍在新候选里 → 用它的位置；
            //     3) 否则默认 0 = 无筛选。
            int selIndex = 0;
            // An in-range index is kept first, but a still-present tracked item overrides it. For
            // example, index 1 with selectedFilter 1102 against new filters [0, 1101, 1102]
            // resolves to index 2.
            if (inst.selectedIndex >= 0 && inst.selectedIndex < filters.Count) selIndex = inst.selectedIndex;
            int tracked = inst.selectedFilter != 0 ? inst.selectedFilter : inst.tryFindFilter;
            if (tracked != 0)
            {
                int found = filters.IndexOf(tracked);
                if (found >= 0) selIndex = found; // 否则保留 selIndex
            }

            // 复用 / 扩充图标 Image
            for (int i = 0; i < filters.Count; i++)
            {
                ItemProto proto = LDB.items.Select(filters[i]);
                Sprite icon = proto != null ? proto.iconSprite : null;

                Image img;
                if (i < icons.Count)
                {
                    img = icons[i];
                }
                else
                {
                    // Extra cells are cloned from the template image under the same parent and
                    // kept in the list for reuse on later rebuilds.
                    img = UnityEngine.Object.Instantiate<Image>(inst.iconImageProto, inst.iconImageProto.transform.parent);
                    icons.Add(img);
                }
                img.gameObject.SetActive(true);
                img.enabled = proto != null; // id=0（无筛选）那格不显示图标
                img.sprite = icon;
                // Cells form a grid three wide with a 50 px pitch. Index 4 lands at column 1, row
                // 1, which gives (63, -87).
                img.rectTransform.anchoredPosition = new Vector2(i % 3 * 50 + 13, i / 3 * -50 - 37);
            }
            // Images left over from a larger earlier candidate set are hidden, not destroyed.
            for (int j = filters.Count; j < icons.Count; j++)
            {
                icons[j].gameObject.SetActive(false);
            }

            inst.filterGroup.SetActive(filters.Count > 1);

            int cols = filters.Count > 3 ? 3 : filters.Count;
            int rows = (filters.Count - 1) / 3 + 1;
            // Three filters give 3 columns and 1 row, so the size is (166, 124). Four filters give
            // 3 columns and 2 rows, so the size is (166, 174).
            inst.filterTrans.sizeDelta = new Vector2(50 * cols + 16, 50 * rows + 74);

            inst.selectedIndex = selIndex;
            // The filter is read from the rebuilt list, so the fallback index 0 selects "no
            // filter" (0).
            inst.selectedFilter = filters[selIndex];
        }
    }
}
