// Stand-in for the game's own classes, not the real game: the player and its inventory, item drops
// with their networked state (ZNetView, ZDO), the scene that keeps the instances, and the HUD and
// effect calls, which print. Only what the plugin and its host call, each doing its small work.
// The methods the plugin patches are kept from inlining, so the patches run wherever they are called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory(32);
    public EffectList m_pickupEffects = new EffectList();
    public bool m_teleporting;

    public bool IsTeleporting() => m_teleporting;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[hud {type}] {msg}");

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, $"+{item.m_shared.m_name} x{amount}");

    // The game's hand pickup of an item drop; a drop this client doesn't own is refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup()) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        ZNetScene.instance.Destroy(go);
        ShowPickupMessage(item, stack - item.m_stack);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private int m_autoPickupMask;
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    public float m_maxCarryWeight = 300f;

    private void Awake() => m_autoPickupMask = LayerMask.GetMask("item");

    public Inventory GetInventory() => m_inventory;
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? default;

    // Called by the game every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this == m_localPlayer) AutoPickup(Time.deltaTime);
    }

    // The game's own auto pickup; the plugin replaces it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt) { }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_isPiece;
    public bool m_inTar;

    public bool IsPiece() => m_isPiece;
    public bool InTar() => m_inTar;

    public bool CanPickup(bool autoPickupDelay = true)
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.IsOwner();
    }

    // Ownership is granted at once, as the server would.
    public void RequestOwn() => GetComponent<ZNetView>().GetZDO().m_owner = ZDO.LocalClient;

    public void Load()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo?.m_stack != null) m_itemData.m_stack = zdo.m_stack.Value;
    }

    private void Save() => GetComponent<ZNetView>().GetZDO().m_stack = m_itemData.m_stack;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;

        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public bool m_questItem;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}

public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int slots) => m_slots = slots;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight(-1));
    private IEnumerable<ItemDrop.ItemData> SameName(ItemDrop.ItemData item) => m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name);

    // Room in same-name stacks below their max plus the empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        int room = SameName(item).Sum(i => Math.Max(0, max - i.m_stack));
        return room + (m_slots - m_inventory.Count) * max >= stack;
    }

    // Moves the whole stack out of the item: first onto same-name stacks, the rest into new slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_stack <= 0 || !CanAddItem(item, -1)) return false;
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData slot in SameName(item))
        {
            int move = Math.Min(item.m_stack, Math.Max(0, max - slot.m_stack));
            slot.m_stack += move;
            item.m_stack -= move;
        }
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(max, item.m_stack);
            item.m_stack -= copy.m_stack;
            m_inventory.Add(copy);
        }
        return true;
    }
}

public struct ZDOID
{
    public long m_id;
}

public class ZDO
{
    public const long LocalClient = 1;
    private static long s_nextId;
    public readonly ZDOID m_uid = new ZDOID { m_id = ++s_nextId };
    public long m_owner = LocalClient;
    public int? m_stack;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalClient;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) m_instances.Remove(nview.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    // Destroys the instances whose ZDOs are no longer near. It reads each one's view, so a view
    // destroyed outside the scene makes it throw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects)
    {
        foreach (var kv in m_instances.Where(kv => !currentNearObjects.Contains(kv.Key)).ToList())
        {
            GameObject go = kv.Value.gameObject;
            m_instances.Remove(kv.Key);
            UnityEngine.Object.Destroy(go);
        }
    }
}

public class FloatingTerrainDummy : MonoBehaviour
{
    public MonoBehaviour m_parent;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID zdoid)
        => Console.WriteLine($"[effect] pickup effect at {basePos}");
}
