using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SwiftPickup;
using UnityEngine;
using Xunit;

// The plugin keeps static state, so its tests run one after another in this one class.
public class PluginTests : IDisposable
{
    /// <summary>
    /// Must be the file the plugin's ConfigFile reads, because Load writes the starting values here
    /// and the tests read the plugin's saves back from it.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "user.swiftpickup.cfg");
    private static readonly SwiftPickupPlugin Plugin = Load();
    private readonly List<GameObject> _made = new List<GameObject>();
    private readonly List<Action> _restore = new List<Action>();
    private readonly StringWriter _out = new StringWriter();
    private readonly ZNetScene _scene;
    private readonly Player _player;

    // Loaded once, as the mod loader does, from a config file that holds only IgnoreItems.
    private static SwiftPickupPlugin Load()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[General]\nIgnoreItems = Stone, resin ,\n");
        return new GameObject("BepInEx_Manager").AddComponent<SwiftPickupPlugin>();
    }

    public PluginTests()
    {
        // Touching the static field makes Load run before this test builds its scene and player.
        _ = Plugin;
        Console.SetOut(_out);
        _scene = Make("_NetScene").AddComponent<ZNetScene>();
        _player = Make("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;
    }

    public void Dispose()
    {
        // Restores run newest first, because Set inserts at the front. Setting Enabled to false
        // and then to true records true, then false, and running false and then true leaves the
        // original true.
        _restore.ForEach(a => a());
        _made.ForEach(UnityEngine.Object.Destroy);
    }

    private GameObject Make(string name)
    {
        var go = new GameObject(name);
        _made.Add(go);
        return go;
    }

    private void Set<T>(string section, string key, T value)
    {
        // Bind returns the entry the plugin already bound for this key, so value here is only a
        // default for a key the plugin never bound.
        ConfigEntry<T> entry = Plugin.Config.Bind(section, key, value, "");
        T old = entry.Value;
        _restore.Insert(0, () => entry.Value = old);
        entry.Value = value;
    }

    // A drop lying at the given distance from the player's chest (0, 1, 0).
    private ItemDrop Drop(string name, int stack, float distance, int maxStack = 50, float weight = 1f)
    {
        GameObject go = Make(name);
        go.layer = LayerMask.NameToLayer("item");
        go.transform.position = new Vector3(distance, 1f, 0f);
        go.AddComponent<Collider>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_weight = weight;
        drop.m_itemData.m_stack = stack;
        return drop;
    }

    // Each frame moves game time past the scan interval, so each frame scans.
    private void Frames(int count, KeyCode key = KeyCode.None)
    {
        for (int i = 0; i < count; i++)
        {
            if (i == 0 && key != KeyCode.None) Input.KeysDown.Add(key);
            Time.deltaTime = 0.02f;
            Time.time += 0.2f;
            _player.Update();
            Input.KeysDown.Clear();
        }
    }

    private int Held(string name) => _player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    [Fact]
    public void Load_WritesConfigDefaultsKeepsFileValueAndPatches()
    {
        string text = File.ReadAllText(ConfigPath);
        // LootMultiplier defaults to 5, so the tests below expect 3 Wood to arrive as 15 and 2
        // Flint as 10. The file's IgnoreItems text survives the plugin's save unchanged.
        Assert.Contains("LootMultiplier = 5", text);
        Assert.Contains("IgnoreItems = Stone, resin ,", text);
        Assert.Equal(new[] { "Humanoid.Pickup", "Inventory.AddItem", "Player.AutoPickup", "Player.Update", "ZNetScene.RemoveObjects" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
    }

    [Fact]
    public void AutoPickup_MultipliesStackShowsMessageAndDestroysDrop()
    {
        ItemDrop drop = Drop("Wood", 3, 0.1f);
        Frames(1);
        Assert.Equal(15, Held("Wood"));
        Assert.True(drop == null);
        Assert.Contains("+Wood x15", _out.ToString());
        Assert.DoesNotContain("[effect]", _out.ToString());
    }

    [Fact]
    public void Magnet_PullsDropInAndPicksItUp()
    {
        ItemDrop drop = Drop("Flint", 2, 2f);
        Frames(1);
        Assert.True(drop.transform.position.x < 2f);
        Frames(10);
        Assert.Equal(10, Held("Flint"));
    }

    [Fact]
    public void Toggle_FlipsEnabledAndSavesIt()
    {
        Frames(1, KeyCode.F8);
        ItemDrop drop = Drop("Wood", 3, 0.1f);
        Frames(2);
        // After the F8 frame pickup is off, so the drop is still there. The second F8 turns pickup
        // on again, which leaves the setting as it began, since the toggle bypasses Set and has no
        // restore.
        Assert.True(drop != null);
        Assert.Contains("Enabled = False", File.ReadAllText(ConfigPath));
        Frames(2, KeyCode.F8);
        Assert.Equal(15, Held("Wood"));
        Assert.Contains("Enabled = True", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void Merge_JoinsSameDropsWithPickupOff()
    {
        Set("General", "Enabled", false);
        ItemDrop[] drops = { Drop("Flint", 2, 1f), Drop("Flint", 3, 1.5f), Drop("Flint", 4, 2f) };
        Frames(1);
        // 2 + 3 + 4 = 9 land on the first drop, in both its item data and its ZDO, and the other
        // two drops are destroyed.
        Assert.Equal(9, drops[0].m_itemData.m_stack);
        Assert.Equal(9, drops[0].GetComponent<ZNetView>().GetZDO().m_stack);
        Assert.True(drops[1] == null && drops[2] == null);
    }

    [Fact]
    public void HandPickup_MultipliesOnceForOneAddItem()
    {
        ItemDrop drop = Drop("Wood", 3, 1f);
        Assert.True(_player.Pickup(drop.gameObject));
        Assert.Equal(15, Held("Wood"));
        // Items added straight to the inventory are not multiplied: 15 + 2 = 17.
        _player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_stack = 2 });
        Assert.Equal(17, Held("Wood"));
        ItemDrop other = Drop("Bone", 2, 1f);
        // A drop whose ZDO is owned by peer 2 is refused by hand and keeps its unmultiplied stack
        // of 2.
        other.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        Assert.False(_player.Pickup(other.gameObject));
        Assert.Equal(2, other.m_itemData.m_stack);
    }

    [Fact]
    public void NetRaceGuard_RemovesGhostAndSwallowsException()
    {
        Time.time += 31f;
        ItemDrop near = Drop("Wood", 1, 50f), ghost = Drop("Wood", 1, 60f);
        UnityEngine.Object.Destroy(ghost.gameObject);
        var nearZdos = new List<ZDO> { near.GetComponent<ZNetView>().GetZDO() };
        _scene.RemoveObjects(nearZdos);
        Assert.Contains("removed 1 ghost instance(s)", _out.ToString());
        // The scene's private instance map keeps only near's ZDO, so the ghost's entry is gone and
        // near's object survives.
        var instances = (Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(_scene);
        Assert.Equal(nearZdos, instances.Keys);
        Assert.True(near != null);
    }

    [Fact]
    public void IgnoreItems_MatchPrefabOrItemNameTrimmedWithoutCase()
    {
        ItemDrop byPrefab = Drop("Rock", 1, 0.1f), byName = Drop("Resin", 1, 0.15f), kept = Drop("Wood", 1, 0.2f);
        // Rock matches through its drop prefab STONE, and Resin through its item name, against the
        // file's Stone and resin despite the differences in case and padding. Wood is not listed,
        // so it is picked up.
        byPrefab.m_itemData.m_dropPrefab = Make("STONE");
        Frames(2);
        Assert.True(byPrefab != null && byName != null && kept == null);
    }

    [Fact]
    public void Mask_FallsBackToItemLayerWhenZero()
    {
        var maskField = AccessTools.Field(typeof(Player), "m_autoPickupMask");
        // A mask without the item layer leaves the drop lying. A zero mask makes the plugin fall
        // back to the item layer, and the drop is taken.
        maskField.SetValue(_player, LayerMask.GetMask("other"));
        ItemDrop drop = Drop("Wood", 1, 0.1f);
        Frames(1);
        Assert.True(drop != null);
        maskField.SetValue(_player, 0);
        Frames(1);
        Assert.True(drop == null);
    }

    [Fact]
    public void PerScanLimit_TakesNearestFirstAndZeroMeansNoLimit()
    {
        // One scan takes only the two nearest of the three drops, at 0.05 and 0.1 m, and leaves
        // the one at 0.25 m. With the limit at 0, the next scan takes all four drops left.
        ItemDrop far = Drop("Bone", 1, 0.25f), nearest = Drop("Wood", 1, 0.05f), middle = Drop("Flint", 1, 0.1f);
        Frames(1);
        Assert.True(far != null && nearest == null && middle == null);
        Set("General", "MaxPickupsPerScan", 0);
        ItemDrop[] more = { Drop("Wood", 1, 0.1f), Drop("Flint", 1, 0.1f), Drop("Feather", 1, 0.1f) };
        Frames(1);
        Assert.True(far == null && more.All(d => d == null));
    }

    [Fact]
    public void MultipliedStackThatDoesNotFit_IsRefusedAndDropKeepsStack()
    {
        // Multiplied by 5, the Wood would need 35 one-item stacks and the Iron would weigh 3 × 5 ×
        // 30 = 450. Both are refused whole, and neither drop loses items.
        ItemDrop tooManySlots = Drop("Wood", 7, 0.1f, maxStack: 1), tooHeavy = Drop("Iron", 3, 0.2f, weight: 30f);
        Frames(2);
        Assert.Equal(7, tooManySlots.m_itemData.m_stack);
        Assert.Equal(3, tooHeavy.m_itemData.m_stack);
        Assert.Empty(_player.GetInventory().GetAllItems());
    }

    [Fact]
    public void QuestItem_HeldAsUniqueKeyIsSkipped()
    {
        ItemDrop first = Drop("Key", 1, 0.1f);
        first.m_itemData.m_shared.m_questItem = true;
        Frames(1);
        Assert.True(_player.HaveUniqueKey("Key"));
        ItemDrop second = Drop("Key", 1, 0.1f);
        // The second key shares the first key's shared data, so it counts as the unique key
        // already held and stays on the ground.
        second.m_itemData.m_shared = first.m_itemData.m_shared;
        Frames(2);
        Assert.True(second != null);
    }

    [Fact]
    public void DropOwnedElsewhere_GetsOwnershipRequestAndIsPickedLater()
    {
        ItemDrop drop = Drop("Wood", 1, 0.1f);
        // The ZDO is owned by peer 2, so the first scan leaves the drop and only the second scan
        // takes it.
        drop.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        Frames(1);
        Assert.True(drop != null);
        Frames(1);
        Assert.True(drop == null);
    }

    [Fact]
    public void Magnet_ReleasesFarDropsAndClearsWhilePickupOff()
    {
        ItemDrop released = Drop("Wood", 1, 3f), cleared = Drop("Flint", 1, 3f);
        Frames(1);
        released.transform.position = new Vector3(10f, 1f, 0f);
        Frames(1);
        Assert.Equal(10f, released.transform.position.x);
        // One frame with pickup off clears the magnet. The second drop, moved 5 m away, is then
        // not pulled in the next three frames.
        Set("General", "Enabled", false);
        Frames(1);
        Set("General", "Enabled", true);
        cleared.transform.position = new Vector3(0f, 1f, 5f);
        Frames(3);
        Assert.Equal(5f, cleared.transform.position.z);
    }

    [Fact]
    public void Merge_StopsAtMaxStackAndHonoursMinCountAndBudget()
    {
        Set("General", "Enabled", false);
        ItemDrop target = Drop("Flint", 8, 1f, maxStack: 10), source = Drop("Flint", 5, 1.5f, maxStack: 10);
        Set("Merge", "MaxMergesPerScan", 0);
        Frames(1);
        Assert.Null(target.GetComponent<ZNetView>().GetZDO().m_stack);
        Set("Merge", "MaxMergesPerScan", 2);
        // Two drops fall short of a minimum count of 3, so nothing merges.
        Set("Merge", "MergeMinCount", 3);
        Frames(1);
        Assert.Null(target.GetComponent<ZNetView>().GetZDO().m_stack);
        Set("Merge", "MergeMinCount", 2);
        Frames(1);
        // 8 + 5 is capped at the maximum stack of 10, so the target gets 10 and the source keeps 5
        // − 2 = 3.
        Assert.Equal(10, target.GetComponent<ZNetView>().GetZDO().m_stack);
        Assert.Equal(3, source.GetComponent<ZNetView>().GetZDO().m_stack);
    }

    [Fact]
    public void HandPickup_NotMultipliedForIgnoredQuestNonAutoOrTooHeavy()
    {
        ItemDrop ignored = Drop("Resin", 1, 1f), quest = Drop("Key", 1, 1f), manual = Drop("Bone", 1, 1f), heavy = Drop("Iron", 3, 1f, weight: 30f);
        quest.m_itemData.m_shared.m_questItem = true;
        manual.m_autoPickup = false;
        foreach (ItemDrop d in new[] { ignored, quest, manual, heavy }) _player.Pickup(d.gameObject);
        // Each hand pickup comes in unmultiplied: the ignored Resin, the quest Key, the Bone with
        // m_autoPickup off, and the Iron, which would weigh 3 × 5 × 30 = 450 if multiplied.
        Assert.Equal(new[] { 1, 1, 1, 3 }, new[] { "Resin", "Key", "Bone", "Iron" }.Select(Held));
    }
}
