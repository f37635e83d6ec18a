// The example host: plays MelonLoader and the game around the mod. It loads the mod, builds the
// world, reads one command a line and prints what the player would see.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Core.Packaging;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

// One simulated frame lasts Step seconds, and each Frame advances Time by it, so a wait of 1
// second runs 20 frames.
const float Step = 0.05f;
// Me is the local user's id and also the local player's code; LobbyId is the one lobby that every
// lobby command uses.
const ulong Me = 76561198000000000, LobbyId = 109775240000000001;
// The game's singletons are set before the mod loads, so code that reads their Instance fields
// never finds them unset: 8 hotbar slots, and a menu of 20 cells laid out 5 to a row.
var inv = PlayerInventory.Instance = new PlayerInventory(8);
var menu = StorageMenu.Instance = new StorageMenu(20, 5);
var notes = NotificationsManager.Instance = new NotificationsManager();
LoadManager.Instance = new LoadManager();
Lobby.Instance = new Lobby();
SteamMatchmaking.LocalUser = Me;
Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
// The save folder exists from the start; Enter points LoadManager at it, per-save data goes under
// its Mods folder, and Leave clears the path again.
string saveFolder = Path.GetFullPath(Path.Combine("Saves", "SaveGame_1"));
Directory.CreateDirectory(saveFolder);

Item(new StorableItemDefinition(), "water", "Bottled Water", ELegalStatus.Legal);
// Only the herb is a ProductDefinition, so only it yields a ProductItemInstance that can carry
// packaging; giving water with a packaging fails the cast in Get and prints an error.
Item(new ProductDefinition(), "herb", "Green Herb", ELegalStatus.Illegal);
Item(new PackagingDefinition { StealthLevel = EStealthLevel.Low }, "baggie", "Baggie", ELegalStatus.Legal);
Item(new PackagingDefinition { StealthLevel = EStealthLevel.High }, "tin", "Tin", ELegalStatus.Legal);
ShopInterface.AllShops.Add(new ShopInterface { ShopName = "Hardware Store" });
ShopInterface.AllShops.Add(new ShopInterface { ShopName = "Gas Mart" });
ShopInterface.AllShops[1].Listings.Add(new ShopListing { Item = Registry.GetItem<ItemDefinition>("water"), Price = 5f });

// As MelonLoader loads a mod: its MelonInfo, its class, its Harmony patches, then its start.
Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Backpacks.dll"));
var info = asm.GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
// Register must come before OnInitializeMelon, because it sets Info and LoggerInstance reads
// Info.Name when the mod starts.
Register(mod, info);
// Patches are applied before the mod starts, so the save and search commands reach the mod's
// prefix on SaveManager.Save and its postfix on BodySearch.Search.
new Harmony(info.Name).PatchAll(asm);
mod.OnInitializeMelon();

string lastHint = null;
int shown = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + line);
    // Any failure in a command, such as a missing argument, a bad number or an unknown item or
    // key, prints its message, and the loop reads on.
    try { Run(a); }
    catch (Exception e) { Console.WriteLine("[ERROR] " + e.Message); }
}

void Run(string[] a)
{
    switch (a[0])
    {
        case "enter": Enter(); break;
        case "leave": Leave(); break;
        case "buy": Buy(a[1]); break;
        // The form is give id [count] [packaging]: "give herb 3 tin" gives Green Herb x3 in Tin,
        // and an unknown id gives a null definition and an error.
        case "give": Get(Registry.GetItem<ItemDefinition>(a[1]).GetDefaultInstance(a.Length > 2 ? int.Parse(a[2]) : 1), a.Length > 3 ? a[3] : null, "You got"); break;
        case "equip": inv.equippedSlot = inv.hotbarSlots[int.Parse(a[1]) - 1]; Frame(); break;
        case "click": Press(KeyCode.Mouse0, 0f); break;
        // tap adds no hold time (one frame down, one after release); hold keeps the key held for
        // the given seconds.
        case "tap": Press(Key(a[1]), 0f); break;
        case "hold": Press(Key(a[1]), Num(a[2])); break;
        // Hotbar and menu numbers are 1-based; the cell is null when the menu is closed or that
        // cell is hidden, and Store then refuses.
        case "store": Store(inv.hotbarSlots[int.Parse(a[1]) - 1], Cell(a[2])); break;
        case "take": Take(Cell(a[1])); break;
        case "esc": menu.Close(); Frame(); break;
        case "save": SaveManager.Save(); Console.WriteLine("Game saved."); break;
        // The level is the EStealthLevel number, from 0 for None to 3 for High.
        case "search": BodySearch.Search(Player.Local, (EStealthLevel)int.Parse(a[1])); Frame(); break;
        // "lobby host" makes a lobby we own; any other second word joins the lobby owned by the id
        // in the third word.
        case "lobby": OpenLobby(a[1] == "host" ? Me : ulong.Parse(a[2])); break;
        case "member": Member(ulong.Parse(a[1]), a[2]); break;
        case "part": Part(ulong.Parse(a[1])); break;
        case "ride": Player.Local.IsInVehicle = a[1] == "on"; Frame(); break;
        // Moves the rig the left shoulder hangs on, and since setting a position moves the
        // children too, every bone and whatever hangs under them moves with it.
        case "move": Player.Local.Avatar.LeftShoulder.parent.position = new Vector3(Num(a[1]), Num(a[2]), Num(a[3])); Frame(); break;
        case "install": Register(new OtherMod(), new MelonInfoAttribute(typeof(OtherMod), a[1], "1.0.0", "someone")); break;
        case "wait": Frames(Num(a[1])); break;
        case "show": Show(); break;
        default: Console.WriteLine("Unknown command."); break;
    }
}

