using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SwiftPickup
{
    /// <summary>
    /// SwiftPickup: автоподбор предметов в заданном радиусе с магнитным притяжением.
    /// Одна клавиша (F8, в конфиге) включает/выключает автоподбор без перезапуска игры.
    /// При подборе количество умножается на множитель из конфига; одинаковые предметы рядом склеиваются в стак.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class SwiftPickupPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "user.swiftpickup";
        public const string PluginName = "SwiftPickup";
        public const string PluginVersion = "1.3.3";

        // ----- config -----
        private static ConfigEntry<bool> _modEnabled;
        private static ConfigEntry<float> _pickupRange;
        private static ConfigEntry<float> _scanInterval;
        private static ConfigEntry<int> _maxPickupsPerScan;
        private static ConfigEntry<float> _magnetSpeed;
        private static ConfigEntry<bool> _skipPickupEffects;
        private static ConfigEntry<bool> _showPickupMessages;
        private static ConfigEntry<string> _ignoreList;
        private static ConfigEntry<KeyboardShortcut> _toggleKey;
        private static ConfigEntry<int> _lootMultiplier;
        private static ConfigEntry<bool> _mergeDrops;
        private static ConfigEntry<float> _mergeRadius;
        private static ConfigEntry<int> _mergeMinCount;
        private static ConfigEntry<int> _maxMergesPerScan;

        // ----- reflection caches -----
        private static ManualLogSource _log;
        private static FieldInfo _maskField;        // Player.m_autoPickupMask (int)
        private static MethodInfo _itemDropSave;    // ItemDrop.Save() private
        private static FieldInfo _humanoidInventory; // Humanoid.m_inventory private

        private static readonly Collider[] Buffer = new Collider[256]; // static: всё выполняется в главном потоке
        private static bool _bufferWarned;
        private static HashSet<string> _ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Candidate> Candidates = new List<Candidate>(64);
        private static readonly List<ItemDrop> MagnetItems = new List<ItemDrop>(32);
        private static readonly Dictionary<string, List<ItemDrop>> Groups = new Dictionary<string, List<ItemDrop>>(32); // static: обнуляется в начале каждого скана
        private static float _nextScan;
        private static bool _handMultiplyPending;
        private static int _handMultiplyTarget;
        private static ItemDrop.ItemData _handMultiplyItem;
        private static int _handMultiplyOriginal;
        private static FieldInfo _znetInstances; // ZNetScene.m_instances (disconnect teardown guard)

        private struct Candidate
        {
            public ItemDrop Drop;
            public float Distance;
        }

        private void Awake()
        {
            _log = Logger;
            _modEnabled = Config.Bind("General", "Enabled", true, "Включён ли автоподбор при старте. Клавиша ниже переключает только подбор; множитель и кучки настраиваются отдельно.");
            _pickupRange = Config.Bind("General", "PickupRange", 3.5f, "Радиус автоподбора в метрах (игровых юнитах). Ваниль ~2.");
            _scanInterval = Config.Bind("General", "ScanIntervalSeconds", 0.15f, "Как часто (сек) сканировать окружение на предметы. Больше значение = меньше нагрузки.");
            _maxPickupsPerScan = Config.Bind("General", "MaxPickupsPerScan", 2, "Сколько предметов максимум подбирать за один скан (распределяет нагрузку по кадрам). 0 = без ограничения.");
            _magnetSpeed = Config.Bind("General", "MagnetSpeed", 15f, "Скорость магнитного притяжения предметов к игроку (как в ванили, 15).");
            _skipPickupEffects = Config.Bind("Performance", "SkipPickupEffects", true, "Не создавать частицы/эффекты при подборе. Главная экономия кадров при массовом подборе.");
            _showPickupMessages = Config.Bind("Performance", "ShowPickupMessages", true, "Показывать всплывающие сообщения '+Древесина xN'. Очень дёшево, но можно отключить.");
            _lootMultiplier = Config.Bind("Loot", "LootMultiplier", 5, "Во сколько раз умножать количество предметов при подборе (авто и ручной). На земле лежит ванильное число объектов — умножение происходит в момент подбора. 1 = без умножения.");
            _ignoreList = Config.Bind("General", "IgnoreItems", "", "Имена префабов предметов (через запятую), которые НЕ автоподбирать. Пример: Wood,Stone.");
            _toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Клавиша переключения автоподбора в игре.");
            _mergeDrops = Config.Bind("Merge", "MergeNearbyDrops", true, "Склеивать одинаковые предметы, лежащие рядом, в один стак (как при выбросе игроком). Резко снижает количество объектов на земле.");
            _mergeRadius = Config.Bind("Merge", "MergeRadius", 3.0f, "Радиус (м), внутри которого одинаковые предметы считаются 'лежащими рядом' и склеиваются.");
            _mergeMinCount = Config.Bind("Merge", "MergeMinCount", 2, "Минимум одинаковых предметов рядом, чтобы запустить склейку в кучку.");
            _maxMergesPerScan = Config.Bind("Merge", "MaxMergesPerScan", 2, "Максимум операций склейки за один скан (нагрузка распределяется по кадрам).");

            // These members are found by name, and each may be null. Then the mask falls back to
            // the layer, saves are skipped, hand pickup is not multiplied, and the scene guard
            // only swallows the exception.
            _maskField = AccessTools.Field(typeof(Player), "m_autoPickupMask");
            _itemDropSave = AccessTools.Method(typeof(ItemDrop), "Save"); // private, find by name
            _znetInstances = AccessTools.Field(typeof(ZNetScene), "m_instances"); // private, find by name
            _humanoidInventory = AccessTools.Field(typeof(Humanoid), "m_inventory");

            ParseIgnoreList();

            // Applies every nested patch class in this assembly.
            new Harmony(PluginGuid).PatchAll(typeof(SwiftPickupPlugin).Assembly);
            _log.LogInfo($"{PluginName} v{PluginVersion} загружен. Клавиша {_toggleKey.Value} переключает только автоподбор; множитель и кучки настроены в конфиге.");
        }

        private static void ParseIgnoreList()
        {
            // Entries are split on commas, trimmed, empties dropped, and matched
            // case-insensitively. Example: "Wood, stone," gives Wood and stone.
            _ignore = new HashSet<string>(
                (_ignoreList.Value ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsPickupEnabled()
        {
            return _modEnabled.Value;
        }

        /// <summary>
        /// Uses the player's pickup mask. A zero value, a missing field or a reflection error falls
        /// back to the "item" layer.
        /// </summary>
        private static int GetMask(Player player)
        {
            try
            {
                if (_maskField != null && _maskField.GetValue(player) is int m && m != 0)
                {
                    return m;
                }
            }
            catch { }
            return LayerMask.GetMask("item");
        }

        private static bool IsIgnored(ItemDrop.ItemData data)
        {
            if (_ignore.Count == 0 || data == null) return false;
            // A name is matched against both the prefab name and the shared item name.
            if (data.m_dropPrefab != null && _ignore.Contains(data.m_dropPrefab.name)) return true;
            if (data.m_shared != null && _ignore.Contains(data.m_shared.m_name)) return true;
            return false;
        }

        private static void HandleScan(Player player, float dt)
        {
            bool pickupEnabled = IsPickupEnabled();
            // With pickup off, only the merge radius is scanned. Example: pickup 3.5 and merge 3
            // give 3.5, while pickup off and merge 3 give 3. If both are off, nothing is scanned.
            float radius = pickupEnabled ? _pickupRange.Value : 0f;
            if (_mergeDrops.Value)
            {
                radius = Mathf.Max(radius, _mergeRadius.Value);
            }
            if (radius <= 0f)
            {
                return;
            }

            float time = Time.time;
            if (time < _nextScan)
            {
                return;
            }
            // Scans are throttled by game time. Frames between scans only move magnet items.
            _nextScan = time + _scanInterval.Value;

            // The same chest-height point is the magnet target, so distances in both places agree.
            Vector3 origin = player.transform.position + Vector3.up;
            int mask = GetMask(player);
            int count;
            try
            {
                count = Physics.OverlapSphereNonAlloc(origin, radius, Buffer, mask);
            }
            catch (Exception e)
            {
                _log.LogError($"OverlapSphere failed: {e}");
                return;
            }
            // OverlapSphereNonAlloc fills at most 256 entries, so a full buffer means colliders
            // may have been cut off. The warning is logged once per session.
            if (count >= Buffer.Length && !_bufferWarned)
            {
                _bufferWarned = true;
                _log.LogWarning("Буфер переполнен (256 коллайдеров), часть предметов не сканируется.");
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // Candidates and Groups are rebuilt every scan. MagnetItems persists across scans, and
            // the Contains check keeps it free of duplicates.
            Candidates.Clear();
            Groups.Clear();

            for (int i = 0; i < count; i++)
            {
                Collider col = Buffer[i];
                if (col == null) continue;
                Rigidbody body = col.attachedRigidbody;
                if (body == null) continue;

                ItemDrop drop = body.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    // FloatingTerrainDummy sits on the item; ItemDrop lives on its parent.
                    FloatingTerrainDummy dummy = body.GetComponent<FloatingTerrainDummy>();
                    if (dummy != null && dummy.m_parent != null)
                    {
                        drop = dummy.m_parent.gameObject.GetComponent<ItemDrop>();
                    }
                }
                if (drop == null) continue;
                if (!drop.m_autoPickup || drop.IsPiece()) continue;

                ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
                if (shared == null) continue;
                if (player.HaveUniqueKey(shared.m_name)) continue;
                if (IsIgnored(drop.m_itemData)) continue;

                ZNetView nz = drop.GetComponent<ZNetView>();
                if (nz == null || !nz.IsValid()) continue;

                // A drop this client cannot pick up gets an ownership request and is skipped for
                // this scan, so a later scan may succeed.
                if (!drop.CanPickup(true))
                {
                    drop.RequestOwn();
                    continue;
                }
                if (drop.InTar()) continue;

                // Grouping happens before the pickup and range checks. A group spans the whole
                // scan sphere, which is the larger of the two radii, not only MergeRadius.
                if (_mergeDrops.Value)
                {
                    // The group key is the prefab name, with the shared item name when there is no
                    // prefab.
                    string key = drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab.name : drop.m_itemData.m_shared.m_name;
                    if (!Groups.TryGetValue(key, out List<ItemDrop> list))
                    {
                        list = new List<ItemDrop>();
                        Groups[key] = list;
                    }
                    list.Add(drop);
                }

                if (!pickupEnabled)
                {
                    continue;
                }

                float dist = Vector3.Distance(drop.transform.position, origin);
                if (dist > _pickupRange.Value)
                {
                    continue;
                }

                // Items within 0.3 m are picked up directly, and farther ones are pulled in by the
                // magnet. MoveMagnets uses the same 0.3 m threshold.
                if (dist < 0.3f)
                {
                    Candidates.Add(new Candidate { Drop = drop, Distance = dist });
                }
                else if (!MagnetItems.Contains(drop))
                {
                    MagnetItems.Add(drop);
                }
            }

            // Кучки: склеиваем одинаковые предметы, лежащие рядом
            if (_mergeDrops.Value)
            {
                TryMergeNearby();
            }

            if (pickupEnabled && Candidates.Count > 0)
            {
                if (Candidates.Count > 1)
                {
                    // Nearest first, so the per-scan limit takes the closest items.
                    Candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                }
                // A limit of 0 or less means no limit. Only successful pickups count against it.
                int limit = _maxPickupsPerScan.Value <= 0 ? Candidates.Count : _maxPickupsPerScan.Value;
                for (int i = 0, picked = 0; i < Candidates.Count && picked < limit; i++)
                {
                    ItemDrop drop = Candidates[i].Drop;
                    if (drop == null) continue;
                    if (PickupOne(player, inventory, drop))
                    {
                        picked++;
                    }
                }
            }
        }

        private static void MoveMagnets(Player player)
        {
            Inventory inventory = player.GetInventory();
            Vector3 target = player.transform.position + Vector3.up;

            float dt = Time.deltaTime;
            // At most one magnet pickup per frame. Once it is used, other close items stay in the
            // list for the next frame. While it is unused, a close item whose pickup fails is
            // dropped from the list, and a later scan can add it again.
            int pickupsLeftThisFrame = 1;
            // Walking backward keeps RemoveAt from skipping the next entry.
            for (int i = MagnetItems.Count - 1; i >= 0; i--)
            {
                ItemDrop drop = MagnetItems[i];
                if (drop == null)
                {
                    MagnetItems.RemoveAt(i);
                    continue;
                }
                float dist = Vector3.Distance(drop.transform.position, target);

                // Magnet items are released beyond 1.5x the pickup range, e.g. 3.5 m gives 5.25 m.
                if (dist > _pickupRange.Value * 1.5f)
                {
                    MagnetItems.RemoveAt(i);
                    continue;
                }

                if (dist < 0.3f)
                {
                    if (pickupsLeftThisFrame > 0 && inventory != null && PickupOne(player, inventory, drop))
                    {
                        pickupsLeftThisFrame--;
                        MagnetItems.RemoveAt(i);
                    }
                    else if (pickupsLeftThisFrame > 0)
                    {
                        MagnetItems.RemoveAt(i);
                    }
                    continue;
                }

                Vector3 dir = (target - drop.transform.position).normalized;
                // Capping the step at dist - 0.25 stops the item 0.25 short of the target instead
                // of overshooting. Example: speed 15 at dt 0.016 gives a 0.24 m step, and at dist
                // 0.4 the step is only 0.15.
                float step = Mathf.Min(_magnetSpeed.Value * dt, dist - 0.25f);
                drop.transform.position += dir * step;
            }
        }

        private static void TryMergeNearby()
        {
            // One budget is shared across all groups. Zero or less means no merges at all, unlike
            // MaxPickupsPerScan where 0 means no limit.
            int budget = _maxMergesPerScan.Value;
            foreach (var kv in Groups)
            {
                if (budget <= 0) break;
                List<ItemDrop> list = kv.Value;
                // A group needs at least MergeMinCount items.
                if (list == null || list.Count < _mergeMinCount.Value) continue;

                // The target starts as the first item. The walk runs from the end so RemoveAt
                // leaves lower indices valid. Example: A, B, C with A full. C fails into A, so C
                // becomes the target, and B then merges into C.
                ItemDrop target = list[0];
                for (int i = list.Count - 1; i >= 1 && budget > 0; i--)
                {
                    ItemDrop source = list[i];
                    if (source == null) continue;
                    if (MergePair(target, source))
                    {
                        list.RemoveAt(i);
                        budget--;
                    }
                    else if (i > 1) target = source; // target полон/не подходит — пробуем склеивать в следующий
                }
            }
        }

        /// <summary>Переносит стеки: дрейн source → target, сохраняет target, удаляет пустой source.</summary>
        private static bool MergePair(ItemDrop target, ItemDrop source)
        {
            try
            {
                ZNetView tn = target.GetComponent<ZNetView>();
                ZNetView sn = source.GetComponent<ZNetView>();
                // Both ZDOs get written or destroyed, so this client must own both drops.
                if (tn == null || sn == null || !tn.IsValid() || !sn.IsValid() || tn.GetZDO() == null || sn.GetZDO() == null) return false;
                if (!tn.IsOwner() || !sn.IsOwner()) return false;

                // Load runs before m_itemData is read, and Save runs after it changes.
                target.Load();
                source.Load();
                ItemDrop.ItemData td = target.m_itemData;
                ItemDrop.ItemData sd = source.m_itemData;
                if (td == null || sd == null || td.m_shared == null || sd.m_shared == null) return false;
                if (td.m_shared.m_name != sd.m_shared.m_name) return false;
                if (td.m_variant != sd.m_variant || td.m_quality != sd.m_quality) return false;

                // Example: max 50, target 45, source 10. Then move is 5, the target becomes 50,
                // and the source keeps 5 and is saved below.
                int max = td.m_shared.m_maxStackSize;
                if (max <= 1) return false; // штучные (напр. оружие) — не склеиваем
                int space = max - td.m_stack;
                if (space <= 0) return false;

                int move = Mathf.Min(space, sd.m_stack);
                if (move <= 0) return false;

                td.m_stack += move;
                sd.m_stack -= move;

                // Сохранить target
                _itemDropSave?.Invoke(target, null);

                // An emptied source is destroyed through ZNetScene instead of being saved with a
                // zero stack.
                if (sd.m_stack <= 0)
                {
                    if (ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(source.gameObject);
                    }
                    return true;
                }

                _itemDropSave?.Invoke(source, null);
            }
            catch (Exception e)
            {
                _log.LogWarning("Merge failed: " + e.Message);
            }
            // A partial transfer also ends here with false. The caller then keeps the source and
            // uses it, with its remainder, as the next target.
            return false;
        }

        private static bool PickupOne(Player player, Inventory inventory, ItemDrop drop)
        {
            if (!drop.CanPickup(true))
            {
                return false;
            }

            ZNetView nz = drop.GetComponent<ZNetView>();
            if (nz == null || !nz.IsValid() || nz.GetZDO() == null)
            {
                return false;
            }

            drop.Load();
            ItemDrop.ItemData data = drop.m_itemData;
            if (data?.m_shared == null)
            {
                return false;
            }

            // квестовые уже взяты этим игроком
            if (data.m_shared.m_questItem && player.HaveUniqueKey(data.m_shared.m_name))
            {
                return false;
            }

            // этот предмет уже лежит в инвентаре
            if (inventory.ContainsItem(data))
            {
                return false;
            }

            int originalStack = data.m_stack; // исходный размер стака до умножения
            int multiplier = _lootMultiplier.Value;
            if (multiplier > 1 && originalStack > 0)
            {
                // Example: a stack of 3 with multiplier 5 becomes 15. The multiplication changes
                // the drop's own item data, so the rejection paths below restore originalStack.
                data.m_stack = originalStack * multiplier;
            }
            int requestedStack = data.m_stack; // сколько всего должно уйти в инвентарь

            if (!inventory.CanAddItem(data, -1))
            {
                data.m_stack = originalStack; // вернуть исходный стак
                return false;
            }

            // Проверяем отдельным вызовом, что весь стак влезет по весу
            if (data.GetWeight(-1) + inventory.GetTotalWeight() > player.GetMaxCarryWeight())
            {
                data.m_stack = originalStack; // вернуть исходный стак
                return false;
            }

            if (!inventory.AddItem(data))
            {
                return false;
            }

            if (data.m_shared.m_questItem)
            {
                player.AddUniqueKey(data.m_shared.m_name);
            }

            // Only the owner destroys the network object.
            if (ZNetScene.instance != null && nz.IsOwner() && nz.GetZDO() != null)
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }

            if (!_skipPickupEffects.Value)
            {
                try
                {
                    if (player != null && player.m_pickupEffects != null)
                    {
                        player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning("Effect create failed: " + e.Message);
                }
            }

            if (_showPickupMessages.Value)
            {
                player.ShowPickupMessage(data, requestedStack);
            }

            return true;
        }

        /// <summary>
        /// Дешёвая проверка в Update каждый кадр: клавиша переключает автоподбор,
        /// магнит двигает притянутые предметы. Основная работа — в AutoPickup, реже.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player runs magnets and the toggle.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                // Двигаем притянутые предметы; при выключенном подборе очищаем список
                if (IsPickupEnabled() && MagnetItems.Count > 0)
                {
                    MoveMagnets(__instance);
                }
                else if (MagnetItems.Count > 0 && !IsPickupEnabled())
                {
                    MagnetItems.Clear();
                }

                if (!_toggleKey.Value.IsDown())
                {
                    return;
                }

                // The toggle writes the Enabled entry itself, so it also changes the startup
                // setting.
                bool pickupEnabled = !_modEnabled.Value;
                _modEnabled.Value = pickupEnabled;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "SwiftPickup подбор: " + (pickupEnabled ? "вкл" : "выкл") + " (множитель и кучки — независимо)");
                _log.LogInfo($"Pickup toggled to {pickupEnabled}");
            }
        }

        /// <summary>
        /// Замена ванильного AutoPickup(): вместо него выполняется собственный скан.
        /// Во время телепорта ничего не делается.
        /// </summary>
        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static class AutoPickupPatch
        {
            /// <summary>
            /// Always returns false, so the game's own AutoPickup never runs, not even on teleport
            /// or after an error. __0 is the frame delta.
            /// </summary>
            private static bool Prefix(Player __instance, float __0)
            {
                try
                {
                    if (__instance.IsTeleporting())
                    {
                        return false;
                    }

                    HandleScan(__instance, __0);
                }
                catch (Exception e)
                {
                    _log.LogError($"AutoPickup patch error: {e}");
                }
                return false;
            }
        }

        /// <summary>
        /// Ручной подбор (Humanoid.Pickup). Префикс проверяет, что умноженный стак
        /// влезет в инвентарь и по весу, и запоминает целевой размер стака;
        /// само умножение применяет префикс Inventory.AddItem. При отказе стак возвращается.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class HumanoidPickupPatch
        {
            private static void Prefix(Humanoid __instance, GameObject __0)
            {
                // Reset first so a flag left over from an earlier call never applies.
                _handMultiplyPending = false;
                try
                {
                    if (__0 == null || _lootMultiplier.Value <= 1)
                    {
                        return;
                    }
                    if (__instance != Player.m_localPlayer || __instance.IsTeleporting())
                    {
                        return;
                    }

                    // Only drops marked for auto pickup that are not quest items, not ignored and
                    // not already in the inventory get the multiplier.
                    ItemDrop drop = __0.GetComponent<ItemDrop>();
                    if (drop == null || !drop.m_autoPickup)
                    {
                        return; // без множителя
                    }

                    Inventory inventory = _humanoidInventory?.GetValue(__instance) as Inventory;
                    if (inventory == null)
                    {
                        return;
                    }

                    drop.Load();
                    ItemDrop.ItemData data = drop.m_itemData;
                    if (data == null || data.m_shared == null || data.m_shared.m_questItem)
                    {
                        return;
                    }
                    if (IsIgnored(data) || inventory.ContainsItem(data))
                    {
                        return;
                    }

                    int original = data.m_stack;
                    if (original <= 0)
                    {
                        return;
                    }

                    int target = original * _lootMultiplier.Value;
                    // On success the drop keeps the multiplied stack. The AddItem prefix then sets
                    // the same target again and checks the fit once more.
                    data.m_stack = target;
                    if (!inventory.CanAddItem(data, -1) || data.GetWeight(-1) + inventory.GetTotalWeight() > Player.m_localPlayer.GetMaxCarryWeight())
                    {
                        data.m_stack = original;
                        return;
                    }

                    // This pending target is consumed by the next Inventory.AddItem call.
                    _handMultiplyTarget = target;
                    _handMultiplyItem = data;
                    _handMultiplyOriginal = original;
                    _handMultiplyPending = true;
                }
                catch (Exception e)
                {
                    _log.LogWarning("Hand pickup multiply failed: " + e.Message);
                }
            }

            // Сбросить флаг, если AddItem так и не был вызван
            private static void Postfix()
            {
                // Clears the flag after Pickup returns, so a later unrelated AddItem is not
                // multiplied. Still set means the game refused the pickup: restore the stack.
                if (_handMultiplyPending)
                {
                    _handMultiplyItem.m_stack = _handMultiplyOriginal;
                }
                _handMultiplyPending = false;
            }
        }

        /// <summary>
        /// Применяет отложенный множитель ручного подбора к стаку, добавляемому
        /// в инвентарь локального игрока. Если умноженный стак не влезает — стак возвращается.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class InventoryAddItemPatch
        {
            private static void Prefix(Inventory __instance, ItemDrop.ItemData __0)
            {
                if (!_handMultiplyPending)
                {
                    return;
                }
                // The flag is consumed by the first AddItem call whatever the inventory, so at
                // most one call per pickup is affected.
                _handMultiplyPending = false;

                try
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || __instance != player.GetInventory())
                    {
                        return;
                    }
                    if (__0 == null || __0.m_shared == null)
                    {
                        return;
                    }

                    int original = __0.m_stack;
                    __0.m_stack = _handMultiplyTarget;

                    // Страховка: если не влезает — вернуть исходный стак
                    if (!__instance.CanAddItem(__0, -1) || __0.GetWeight(-1) + __instance.GetTotalWeight() > player.GetMaxCarryWeight())
                    {
                        __0.m_stack = original;
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning("AddItem multiply failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Если ZNetScene.RemoveObjects бросает исключение, удаляет из m_instances
        /// записи без объекта или без ZDO, уничтожает их объекты и подавляет исключение.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static class ZNetSceneRemoveObjectsGuard
        {
            private static readonly List<ZDO> GhostKeys = new List<ZDO>(16);
            private static float _nextLog;

            /// <summary>
            /// Returning null swallows the exception. This happens on every path, even when no
            /// cleanup was possible.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception == null)
                {
                    return null;
                }

                try
                {
                    ZNetScene zs = ZNetScene.instance;
                    Dictionary<ZDO, ZNetView> instances = zs != null && _znetInstances != null
                        ? _znetInstances.GetValue(zs) as Dictionary<ZDO, ZNetView>
                        : null;
                    if (instances == null || instances.Count == 0)
                    {
                        return null;
                    }

                    // Keys are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    GhostKeys.Clear();
                    foreach (var kvp in instances)
                    {
                        if (kvp.Value == null || kvp.Value.GetZDO() == null)
                        {
                            GhostKeys.Add(kvp.Key);
                        }
                    }

                    int removed = 0;
                    foreach (ZDO key in GhostKeys)
                    {
                        ZNetView nz;
                        // The condition is checked again before each removal.
                        if (instances.TryGetValue(key, out nz) && (nz == null || nz.GetZDO() == null))
                        {
                            instances.Remove(key);
                            if (nz != null && nz.gameObject != null)
                            {
                                UnityEngine.Object.Destroy(nz.gameObject);
                            }
                            removed++;
                        }
                    }

                    // Logs at most once every 30 seconds.
                    if (removed > 0 && Time.time > _nextLog)
                    {
                        _nextLog = Time.time + 30f;
                        _log.LogWarning($"ZNetScene: fixed net race, removed {removed} ghost instance(s) " +
                                        "(null ZDO). Exception suppressed, object cycle continues.");
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning("ZNetScene ghost cleanup failed: " + e.Message);
                }

                return null;
            }
        }
    }
}
