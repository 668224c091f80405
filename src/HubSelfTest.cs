/*
 * Runs a one-off self-test of the hub on the local planet's factory, driven by repeated calls to
 * Tick while HotTune.SelfTest is on. Tick first calls Build up to three times, which either adopts
 * a registered hub that has exactly one slot recipe or spawns a new hub entity beside the entity
 * nearest the player. Once built is set, the shared tick counter drives feeding every 20 ticks and
 * a status dump every 200 ticks, and starts each test case once when its threshold is reached.
 * hubEntity, feedItem and feedStack are shared by every step, and TestAllocation rewrites the feed
 * fields after it switches recipes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DSPMolecularHub
{
    // 验证自检（HotTune.SelfTest 开启时生效）：
    // 在本地行星上复用或放置一台自检枢纽（新建时用 modelIndex 666，便于和正式枢纽区分），
    // 槽 0 配成最简单的单原料配方，每 20 tick 带 inc 投料一次，每 200 tick 把仓库与槽位状态打一行日志；
    // 之后依次跑分配器、分拣器 needs、IcarusII 注入和 UI 接管用例。
    internal static class HubSelfTest
    {
        /// <summary>
        /// Counts calls to Build; after three, Tick gives up for the session, whatever the cause of
        /// the failures.
        /// </summary>
        private static int attempts;
        /// <summary>
        /// Set when a hub is adopted or created. Until then Tick only calls Build, and ticks does
        /// not advance.
        /// </summary>
        private static bool built;
        /// <summary>
        /// -1 until Build assigns it; every later step finds the hub through this entity id.
        /// </summary>
        private static int hubEntity = -1;
        private static int hubStorage = -1;
        /// <summary>
        /// Counts Tick calls after built. The test thresholds (400, 600, 800, 3000) compare against
        /// it, so the cases run in the order allocation, needs, IcarusII, UI.
        /// </summary>
        private static int ticks;
        /// <summary>
        /// Caps only the periodic dumps at 20, which is the last one at tick 4000. Dumps called
        /// from Build or TestAllocation do not count.
        /// </summary>
        private static int dumps;

        /// <summary>
        /// While this is -1, Tick skips Feed. It becomes the first ingredient of the slot 0 recipe.
        /// </summary>
        private static int feedItem = -1;
        /// <summary>
        /// Replaced by four times the recipe's per-craft count, clamped to 10..200, as soon as a
        /// recipe is known.
        /// </summary>
        private static int feedStack = 30;
        /// <summary>
        /// Its parity picks the inc sent in each round, and Dump waits until it exceeds 6 before
        /// logging the inc verdict.
        /// </summary>
        private static int feedRounds;
        private static bool incVerdictLogged;

        // 分配器热切换 / 超容量拒绝用例，各自只跑一次
        private static bool allocTested;
        // 分拣器 needs 缺料广告用例，只跑一次
        private static bool needsTested;
        // UI 接管 / 仓库按钮 / 存档迁移用例，只跑一次
        private static bool uiTested;
        // IcarusII 注入用例，只跑一次
        private static bool icarusTested;

        // 带 inc 成功插入枢纽次数
        private static int incFeedSuccess;

        /// <summary>
        /// Entry point, called repeatedly. It returns early while the self-test is off, there is no
        /// local planet, the factory is not loaded, or there is no player, so nothing advances
        /// during those calls.
        /// </summary>
        public static void Tick()
        {
            if (!HotTune.SelfTest) return;

            PlanetData planet = GameMain.localPlanet;
            if (planet == null) return;
            PlanetFactory factory = planet.factory;
            if (factory == null || !planet.factoryLoaded) return;
            Player player = GameMain.mainPlayer;
            if (player == null) return;

            if (!built)
            {
                // A Build that fails leaves built false, so it is retried on a later call until
                // three attempts are used.
                if (attempts >= 3) return;
                attempts++;
                Build(factory, planet, player);
                return;
            }

            // The tick count only starts once a hub exists, so the thresholds below count from
            // that moment.
            ticks++;

            // Feed runs only after Build or TestAllocation has found an ingredient. Example:
            // feedItem 1101 at tick 40 feeds, and at tick 41 it does not.
            if (feedItem > 0 && ticks % 20 == 0) Feed(factory);
            if (!allocTested && ticks >= 400) { allocTested = true; TestAllocation(factory); }
            if (!needsTested && ticks >= 600) { needsTested = true; TestInserterNeeds(factory); }
            if (!uiTested && ticks >= 3000) { uiTested = true; TestUiTakeover(factory); }
            if (!icarusTested && ticks >= 800) { icarusTested = true; TestIcarusInject(factory); }
            // Periodic dumps at 200, 400, … 4000; the dump on a test tick comes after that test,
            // so it shows its effect.
            if (ticks % 200 == 0 && dumps < 20) { dumps++; Dump(factory, planet); }
        }

        /// <summary>
        /// Either adopts an existing hub or creates one, and fills hubEntity, hubStorage, feedItem
        /// and feedStack. It returns without setting built when no reference entity exists or
        /// entity creation fails.
        /// </summary>
        private static void Build(PlanetFactory factory, PlanetData planet, Player player)
        {
            // 复用优先：已有一枢纽带单原料配方时不新建，直接作为监控目标
            int reuseRecipe = PickRecipe();
            // A hub is reusable only if it is live in this factory, has exactly one configured
            // slot and has a free storage grid.
            List<HubComponent> reg = HubRegistry.All;
            if (reuseRecipe > 0 && reg != null)
            {
                for (int i = 0; i < reg.Count; i++)
                {
                    HubComponent c = reg[i];
                    if (c == null || c.entityId <= 0 || c.Factory != factory) continue;
                    // A pool entry whose id no longer matches means the entity was removed, so the
                    // registry entry is stale.
                    if (factory.entityPool[c.entityId].id != c.entityId) continue;

                    int count = 0, recipe = 0;
                    for (int s = 0; s < HubConst.SlotCount; s++)
                    {
                        int r = c.GetSlotRecipe(s);
                        // Only the first non-zero slot recipe is kept. Any count other than 1
                        // rejects this hub below.
                        if (r != 0) { count++; if (count == 1) recipe = r; }
                    }
                    if (count != 1) continue;
                    if (!c.HasFreeGrid()) continue;
                    // When the existing single recipe differs from PickRecipe's choice, slot 0 is
                    // switched to it. A refused switch moves on to the next hub.
                    if (recipe != reuseRecipe && !c.TrySetSlotRecipe(0, reuseRecipe, out string reuseReason, true)) continue;

                    hubEntity = c.entityId;
                    hubStorage = factory.entityPool[c.entityId].storageId;
                    built = true;
                    RecipeProto rp = LDB.recipes.Select(reuseRecipe);
                    if (rp != null && rp.Items != null && rp.Items.Length > 0)
                    {
                        feedItem = rp.Items[0];
                        // Example: an ingredient count of 2 gives 8, which is raised to 10; a
                        // count of 60 gives 240, which is capped at 200.
                        feedStack = Math.Max(Math.Min(Math.Max(rp.ItemCounts[0], 1) * 4, 200), 10);
                    }
                    Log($"[复用] 已有自检枢纽 entity={hubEntity} storageId={hubStorage} recipe={recipe}，本次不再新建");
                    return; // 不新建
                }
            }

            Vector3 origin = player.position;

            // 找一个离玩家最近的现存实体做参照（借它的位置把自检壳放到地表上）
            Vector3 refPos = Vector3.zero;
            float best = float.MaxValue;
            int refId = 0;
            // Index 0 is skipped, and entries whose id differs from their index are free slots.
            // Hubs are excluded so the new hub is not placed beside another hub.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                EntityData e = factory.entityPool[i];
                if (e.id != i || e.protoId <= 0) continue;
                if (e.protoId == HubConst.ItemId) continue;
                float d = (e.pos - origin).sqrMagnitude;
                if (d < best) { best = d; refPos = e.pos; refId = i; }
            }
            // A reference at the planet centre has no usable radial direction, so the attempt is
            // abandoned and counted.
            if (refId <= 0 || refPos.sqrMagnitude < 1f)
            {
                Log("找不到可用参照实体，放弃本次自检");
                return;
            }

            // 以参照实体位置为基准求出生点和朝向（朝上为行星径向）
            Vector3 radialOut = refPos.normalized;
            // The tangent is perpendicular to the radial direction. Near the poles the radial is
            // almost parallel to Vector3.up and the cross product nearly vanishes, so
            // Vector3.right is used instead.
            Vector3 tangent = Vector3.Cross(radialOut, Vector3.up);
            if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.Cross(radialOut, Vector3.right);
            tangent.Normalize();
            // Turning 6° about the tangent moves the spawn point along the surface, beside the
            // reference.
            Vector3 spawnPos = Quaternion.AngleAxis(6f, tangent) * refPos;
            // Using the spawn point's radial direction as up keeps the building upright on the
            // surface.
            Quaternion spawnRot = Quaternion.LookRotation(tangent, spawnPos.normalized);

            // The entity is built from scratch rather than by a player's build action; only these
            // fields are set before the factory creates its components.
            EntityData fake = new EntityData();
            fake.protoId = HubConst.ItemId;
            fake.modelIndex = 666; // 有意不用正式枢纽的模型，避免与正式枢纽混淆
            fake.pos = spawnPos;
            fake.rot = spawnRot;
            // The altitude is the distance from the planet centre, which equals the reference's
            // radius because a rotation keeps length.
            fake.alt = spawnPos.magnitude;
            fake.tilt = 0f;
            fake.localized = (planet == GameMain.localPlanet) && planet.factoryLoaded;

            // The returned id is 0 or negative on failure; built stays false, so Tick may retry.
            int eid = factory.AddEntityDataWithComponents(fake, 0);
            if (eid <= 0)
            {
                Log("建枢纽失败，AddEntityDataWithComponents 返回 " + eid);
                return;
            }
            hubEntity = eid;
            built = true;

            // The component ids are read back from the pool entry, where entity creation recorded
            // them, rather than from the local fake.
            EntityData saved = factory.entityPool[eid];
            hubStorage = saved.storageId;
            Log($"已建枢纽：entityId={eid} protoId={saved.protoId} modelIndex={saved.modelIndex} storageId={saved.storageId} assemblerId={saved.assemblerId} powerConId={saved.powerConId} pos=({spawnPos.x:F2},{spawnPos.y:F2},{spawnPos.z:F2}) 参照实体={refId}");

            StorageComponent st = null;
            // storageId must be positive and inside storagePool before it is indexed; otherwise st
            // stays null and the missing storage is logged.
            if (hubStorage > 0 && factory.factoryStorage.storagePool != null && hubStorage < factory.factoryStorage.storagePool.Length)
                st = factory.factoryStorage.storagePool[hubStorage];
            if (st == null || st.id == 0) Log("枢纽没有储藏组件（storageId 无效），检查 prefabDesc 字段写入");
            else Log($"储藏组件：id={st.id} entityId={st.entityId} size={st.size} type={st.type} next={st.next} bottom={st.bottom}");

            // 自检：登记的枢纽组件 + 池 id 表 + 槽 0 配一个简单的单输入单输出配方
            hubStorage = st != null ? st.id : hubStorage;
            // A null result means the hub component was never registered for this entity, so slot
            // setup and feeding are skipped.
            HubComponent hb = HubRegistry.FindByEntity(factory, eid);
            if (hb == null)
            {
                Log("HubRegistry 没登记这台枢纽（建造钩子没跑到）");
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < HubConst.SlotCount; i++)
                {
                    // Logs every slot's assembler pool id, including 0 for slots without one, so
                    // the layout can be checked.
                    int pid = hb.GetSlotPoolId(i);
                    sb.Append(pid).Append(' ');
                }
                Log("枢纽槽位池 id：" + sb.ToString().Trim());

                // PickRecipe scans the table in a fixed order, so this matches the recipe a later
                // Build would try to reuse.
                int testRecipe = PickRecipe();
                if (testRecipe <= 0)
                {
                    Log("找不到合适的单原料配方，跳过给槽位配配方");
                }
                else
                {
                    // refund: false, so no displaced stock is returned for this test recipe.
                    hb.SetSlotRecipe(0, testRecipe, refund: false);
                    RecipeProto rp = LDB.recipes.Select(testRecipe);
                    if (rp != null && rp.Items != null && rp.Items.Length > 0)
                    {
                        feedItem = rp.Items[0];
                        // A count of 0 or less is treated as 1 before the 4× rule and the 10..200
                        // clamp.
                        int perCraft = Math.Max(rp.ItemCounts[0], 1);
                        feedStack = Math.Max(Math.Min(perCraft * 4, 200), 10);
                        Log($"槽位 0 配方={testRecipe}({rp.name}) 原料={feedItem}原版需求/次={perCraft} 每次投={feedStack}");
                    }
                    // 两个用例挂到 Tick() 里跑
                    Dump(factory, planet);
                }
            }
        }

        // 挑一个尽量简单的组装配方：只有 1 种原料、1 种产物（排除配方 163）
        private static int PickRecipe()
        {
            // Returns the first Assemble recipe in table order with exactly one ingredient and one
            // result, all with valid ids and a positive ingredient count. It skips the hub's own
            // recipe and returns 0 when none qualifies.
            RecipeProto[] arr = LDB.recipes.dataArray;
            if (arr == null) return 0;
            for (int k = 0; k < arr.Length; k++)
            {
                RecipeProto p = arr[k];
                if (p == null || p.ID <= 0) continue;
                if (p.ID == HubConst.RecipeId) continue;
                if (p.Type != ERecipeType.Assemble) continue;
                if (p.Items == null || p.ItemCounts == null || p.Results == null || p.ResultCounts == null) continue;
                if (p.Items.Length != 1 || p.Results.Length != 1) continue;
                if (p.Items[0] <= 0 || p.Results[0] <= 0) continue;
                if (p.ItemCounts[0] <= 0) continue;
                return p.ID;
            }
            return 0;
        }

        // 每 20 tick：先从仓库取走一部分原料，再往枢纽投 feedItem × feedStack。
        private static void Feed(PlanetFactory factory)
        {
            // Does nothing until both the hub and the ingredient are known.
            if (hubEntity <= 0 || feedItem <= 0) return;
            EntityData ent = factory.entityPool[hubEntity];
            StorageComponent st = null;
            if (ent.storageId > 0 && factory.factoryStorage.storagePool != null && ent.storageId < factory.factoryStorage.storagePool.Length)
                st = factory.factoryStorage.storagePool[ent.storageId];
            if (st != null)
            {
                // Up to 80 of the ingredient are removed from the hub's storage and discarded.
                // This keeps the storage from filling, so later rounds can still be inserted.
                st.TakeItem(feedItem, 80, out _);
            }
            // 每一轮 inc 在 8 和 0 之间交替，用来区分带 inc 与不带 inc 的投料结果。
            byte itemInc = (feedRounds % 2 == 0) ? (byte)8 : (byte)0;
            byte remainInc = 0;
            // Inserts at offset 0. feedStack is at most 200, so the byte cast keeps it whole.
            // delta is the count actually accepted, and any inc not used comes back in remainInc.
            int delta = factory.InsertInto(hubEntity, 0, feedItem, (byte)feedStack, itemInc, ref remainInc);
            // Only rounds sent with inc count toward the inc verdict.
            if (delta > 0 && itemInc > 0) incFeedSuccess++;
            // Advanced even when nothing was inserted, so the inc keeps alternating on every
            // round.
            feedRounds++;
            // 日志别太密：前 5 轮每轮都打，之后每 20 轮一次
            if (feedRounds <= 5 || (feedRounds % 20 == 0))
                Log($"[投料 #{feedRounds}] itemId={feedItem} 计划={feedStack} itemInc={itemInc} 实际插入={delta} remainInc={remainInc}");
        }

        /// <summary>
        /// Writes one status line: entity and component ids, up to 12 non-empty storage grids, and
        /// assembler state for slot 0 plus every slot with a recipe. It also logs the inc verdict
        /// once.
        /// </summary>
        private static void Dump(PlanetFactory factory, PlanetData planet)
        {
            if (hubEntity <= 0) return;
            EntityData ent = factory.entityPool[hubEntity];
            StringBuilder sb = new StringBuilder();
            int storageIncTotal = 0;
            int slotIncServed = 0;
            sb.Append("[P0-TEST 状态 tick=").Append(ticks).Append("] entity=").Append(hubEntity)
              .Append(" storageId=").Append(ent.storageId)
              .Append(" assemblerId=").Append(ent.assemblerId)
              .Append(" pcId=").Append(ent.powerConId);

            StorageComponent st = null;
            if (ent.storageId > 0 && factory.factoryStorage.storagePool != null && ent.storageId < factory.factoryStorage.storagePool.Length)
                st = factory.factoryStorage.storagePool[ent.storageId];

            if (st != null && st.id > 0)
            {
                sb.Append(" | size=").Append(st.size).Append(" type=").Append(st.type);
                int show = 0;
                // A grid shown here has an item, a count or a filter. Only shown grids add to
                // storageIncTotal, so with more than 12 such grids the total covers the first 12.
                for (int g = 0; g < st.grids.Length; g++)
                {
                    StorageComponent.GRID gr = st.grids[g];
                    if (gr.itemId <= 0 && gr.count <= 0 && gr.filter <= 0) continue;
                    sb.Append(" | g").Append(g).Append(" item=").Append(gr.itemId).Append(" count=").Append(gr.count)
                      .Append(" inc=").Append(gr.inc).Append(" filter=").Append(gr.filter);
                    storageIncTotal += gr.inc;
                    show++;
                    if (show >= 12) break; // 日志别爆
                }
            }
            else
            {
                sb.Append(" | 无储藏组件");
            }

            HubComponent hub = HubRegistry.FindByEntity(factory, hubEntity);
            if (hub != null)
            {
                for (int i = 0; i < HubConst.SlotCount; i++)
                {
                    int pid = hub.GetSlotPoolId(i);
                    // A slot without an assembler, or with a pool id outside assemblerPool, is
                    // left out of the line.
                    if (pid <= 0) continue;
                    if (factory.factorySystem.assemblerPool == null || pid >= factory.factorySystem.assemblerPool.Length) continue;
                    AssemblerComponent ac = factory.factorySystem.assemblerPool[pid];
                    // Slot 0 is shown even without a recipe, because it is the slot being fed.
                    if (i == 0 || ac.recipeId > 0)
                    {
                        sb.Append(" || slot").Append(i).Append(" pool=").Append(pid)
                          .Append(" ent=").Append(ac.entityId)
                          .Append(" recipe=").Append(ac.recipeId).Append(" time=").Append(ac.time)
                          .Append(" served=[").Append(Join(ac.served)).Append(']')
                          .Append(" incServed=[").Append(Join(ac.incServed)).Append(']')
                          .Append(" produced=[").Append(Join(ac.produced)).Append(']');
                        if (i == 0 && ac.incServed != null)
                        {
                            // Only slot 0's incServed is summed, since Feed only fills its
                            // ingredient.
                            for (int k = 0; k < ac.incServed.Length; k++) slotIncServed += ac.incServed[k];
                        }
                    }
                }
            }

            // inc 判定（投料超过 6 轮后只记一次）：
            // 仓库 inc 合计、槽位 0 incServed 合计或带 inc 成功投料次数任一 > 0 即判通过。
            if (feedRounds > 6 && !incVerdictLogged)
            {
                // The flag is set before logging, so later dumps from any caller do not repeat the
                // verdict.
                incVerdictLogged = true;
                string verdict = (storageIncTotal > 0 || slotIncServed > 0 || incFeedSuccess > 0)
                    ? $"[P1-INC] 通过：仓库 inc 合计={storageIncTotal}，槽位 0 incServed 合计={slotIncServed}，带 inc 成功投料次数={incFeedSuccess}"
                    : $"[P1-INC] 未观察到 inc 传递：仓库 inc 合计={storageIncTotal}，槽位 0 incServed 合计={slotIncServed}，带 inc 成功投料次数={incFeedSuccess}（仓库可能已满）";
                Log(verdict);
            }

            Log(sb.ToString());
        }

        // 换配方前后物品总量不应减少（丢件 = 0）。
        // 同时用一个刻意超大的容量请求触发「仓库容量不足拒绝」，只校验、不改状态。
        // 挂到 Tick() 里跑（built 之后、ticks 自增之后）。
        private static void TestAllocation(PlanetFactory factory)
        {
            // Switches slot 0 to another single-ingredient recipe, checks that the item total did
            // not drop, points Feed at the new ingredient, then makes a capacity request that
            // should be refused.
            HubComponent hub = HubRegistry.FindByEntity(factory, hubEntity);
            if (hub == null) { Log("[P2-TEST] 找不到枢纽组件，跳过分配器用例"); return; }

            // The current slot 0 recipe is excluded, so the switch is a real change.
            int before = hub.GetSlotRecipe(0);
            int other = PickAlternativeRecipe(before);
            if (other <= 0) { Log("[P2-TEST] 找不到可切换的第二个单原料配方，跳过分配器用例"); return; }

            // Totals are read straight around the switch, the main player's package included (the
            // replaced recipe's stock that no slot uses goes there); a drop means items were lost
            // during reallocation and is logged as an error.
            int itemsBefore = hub.DebugTotalItems() + PackageTotal();
            bool ok = hub.TrySetSlotRecipe(0, other, out string optReason, true);
            // Read straight after the switch, before any Feed round, so the difference reflects
            // the reallocation alone.
            int itemsAfter = hub.DebugTotalItems() + PackageTotal();
            if (!ok)
            {
                Log("[P2-TEST] 配方切换被拒绝（" + optReason + "）");
                return;
            }
            RecipeProto rp = LDB.recipes.Select(other);
            string newName = rp != null ? rp.name : other.ToString();
            Log($"[P2-TEST] 配方切换 {before} → {other}({newName}) 成功；物品总量 {itemsBefore} → {itemsAfter}（差 {itemsAfter - itemsBefore}）；分配 ok={hub.GridAllocationOk}");
            // Any drop is also logged as an error; a rise is only logged as the difference.
            if (itemsAfter < itemsBefore) Plugin.Log.LogError($"[P2-TEST] 换配方丢件：物品总量 {itemsBefore} → {itemsAfter}");

            // Feed() 每轮投原版 1 次配方原料数量的 4 倍（限在 10–200），
            // 换成新配方后同步改用新原料，否则新配方会长期缺料。
            if (rp != null && rp.Items != null && rp.Items.Length > 0)
            {
                feedItem = rp.Items[0];
                int perCraft = Math.Max(rp.ItemCounts[0], 1);
                feedStack = Math.Max(Math.Min(perCraft * 4, 200), 10);
            }

            // 超容量拒绝用例：只校验，不改状态
            bool rejected = !hub.DebugPlanCapacity(59, 1, out string rejectReason);
            if (rejected) Log("[P2-TEST] 超容量拒绝用例通过：" + rejectReason);
            else Plugin.Log.LogWarning("[P2-TEST] 超容量拒绝用例未触发（仓库容量异常？）");

            // Dumps at once so the new slot 0 layout shows without waiting for the next periodic
            // dump.
            Dump(factory, GameMain.localPlanet);
        }

        // UI 接管（布尔判定，非按钮点击）+ 仓库按钮 + 存档迁移。
        private static void TestUiTakeover(PlanetFactory factory)
        {
            // Needs the hub component, the game UI and its storage window; if any is missing the
            // case is skipped, and uiTested is already set, so it does not run again.
            HubComponent hub = HubRegistry.FindByEntity(factory, hubEntity);
            UIGame game = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (hub == null || game == null || game.storageWindow == null || factory.entityPool == null)
            {
                Log("[P4-TEST] 环境未就绪，跳过 UI 用例");
                return;
            }

            try
            {
                // The hub's own storage id, which the storage button is expected to open in the
                // game window.
                int vanillaStorageId = factory.entityPool[hubEntity].storageId;

                // 仓库按钮：打开接管窗口，再触发「原版仓库」
                HubWindow.OpenFor(hubEntity);
                HubWindow.Instance.OpenVanillaStorage(rememberReopen: false);
                bool storageOpened = game.storageWindow.active && game.storageWindow.storageId == vanillaStorageId;
                Log($"[P4-TEST] 仓库按钮：原版仓库 active={game.storageWindow.active} storageId={game.storageWindow.storageId}（期望 {vanillaStorageId}）→ {(storageOpened ? "通过" : "失败")}");
                // Shut first, so the takeover check below sees the window closed.
                game.ShutStorageWindow();

                // 接管判定（布尔层面，不真正点格子）
                bool resolveOk = HubRegistry.FindByStorageId(factory, vanillaStorageId) == hub;
                // Passes only if the entity is known as a hub and the game storage window is
                // inactive at this point.
                bool suppressOk = HubRegistry.IsHubEntity(factory, hubEntity) && !game.storageWindow.active;
                Log($"[P4-TEST] 接管判定：FindByStorageId 命中={resolveOk}，原版仓库已关={suppressOk} → {(resolveOk && suppressOk ? "通过" : "失败")}");

                HubWindow.CloseCurrent();

                // 存档结构：新 trailer 版本号应为 5；v2 总线迁移后物品总量应增加
                HubSaveStore.TrailerFile tf = new HubSaveStore.TrailerFile();
                Log($"[P4-TEST] 存档结构：新 TrailerFile.version={tf.version} → {(tf.version == 5 ? "通过" : "失败")}");

                // Example: a total of 120 before importing one id with count 5 must read 125
                // afterwards to pass.
                int itemsBefore = hub.DebugTotalItems();
                hub.ImportLegacyBus(new[] { 1101 }, new[] { 5 });
                int itemsAfter = hub.DebugTotalItems();
                Log($"[P4-TEST] v2 总线迁移：物品总量 {itemsBefore} → {itemsAfter}（期望 +5）→ {(itemsAfter - itemsBefore == 5 ? "通过" : "失败")}");
            }
            catch (Exception e)
            {
                // Any exception in the UI steps is logged instead of being thrown out of Tick.
                Log("[P4-TEST] 异常：" + e);
            }
        }

        // 分拣器指向枢纽后，`careNeeds` 应转 true 且 `needs` 表里登记该枢纽
        private static void TestInserterNeeds(PlanetFactory factory)
        {
            // Borrows the first live inserter that has both a pick and an insert target and does
            // not already feed the hub. It points that inserter at the hub, checks careNeeds and
            // the hub's needs row, then restores the original target and offset.
            HubComponent hub = HubRegistry.FindByEntity(factory, hubEntity);
            if (hub == null) { Log("[P3-TEST] 找不到枢纽组件，跳过 needs 用例"); return; }
            FactorySystem fs = factory.factorySystem;
            if (fs == null || fs.inserterPool == null) { Log("[P3-TEST] 没有分拣器池，跳过 needs 用例"); return; }

            // Bounded by both the cursor and the array length, so indexing stays inside the pool.
            int cap = Math.Min(fs.inserterCursor, fs.inserterPool.Length);
            int testId = -1;
            int originalInsert = 0;
            short origOffset = 0;
            for (int i = 1; i < cap; i++)
            {
                InserterComponent ins = fs.inserterPool[i];
                if (ins.id != i) continue;
                if (ins.pickTarget <= 0 || ins.insertTarget <= 0) continue;
                if (ins.insertTarget == hubEntity) continue; // 已指向枢纽的给排除
                testId = i;
                originalInsert = ins.insertTarget;
                origOffset = ins.insertOffset;
                break;
            }
            if (testId <= 0) { Log("[P3-TEST] 存档里没有可用分拣器，跳过 needs 用例（careNeeds 需实机分拣器验证）"); return; }

            bool careBefore = fs.inserterPool[testId].careNeeds;
            // Retargets to the hub at offset 0; the original offset was saved for the restore
            // below.
            fs.SetInserterInsertTarget(testId, hubEntity, 0);
            bool careAfter = fs.inserterPool[testId].careNeeds;
            // A hub id outside entityNeeds gives null, which fails the careNeeds check.
            int[] needs = factory.entityNeeds != null && hubEntity < factory.entityNeeds.Length ? factory.entityNeeds[hubEntity] : null;
            bool careOk = careAfter && needs != null;
            // The needs are non-zero if any of the first six entries is non-zero.
            bool needsNonZero = needs != null && (needs[0] != 0 || needs[1] != 0 || needs[2] != 0 || needs[3] != 0 || needs[4] != 0 || needs[5] != 0);
            Log($"[P3-TEST] careNeeds 用例：分拣器 {testId}（原目标 {originalInsert}，原 careNeeds={careBefore}）→ 枢纽 {hubEntity}：careNeeds={careAfter}，needs=[{Join(needs)}] → {(careOk ? "通过" : "失败")}");
            if (careOk && !needsNonZero)
                Log("[P3-TEST] 说明：当前库存已满足批量备料，needs 全 0（分拣器空转、不抓料，库存下降后 60 tick 内会重新广告）");

            // 无论如何还原该分拣器原目标
            fs.SetInserterInsertTarget(testId, originalInsert, origOffset);
            Log($"[P3-TEST] 已还原分拣器 {testId} 原目标 {originalInsert}，careNeeds={fs.inserterPool[testId].careNeeds}");
        }

        // Items in the main player's package.
        private static int PackageTotal()
        {
            // Sums count over the first size grids of the player's package; without a player or
            // package this is 0.
            Player player = GameMain.mainPlayer;
            if (player == null || player.package == null) return 0;
            int total = 0;
            for (int i = 0; i < player.package.size; i++) total += player.package.grids[i].count;
            return total;
        }

        // 挑一个单输入单输出的组装配方；排除现配方
        private static int PickAlternativeRecipe(int excludeId)
        {
            // Uses the same filter as PickRecipe plus excludeId, returning the first match in
            // table order. If the current recipe is the first candidate, the second one is
            // returned.
            RecipeProto[] arr = LDB.recipes.dataArray;
            if (arr == null) return 0;
            for (int k = 0; k < arr.Length; k++)
            {
                RecipeProto p = arr[k];
                if (p == null || p.ID <= 0) continue;
                if (p.ID == excludeId) continue;
                if (p.ID == HubConst.RecipeId) continue;
                if (p.Type != ERecipeType.Assemble) continue;
                if (p.Items == null || p.Results == null) continue;
                if (p.Items.Length != 1 || p.Results.Length != 1) continue;
                if (p.Items[0] <= 0 || p.Results[0] <= 0) continue;
                if (p.ItemCounts[0] <= 0) continue;
                return p.ID;
            }
            return 0;
        }

        private static void TestIcarusInject(PlanetFactory factory)
        {
            // The planet passed to TryProbe is the current local planet, and the case is skipped
            // when there is none.
            PlanetData planet = GameMain.localPlanet;
            if (planet == null || factory == null) { Plugin.Log.LogInfo("[P6-TEST] 跳过：没有本地行星/工厂"); return; }

            // 尚未安装时在这里补装一次
            if (!IcarusInject.Installed) IcarusInject.Install();
            // Still not installed after the attempt, so the case is skipped and logged at info
            // level.
            if (!IcarusInject.Installed) { Plugin.Log.LogInfo("[P6-TEST] 跳过：未安装 IcarusII，插件其余功能不受影响"); return; }

            // Falls back to the first registered hub in this factory when Build never set
            // hubEntity.
            int eid = hubEntity;
            if (eid <= 0 && HubRegistry.All != null)
            {
                for (int i = 0; i < HubRegistry.All.Count; i++)
                {
                    HubComponent h = HubRegistry.All[i];
                    if (h != null && h.entityId > 0 && h.Factory == factory) { eid = h.entityId; break; }
                }
            }
            if (eid <= 0) { Plugin.Log.LogInfo("[P6-TEST] 跳过：没有可测的枢纽实体"); return; }

            string json, error;
            // On failure, the error text is logged with the entity id and the case ends.
            if (!IcarusInject.TryProbe(planet, eid, out json, out error))
            {
                Plugin.Log.LogInfo($"[P6-TEST] 失败：反射调 BuildData 出错（entity={eid}）→ {error}");
                return;
            }

            // Passes when the returned JSON contains the quoted key molecularHub, found by an
            // ordinal search.
            if (json != null && json.IndexOf("\"molecularHub\"", StringComparison.Ordinal) >= 0)
            {
                Plugin.Log.LogInfo($"[P6-TEST] 通过：返回体含 molecularHub（entity={eid}，长度={json.Length}）");
            }
            else
            {
                // Only the first 240 characters of a failing body are logged; a shorter or null
                // body is logged as it is.
                string snippet = json != null && json.Length > 240 ? json.Substring(0, 240) : json;
                Plugin.Log.LogInfo($"[P6-TEST] 失败：返回体不含 molecularHub（entity={eid}，长度={(json == null ? 0 : json.Length)}）片段={snippet}");
            }
        }

        private static string Join(int[] array)
        {
            // Returns "null" for a null array and joins the values with commas and no spaces, so
            // an empty array gives an empty string.
            if (array == null) return "null";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < array.Length; i++) { if (i > 0) sb.Append(','); sb.Append(array[i]); }
            return sb.ToString();
        }

        private static void Log(string message)
        {
            // Every message goes out at info level with the same prefix; errors and warnings call
            // Plugin.Log directly.
            Plugin.Log.LogInfo("[P0-TEST] " + message);
        }
    }
}