// One frame in the game's order: time, OnUpdate, OnLateUpdate, then OnGUI, after which a changed
// hint and any new notifications are printed.
void Frame()
{
    Time.unscaledDeltaTime = Step;
    Time.unscaledTime += Step;
    mod.OnUpdate();
    mod.OnLateUpdate();
    // Drawn is cleared just before OnGUI so it holds only this frame's labels; the last label
    // drawn is taken as the hint.
    GUI.Drawn.Clear();
    mod.OnGUI();
    string hint = GUI.Drawn.LastOrDefault();
    // A hint that disappears prints nothing, but lastHint becomes null, so the same hint prints
    // again if it returns.
    if (hint != null && hint != lastHint) Console.WriteLine("Hint: " + hint);
    lastHint = hint;
    for (; shown < notes.Shown.Count; shown++) Console.WriteLine("Notification: " + notes.Shown[shown]);
    // Clearing Down at the end makes GetKeyDown true only in the frame the key went down.
    Input.Down.Clear();
}

// Starting half a step in runs the rounded number of frames despite float drift: 1 second gives t
// from 0.025 to 0.975, which is 20 frames, and 0 gives none.
void Frames(float seconds) { for (float t = Step / 2; t < seconds; t += Step) Frame(); }

// hold B 1 runs 1 + 20 + 1 = 22 frames: one with the key down, twenty held, and one after release.
void Press(KeyCode key, float seconds)
{
    // Return toggles the chat before the press is seen, so the mod sees the chat state this press
    // produced.
    if (key == KeyCode.Return) Console.WriteLine((GameInput.IsTyping = !GameInput.IsTyping) ? "The chat is open." : "The chat is closed.");
    Input.Held.Add(key);
    Input.Down.Add(key);
    Frame();
    Frames(seconds);
    Input.Held.Remove(key);
    Frame();
}

void Register(MelonMod m, MelonInfoAttribute i)
{
    m.Info = i;
    MelonTypeBase<MelonMod>.RegisteredMelons.Add(m);
    Console.WriteLine($"[MelonLoader] {i.Name} v{i.Version} by {i.Author} loaded.");
}

void Item(ItemDefinition d, string id, string name, ELegalStatus status)
{
    d.ID = id; d.Name = name; d.legalStatus = status;
    Registry.AddToRegistry(d);
}

void Enter()
{
    if (Player.Local != null) return;
    // The folder is set before the scene starts, so per-save data can be read during
    // OnSceneWasInitialized.
    LoadManager.Instance.LoadedGameFolderPath = saveFolder;
    // The local player is made first, because AddPlayer makes no one else while Player.Local is
    // null.
    Player.Local = AddPlayer(Me);
    // Members who joined before entering are added now; Me is among them but is found and not
    // added twice.
    if (Lobby.Instance.IsInLobby) foreach (ulong id in SteamMatchmaking.Members[LobbyId]) AddPlayer(id);
    mod.OnSceneWasInitialized(1, "Main");
    Console.WriteLine("You are in the world.");
    Frame();
}

