// The start: plays the mod loader's and the game's part with the stand-ins in stubs/. The loader
// adds the plugin as a component; the game then runs frames, a key press, a hand pickup and its
// object clean-up, while this prints what the player holds after each step.
using System;
using System.Collections.Generic;
using System.Linq;
using SwiftPickup;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<SwiftPickupPlugin>();
ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
Player player = new GameObject("Player").AddComponent<Player>();
// Set by hand, since nothing else here makes this player the local one.
Player.m_localPlayer = player;

ItemDrop Drop(string name, int stack, float x, float z)
{
    // Each drop lies one unit up on the item layer and carries the components a game drop has. Its
    // maximum stack is fixed at 50, which no stack or merge in this run reaches.
    var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
    go.transform.position = new Vector3(x, 1f, z);
    go.AddComponent<Collider>();
    go.AddComponent<Rigidbody>();
    go.AddComponent<ZNetView>();
    ItemDrop drop = go.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = name;
    drop.m_itemData.m_shared.m_maxStackSize = 50;
    drop.m_itemData.m_stack = stack;
    return drop;
}

// Runs count frames of 0.02 s game time each. A key is down only in the first frame, because
// KeysDown is cleared after every Update, so one call gives at most one press.
void Frames(int count, KeyCode key = KeyCode.None)
{
    for (int i = 0; i < count; i++)
    {
        if (i == 0 && key != KeyCode.None) Input.KeysDown.Add(key);
        Time.deltaTime = 0.02f;
        Time.time += Time.deltaTime;
        player.Update();
        Input.KeysDown.Clear();
    }
}

void Step(string what, params ItemDrop[] ground)
{
    // Sums stacks per item name, so an item spread over several slots prints as one total.
    string holds = string.Join(", ", player.GetInventory().GetAllItems().GroupBy(i => i.m_shared.m_name).Select(g => $"{g.Key} x{g.Sum(i => i.m_stack)}"));
    // Drops already picked up or destroyed compare equal to null, as Unity objects do, and are
    // left off the list.
    string left = string.Join(", ", ground.Where(d => d != null).Select(d => $"{d.m_itemData.m_shared.m_name} x{d.m_itemData.m_stack} at {d.transform.position}"));
    Console.WriteLine($"== {what}\n   player holds: {(holds.Length > 0 ? holds : "nothing")}; on the ground: {(left.Length > 0 ? left : "nothing")}");
}

ItemDrop wood = Drop("Wood", 3, 0f, 0.1f), stone = Drop("Stone", 2, 0.1f, 0f);
Frames(10);
Step("Wood x3 and Stone x2 dropped at the player's chest, auto pickup", wood, stone);

ItemDrop resin = Drop("Resin", 4, 2f, 0f);
// Thirty frames give 0.6 s of game time for the pull and the pickup.
Frames(30);
Step("Resin x4 dropped 2 m away, pulled in by the magnet", resin);

// One frame with F8 down turns pickup off before the next drops are made.
Frames(1, KeyCode.F8);
ItemDrop twig = Drop("Wood", 2, 0f, 0.1f);
ItemDrop[] ground = { Drop("Flint", 2, 1f, 1f), Drop("Flint", 3, 1.2f, 1f), Drop("Flint", 4, 1f, 1.2f), twig };
Frames(10);
Step("F8 pressed: pickup off; Wood x2 in reach stays, three Flint drops lying close merge", ground);

Frames(40, KeyCode.F8);
Step("F8 pressed again: pickup on", ground);

ItemDrop handWood = Drop("Wood", 3, 1f, 0f);
player.Pickup(handWood.gameObject);
Step("Wood x3 picked up by hand", handWood);

ItemDrop far = Drop("Stone", 1, 50f, 0f), ghost = Drop("Stone", 1, 60f, 0f);
// The ghost is destroyed directly, without ZNetScene being told. RemoveObjects then gets a list
// that holds only far's ZDO.
UnityEngine.Object.Destroy(ghost.gameObject);
scene.RemoveObjects(new List<ZDO> { far.GetComponent<ZNetView>().GetZDO() });
Step("a drop destroyed outside ZNetScene, then ZNetScene.RemoveObjects: the clean-up goes on", far);