void Leave()
{
    // The mod hears of the unload first, while the players and the save folder still exist.
    mod.OnSceneWasUnloaded(1, "Main");
    foreach (Player p in Player.PlayerList) Object.Destroy(p.gameObject);
    Player.PlayerList.Clear();
    Player.Local = null;
    menu.Close();
    LoadManager.Instance.LoadedGameFolderPath = null;
    Console.WriteLine("Back at the main menu.");
    Frame();
}

// A player with an avatar: a body renderer and the bones a bag hangs on, under "Rig".
Player AddPlayer(ulong id)
{
    Player p = Player.PlayerList.Find(q => q.PlayerCode == id.ToString());
    if (p != null || Player.Local == null && id != Me) return p;  // there already, or no world yet
    var go = new GameObject("Player " + id);
    p = go.AddComponent<Player>();
    p.PlayerCode = id.ToString();
    p.Avatar = new GameObject("Avatar").AddComponent<Avatar>();
    p.Avatar.transform.SetParent(go.transform);
    Transform rig = Bone("Rig", p.Avatar.transform, 0f, 0f);
    p.Avatar.BodyContainer = Bone("Body", rig, 0f, 1f);
    var body = new GameObject("Body mesh").AddComponent<SkinnedMeshRenderer>();
    body.transform.SetParent(p.Avatar.BodyContainer);
    // The local body is drawn only as a shadow, on a layer of its own.
    if (id == Me) { body.gameObject.layer = 9; body.shadowCastingMode = ShadowCastingMode.ShadowsOnly; }
    p.Avatar.MiddleSpine = Bone("Spine", rig, 0f, 1.2f);
    p.Avatar.LeftShoulder = Bone("Left shoulder", rig, -0.2f, 1.45f);
    p.Avatar.RightShoulder = Bone("Right shoulder", rig, 0.2f, 1.45f);
    Player.PlayerList.Add(p);
    // Players stand 2 apart along x, so the first is at 0 and the second at 2; moving the root
    // moves every bone, and the second player's left shoulder lands at (1.80, 1.45, 0.00).
    go.transform.position = new Vector3(Player.PlayerList.Count * 2f - 2f, 0f, 0f);
    return p;
}

Transform Bone(string name, Transform parent, float x, float y)
{
    // x and y are world coordinates: the position is set before parenting, so where the parent
    // stands does not change it.
    Transform t = new GameObject(name).transform;
    t.position = new Vector3(x, y, 0f);
    t.SetParent(parent);
    return t;
}

void OpenLobby(ulong owner)
{
    // A hosted lobby holds only us; a joined lobby holds its owner and us, and setting
    // LobbySteamID to a non-zero id makes IsInLobby true.
    SteamMatchmaking.Members[LobbyId] = owner == Me ? new() { Me } : new() { owner, Me };
    Lobby.Instance.LobbySteamID = new CSteamID { m_SteamID = LobbyId };
    // Before entering the world, AddPlayer returns without making the owner; Enter adds the
    // members then.
    AddPlayer(owner);
    Console.WriteLine($"In lobby {LobbyId}, hosted by {owner}.");
    Frame();
}

void Member(ulong id, string kind)
{
    if (!Lobby.Instance.IsInLobby) { Console.WriteLine("Not in a lobby."); return; }
    // A member already listed is not added twice, but their wsbp data is still replaced by kind.
    if (!SteamMatchmaking.Members[LobbyId].Contains(id)) SteamMatchmaking.Members[LobbyId].Add(id);
    SteamMatchmaking.SetMemberData(LobbyId, id, "wsbp", kind);
    AddPlayer(id);
    Frame();
}

void Part(ulong id)
{
    // Outside a lobby the member list is left alone, yet the player is still removed from the
    // world.
    if (Lobby.Instance.IsInLobby) SteamMatchmaking.Members[LobbyId].Remove(id);
    Player p = Player.PlayerList.Find(q => q.PlayerCode == id.ToString());
    if (p != null) { Player.PlayerList.Remove(p); Object.Destroy(p.gameObject); }
    Frame();
}

void Buy(string id)
{
    // Takes the first listing in any shop whose item id matches, ignoring case: "buy WATER" finds
    // the Gas Mart's water at $5.
    var (shop, listing) = ShopInterface.AllShops.SelectMany(s => s.Listings, (s, l) => (s, l))
        .FirstOrDefault(x => string.Equals(x.l.Item.ID, id, StringComparison.OrdinalIgnoreCase));
    if (listing == null) Console.WriteLine($"No shop sells {id}.");
    else Get(listing.Item.GetDefaultInstance(1), null, $"At the {shop.ShopName}, for ${listing.Price:0}, you bought");
}

void Get(ItemInstance item, string packaging, string how)
{
    if (packaging != null) ((ProductItemInstance)item).AppliedPackaging = Registry.GetItem<PackagingDefinition>(packaging);
    // The whole quantity must fit before anything is printed or added, so nothing is ever added
    // only in part.
    if (!inv.CanItemFitInInventory(item, item.Quantity)) { Console.WriteLine("No room in your pockets."); return; }
    Console.WriteLine($"{how} {Name(item)}.");
    inv.AddItemToInventory(item);
    Frame();
}

ItemSlotUI Cell(string n) => menu.IsOpen && menu.SlotsUIs[int.Parse(n) - 1] is ItemSlotUI c && c.gameObject.activeSelf ? c : null;

void Store(HotbarSlot from, ItemSlotUI to)
{
    // Refuses a missing cell, a cell with no slot behind it, an occupied slot or an empty hotbar
    // slot; the same instance then moves, not a copy.
    if (to?.assignedSlot == null || to.assignedSlot.ItemInstance != null || from.ItemInstance == null) { Console.WriteLine("That can't go there."); return; }
    to.assignedSlot.SetStoredItem(from.ItemInstance);
    from.ClearStoredInstance();
    Frame();
}

void Take(ItemSlotUI cell)
{
    ItemInstance item = cell?.assignedSlot?.ItemInstance;
    if (item == null || !inv.CanItemFitInInventory(item, item.Quantity)) { Console.WriteLine("Nothing there to take."); return; }
    cell.assignedSlot.ClearStoredInstance();
    inv.AddItemToInventory(item);
    Frame();
}

void Show()
{
    Console.WriteLine("Hotbar: " + string.Join(" | ", inv.hotbarSlots.Select((s, i) =>
        $"{i + 1}{(s == inv.equippedSlot ? "*" : "")} {(s.ItemInstance == null ? "-" : Name(s.ItemInstance))}")));
    int cols = menu.SlotGridLayout.constraintCount;
    if (!menu.IsOpen) Console.WriteLine($"Menu: closed (grid of {cols} columns)");
    else
    {
        Console.WriteLine($"Menu: {menu.TitleLabel.text} ({menu.SubtitleLabel.text})");
        // Only shown cells are listed, numbered among themselves and printed in rows of the grid's
        // column count, so 7 cells with 5 columns give rows of 5 and 2.
        var cells = Enumerable.Range(0, menu.SlotsUIs.Length).Select(i => menu.SlotsUIs[i]).Where(c => c.gameObject.activeSelf)
            .Select((c, i) => $"[{i + 1} {(c.assignedSlot?.ItemInstance is ItemInstance it ? Name(it) : "-")}]").ToList();
        for (int i = 0; i < cells.Count; i += cols) Console.WriteLine("  " + string.Join(" ", cells.Skip(i).Take(cols)));
    }
    foreach (Player p in Player.PlayerList)
        for (int i = 0; i < p.Avatar.transform.childCount; i++)
        {
            // Every avatar child except Rig is reported as a worn bag, with the first renderer
            // under it; a bag with no renderer throws.
            GameObject bag = p.Avatar.transform.GetChild(i).gameObject;
            if (bag.name == "Rig") continue;
            Renderer r = bag.GetComponentsInChildren<Renderer>(true)[0];
            Console.WriteLine($"Worn: {(p.IsLocalPlayer ? "you" : p.PlayerCode)}, {bag.name} #{bag.GetInstanceID()} at {bag.transform.position} facing {bag.transform.forward}, " +
                $"layer {bag.layer}, shadows {r.shadowCastingMode}, {(bag.activeSelf ? "shown" : "hidden")}");
        }
    if (Lobby.Instance.IsInLobby)
        foreach (ulong id in SteamMatchmaking.Members[LobbyId])
            Console.WriteLine($"Lobby member {id}: wsbp = {SteamMatchmaking.GetLobbyMemberData(Lobby.Instance.LobbySteamID, new CSteamID { m_SteamID = id }, "wsbp")}");
}

string Name(ItemInstance item) =>
    $"{item.Definition.Name} x{item.Quantity}" + (item is ProductItemInstance { AppliedPackaging: PackagingDefinition pack } ? " in " + pack.Name : "");

KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

// The invariant culture makes "0.5" parse the same under any locale.
float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);

class OtherMod : MelonMod { }
