/*
 * Keeps one worn backpack for the local player: its kind is held in Worn and its contents in item
 * slots owned by a BagSlots object, which the game's storage menu shows. Update drives the flow
 * each frame. It loads state the first time a local player exists, turns taps and holds of the
 * open key into opening the bag or taking it off, keeps the bag model on the player's back, and
 * publishes the worn kind to the Steam lobby. Hosts save through FortifyApi data under one key,
 * and guests save to a local per-host file. LateUpdate re-places every attached bag model after
 * animation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Core.Packaging;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppSteamworks;
using Il2CppTMPro;
using WoodKit;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace BackpacksMod;

// The bag is a storage entity. ItemSet.GetJSON / ItemSet.TryDeserialize keep its contents
// through save/load and rejoining.
internal static class Bag
{
    /// <summary>
    /// Worn decides everything else: Serialize writes it first, Rebuild sizes the slots from it
    /// through Capacity, and UpdateShare publishes it as text to the lobby.
    /// </summary>
    public static int Worn; // 0 = nothing, else a BagModels index

    private const string DataKey = "Bag";

    /// <summary>
    /// _owner, _iface and _slots are replaced together in Rebuild. _iface wraps the same native
    /// pointer as _owner and is the owner given to each slot and to the storage menu. _slots is the
    /// owner's own list. All three are null while no bag is worn.
    /// </summary>
    private static BagSlots _owner;
    private static IItemSlotOwner _iface;
    private static Il2CppSystem.Collections.Generic.List<ItemSlot> _slots;
    /// <summary>
    /// _heldUsed marks that the current key press has already acted (closed the menu, shown the
    /// empty-first hint or taken the bag off), so releasing the key doesn't also open the bag.
    /// </summary>
    private static bool _menuOpen, _loaded, _heldUsed;

    private static string _hint;
    private static float _hintUntil;

    /// <summary>
    /// The message is returned only until its expiry. For example, Say("x", 2.5f) at time 10 shows
    /// "x" until 12.5 and null after that.
    /// </summary>
    public static string Hint => Time.unscaledTime < _hintUntil ? _hint : null;

    private static void Say(string s, float secs = 3f)
    {
        _hint = s;
        _hintUntil = Time.unscaledTime + secs;
    }

    public static void Touched() { _dirty = true; }

    private static KeyCode OpenKey
    {
        get
        {
            // The configured key falls back to B when it is unset or can't be parsed. If another
            // backpack mod was found using the same key, K is used instead. For example,
            // configured B with the other mod on B gives K. While Conflict.Key is None, the
            // configured key stands.
            KeyCode k = FybCommon.Keys.Parse(BagCore.OpenKey?.Value, KeyCode.B);
            // Give way to another backpack mod if it uses the same key.
            return k != Conflict.Key || Conflict.Key == KeyCode.None ? k : KeyCode.K;
        }
    }

    /// <summary>
    /// An unknown kind gives 0, which Rebuild treats as no slots. Otherwise the kind's slot count
    /// is clipped to StorageEntity.MAX_SLOTS and to the number of slot UIs the storage menu has.
    /// For example, a 12-slot kind with 10 UI cells yields 10. If either probe throws, the cap is
    /// left as it was.
    /// </summary>
    public static int Capacity(int kind)
    {
        BagKind k = BagModels.Get(kind);
        if (k == null) return 0;
        int cap = k.Slots;
        // Never build more slots than the storage menu has cells for.
        try { int e = StorageEntity.MAX_SLOTS; if (e > 0) cap = Mathf.Min(cap, e); } catch { }
        try
        {
            Il2CppReferenceArray<ItemSlotUI> ui = StorageMenu.Instance?.SlotsUIs;
            if (ui != null && ui.Length > 0) cap = Mathf.Min(cap, ui.Length);
        }
        catch { }
        return cap;
    }

    /// <summary>
    /// Empty slots are skipped, so Count is the number of used slots shown in the menu and in
    /// hints. With no slots the list is empty.
    /// </summary>
    private static List<ItemInstance> Items()
    {
        var list = new List<ItemInstance>();
        if (_slots == null) return list;
        for (int i = 0; i < _slots.Count; i++)
        {
            ItemInstance inst = _slots[i]?.ItemInstance;
            if (inst != null) list.Add(inst);
        }
        return list;
    }

    // Rebuild the slot list. Any items passed must fit in the new count.
    private static void Rebuild(int n, List<ItemInstance> items)
    {
        // Every old slot is cleared first so no item stays stored against the discarded owner.
        // Then all three references are dropped, and a count of zero or less ends here with no bag
        // slots.
        if (_slots != null)
            for (int i = 0; i < _slots.Count; i++)
                try { _slots[i]?.ClearStoredInstance(true); } catch { }

        _owner = null; _iface = null; _slots = null;
        if (n <= 0) return;

        _owner = new BagSlots();
        _iface = new IItemSlotOwner(_owner.Pointer);
        _slots = _owner.ItemSlots;

        for (int i = 0; i < n; i++)
        {
            var slot = new ItemSlot();
            // Each slot is tied to the new owner before joining its list, so the menu and the
            // slots see the same owner.
            slot.SetSlotOwner(_iface);
            if (!_slots.Contains(slot)) _slots.Add(slot);
        }

        if (items != null)
            for (int i = 0; i < items.Count && i < _slots.Count; i++)
                _slots[i].SetStoredItem(items[i], true);
    }

    // ---------- persistence ----------

    // "<kind>\n<itemset json>". The kind tells us how many slots to build before reading.
    private static string Serialize()
    {
        // Contents are written only while a bag is worn. If writing them throws, the kind is still
        // written with empty JSON, so a later load restores the bag empty. For example, no bag
        // gives "0\n".
        string json = "";
        try { if (_slots != null && Worn > 0) json = new ItemSet(_slots).GetJSON(); }
        catch (Exception e) { Kit.Log?.Warning("Couldn't write the bag's contents: " + e.Message); }
        return Worn + "\n" + json;
    }

    private static void Deserialize(string s)
    {
        // Deserialize starts from no bag, so every early return below leaves Worn at 0 and no
        // slots.
        Worn = 0;
        Rebuild(0, null);
        if (string.IsNullOrEmpty(s)) return;

        int nl = s.IndexOf('\n');
        // Without a newline the whole string is read as the kind. A non-number, or a kind
        // BagModels.Get doesn't know, ends with no bag.
        if (!int.TryParse(nl < 0 ? s : s.Substring(0, nl), out int kind)) return;
        BagKind k = BagModels.Get(kind);
        if (k == null) return;

        Worn = kind;
        // The slots must exist at the right count before LoadTo can fill them.
        Rebuild(Capacity(kind), null);

        string json = nl < 0 ? "" : s.Substring(nl + 1);
        if (json.Length == 0) return;
        try
        {
            if (ItemSet.TryDeserialize(json, out DeserializedItemSet set) && set != null)
                set.LoadTo(_slots);
            else
                Kit.Log?.Warning("The bag's contents couldn't be read.");
        }
        catch (Exception e) { Kit.Log?.Warning("The bag's contents couldn't be read: " + e.Message); }
    }

    private static bool _dirty;
    private static float _nextGuestSave;
    private static float _nextAttach, _nextLabel;
    private static string _guestSaved, _shared;
    private static GameObject _mine;
    private static int _mineKind;

    public static void Load()
    {
        // Hosts read from FortifyApi's saved data, and guests read from the file tied to the lobby
        // owner. For guests, the state just loaded is recorded in _guestSaved so the autosave in
        // Update doesn't write it straight back.
        _loaded = true;
        _guestSaved = null; _shared = null; _dirty = false;
        Deserialize(FybCommon.FortifyApi.IsGuest ? ReadGuestFile() : FybCommon.FortifyApi.GetData(DataKey));
        _guestSaved = FybCommon.FortifyApi.IsGuest ? Serialize() : null;
        if (Worn > 0) Kit.Log?.Msg($"Wearing the {BagModels.Get(Worn).Name} ({Items().Count} of {Capacity(Worn)} slots used).");
    }

    public static void Save()
    {
        // Guests never write to the host's data. Their bag is written to the guest file in Unload
        // and in Update instead.
        if (!_loaded || FybCommon.FortifyApi.IsGuest) return;
        FybCommon.FortifyApi.SetData(DataKey, Serialize());
    }

    public static void Unload()
    {
        // The guest file is written before anything is cleared, because Serialize reads Worn and
        // _slots. Clearing _shared afterwards makes the worn kind get published again after the
        // next load.
        if (_loaded && FybCommon.FortifyApi.IsGuest) WriteGuestFile(Serialize());
        CloseMenu();
        Worn = 0;
        Rebuild(0, null);
        _loaded = false; _menuOpen = false;
        if (_mine != null) UnityEngine.Object.Destroy(_mine);
        _mine = null; _mineKind = 0;
        foreach (var e in Others.Values) if (e.go != null) UnityEngine.Object.Destroy(e.go);
        Others.Clear();
        _shared = null;
    }

    // ---------- guest file (cloud keeps only the host's bag) ----------

    private static string GuestFile()
    {
        try
        {
            // There is one file per lobby owner's Steam ID under UserData/Backpacks/Coop, so a
            // guest keeps a separate bag for each host. Outside a lobby, or if any step throws,
            // this returns null and callers neither read nor write.
            if (Lobby.Instance == null || FybCommon.Shared.LobbyId() == 0) return null;
            CSteamID owner = SteamMatchmaking.GetLobbyOwner(new CSteamID { m_SteamID = FybCommon.Shared.LobbyId() });
            if (owner.m_SteamID == 0) return null;
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "Backpacks", "Coop");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, owner.m_SteamID + ".txt");
        }
        catch { return null; }
    }

    private static string ReadGuestFile()
    {
        string p = GuestFile();
        // A missing file gives null, which Deserialize treats as no bag.
        try { return p != null && File.Exists(p) ? File.ReadAllText(p) : null; } catch { return null; }
    }

    private static void WriteGuestFile(string s)
    {
        string p = GuestFile();
        if (p == null) return;
        try
        {
            // The data is written to a .tmp file and then moved over the target, so a failed write
            // leaves the previous file in place. _guestSaved changes only on success, so the
            // autosave retries a failed write.
            string tmp = p + ".tmp";
            File.WriteAllText(tmp, s);
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
            _guestSaved = s;
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't keep your bag: " + e.Message); }
    }

    public static void Update()
    {
        var p = Player.Local;
        // Nothing runs until a local player exists, and Load is done on the first such frame.
        // Conflict.Check gets the configured key rather than OpenKey, so a clash is judged against
        // what the player chose.
        if (p == null) return;
        if (!_loaded) Load();
        Conflict.Check(FybCommon.Keys.Parse(BagCore.OpenKey?.Value, KeyCode.B));

        UpdateKey(p);
        UpdateMine(p);
        UpdateShare();
        // Guests check every 3 seconds and write only when the serialized text differs from the
        // last successful write.
        if (FybCommon.FortifyApi.IsGuest && Time.unscaledTime > _nextGuestSave)
        {
            _nextGuestSave = Time.unscaledTime + 3f; _dirty = false;
            string now = Serialize();
            if (now != _guestSaved) WriteGuestFile(now);
        }
    }

    private static void UpdateKey(Player player)
    {
        // While the bag's menu is open, a tap of the key closes it. Otherwise, a press released
        // before 0.3 s opens the bag, and a hold reaching 1.1 s takes it off.
        KeyCode key = OpenKey;

        if (_menuOpen)
        {
            bool open = false;
            // Property getter can throw if the singleton is mid-teardown; never propagate out
            // of Update — it runs every frame until the menu state changes.
            try { open = StorageMenu.Instance != null && StorageMenu.Instance.IsOpen; } catch { }
            // The menu was closed some other way, so the grid layout is restored and the bag is
            // marked changed.
            if (!open) { _menuOpen = false; _dirty = true; PutGridBack(); return; }

            // Setting _heldFor to -1 and _heldUsed to true makes the hold logic ignore this same
            // press until the key is released.
            if (FybCommon.FortifyApi.KeyDown(key)) { CloseMenu(); _heldFor = -1f; _heldUsed = true; return; }

            if (Time.unscaledTime > _nextLabel)
            {
                // Keep the subtitle's used/capacity slot count current.
                _nextLabel = Time.unscaledTime + 0.25f;
                try
                {
                    TextMeshProUGUI l = StorageMenu.Instance.SubtitleLabel;
                    if (l != null && _slots != null)
                        l.text = $"{Items().Count} of {_slots.Count} slots used";
                }
                catch { /* cosmetic */ }
            }
            return;
        }

        // Hold to take the bag off (blocked while anything is in it, so you can't erase your things).
        if (FybCommon.FortifyApi.KeyHeld(key) && !FybCommon.FortifyApi.KeyHeld(KeyCode.LeftAlt))
        {
            if (_heldFor < 0f)
            {
                // A hold only starts on the frame the key goes down. It also won't start if that
                // press was already used or Placement.UiBusy reports the UI as busy, so a key
                // carried in from elsewhere does nothing.
                if (!FybCommon.FortifyApi.KeyDown(key) || _heldUsed || Placement.UiBusy(player)) return;
                _heldFor = 0f;
            }
            _heldFor += Time.unscaledDeltaTime;
            var wearing = BagModels.Get(Worn);
            if (wearing != null && _heldFor > 0.3f && !_heldUsed)
            {
                if (Items().Count > 0) { Say($"Empty your {wearing.Name} first, then hold {key} to take it off.", 2.5f); _heldUsed = true; }
                else Say($"Taking off your {wearing.Name}... {Mathf.Clamp01((_heldFor - 0.3f) / 0.8f) * 100f:0}%", 0.2f);
            }
            if (_heldFor >= 1.1f && !_heldUsed) { _heldUsed = true; TakeOff(); }
        }
        else
        {
            // A release before 0.3 s that triggered nothing counts as a tap and opens the bag.
            // Every release resets the hold state.
            if (_heldFor >= 0f && !_heldUsed && _heldFor < 0.3f) Open(player);
            _heldFor = -1f; _heldUsed = false;
        }
    }

    public static void Open(Player player)
    {
        BagKind k = BagModels.Get(Worn);
        if (k == null) { Say("You're not wearing a bag. The hardware stores sell them.", 3f); return; }
        // Slots are built on demand if they are missing. The bag won't open over a storage menu
        // that is already open.
        if (_slots == null) Rebuild(Capacity(Worn), null);

        try
        {
            StorageMenu m = StorageMenu.Instance;
            if (m == null || m.IsOpen) return;
            int used = Items().Count;
            m.Open(_iface, k.Name, $"{used} of {_slots.Count} slots used", null);
            _menuOpen = true;
            try
            {
                int cells = _slots.Count;
                // Up to 8 cells use min(4, cells) columns, and more cells use half the count
                // rounded up. For example, 6 cells give 4 columns, 10 give 5, and 15 give 8.
                int cols = cells <= 8 ? Mathf.Min(4, cells) : Mathf.CeilToInt(cells / 2f);
                StorageGrid.Columns(m, cols, cells);
            }
            catch { }
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't open the bag: " + e.Message); Say("The bag wouldn't open.", 2f); }
    }

    // Put the storage menu's grid back the way it was.
    private static void PutGridBack()
    {
        StorageGrid.Restore();
    }

    public static void CloseMenu()
    {
        // The grid is restored even when the bag's menu wasn't open. The storage menu itself is
        // closed only if it was opened for the bag.
        PutGridBack();
        if (!_menuOpen) return;
        _menuOpen = false;
        try { StorageMenu m = StorageMenu.Instance; if (m != null && m.IsOpen) m.Close(); } catch { }
        _dirty = true;
    }

    // Called while a bag is in hand: prompt to wear it.
    public static bool HeldInHand(ItemSpec spec, Camera cam, Player player, out string hint)
    {
        // Returns false only when the held item isn't a bag kind. Otherwise it returns true with a
        // prompt. A swap is refused when the current bag holds more items than the new kind's
        // capacity, for example 9 items into a 6-slot bag. Failing that, a primary click calls
        // Wear.
        BagKind k = BagModels.ById(spec.Id);
        hint = null;
        if (k == null) return false;
        BagKind worn = BagModels.Get(Worn);
        int cap = Capacity(k.Index);
        int items = Items().Count;

        if (worn == k)
        {
            hint = $"You're already wearing a {k.Name}. [{OpenKey}] Open it";
            return true;
        }
        if (worn != null && items > cap)
        {
            hint = $"Your {worn.Name} has {items} things in it and the {k.Name} only holds {cap}. Take some out first.";
            return true;
        }

        hint = worn == null ? $"[Click] Put on the {k.Name} ({cap} slots)" : $"[Click] Swap your {worn.Name} for the {k.Name} ({cap} slots)";
        if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) Wear(k);
        return true;
    }

    // Takes one bag from the equipped slot and puts the old one in your pockets.
    // If there's no room for the old one the swap doesn't happen.
    private static void Wear(BagKind k)
    {
        PlayerInventory inv = PlayerInventory.Instance;
        HotbarSlot slot = (inv != null) ? inv.equippedSlot : null;
        // The equipped hotbar item must still be this bag, compared by ID without regard to case.
        if (slot == null || slot.ItemInstance == null || !string.Equals(slot.ItemInstance.ID, k.Id, StringComparison.OrdinalIgnoreCase)) return;

        BagKind old = BagModels.Get(Worn);
        ItemInstance oldItem = null;
        if (old != null)
        {
            var def = Registry.GetItem<ItemDefinition>(old.Id);
            oldItem = def?.GetDefaultInstance(1);
            // The room check is only made when the equipped stack holds more than one. The bag is
            // removed from the stack before the old bag is added, so a stack of one frees its own
            // slot.
            if (oldItem != null && slot.Quantity > 1 && !inv.CanItemFitInInventory(oldItem, 1)) { Say("No room in your pockets for the bag you're wearing.", 2.5f); return; }
        }

        // Items must be read before Rebuild, because Rebuild clears the old slots.
        var items = Items();                       // before we rebuild
        slot.ChangeQuantity(-1, false);
        if (oldItem != null) inv.AddItemToInventory(oldItem);
        // Items move into the new bag in slot order. HeldInHand has already refused the swap when
        // they outnumber the new capacity.
        Rebuild(Capacity(k.Index), items);
        Worn = k.Index;
        _dirty = true;
        Say(old == null ? $"You put on the {k.Name}. Tap {OpenKey} to open it." : $"Your things are in the {k.Name} now. Tap {OpenKey} to open it.", 4f);
    }

    private static void TakeOff()
    {
        BagKind k = BagModels.Get(Worn);
        if (k == null) return;
        // Rebuild(0) would clear the slots, so taking the bag off is refused while anything is
        // inside. The bag only goes back to the inventory if it fits.
        if (Items().Count > 0) { Say($"Empty your {k.Name} first.", 2.5f); return; }

        PlayerInventory inv = PlayerInventory.Instance;
        var def = Registry.GetItem<ItemDefinition>(k.Id);
        ItemInstance inst = def?.GetDefaultInstance(1);
        if (inv == null || inst == null) return;
        if (!inv.CanItemFitInInventory(inst, 1)) { Say("No room in your pockets for the bag.", 2.5f); return; }

        inv.AddItemToInventory(inst);
        Worn = 0; Rebuild(0, null);
        _dirty = true;
        Say($"You took off the {k.Name}.", 2.5f);
    }

    // The police take anything illegal that isn't packaged stealthily enough.
    // Returns how many went.
    public static int Confiscate(int maxStealth)
    {
        // An item is taken when its definition isn't Legal, unless it is a product whose packaging
        // stealth level is above maxStealth. For example, maxStealth 1 spares level-2 packaging
        // and takes level 1. A slot that throws while being checked is left alone.
        if (_slots == null || Worn == 0) return 0;
        int taken = 0;
        for (int i = 0; i < _slots.Count; i++)
        {
            ItemSlot slot = _slots[i];
            ItemInstance inst = slot?.ItemInstance;
            if (inst == null) continue;
            try
            {
                ItemDefinition def = inst.Definition;
                if (def == null || def.legalStatus == ELegalStatus.Legal) continue;
                var product = inst.TryCast<ProductItemInstance>();
                if (product != null && product.AppliedPackaging != null && (int)product.AppliedPackaging.StealthLevel > maxStealth) continue;
                slot.ClearStoredInstance(true);
                taken++;
            }
            catch { }
        }
        if (taken > 0)
        {
            _dirty = true;
            FybCommon.FortifyApi.Notify("Backpacks", $"The police emptied {taken} thing{(taken == 1 ? "" : "s")} out of your {BagModels.Get(Worn).Name}.");
        }
        return taken;
    }

    // ---------- worn on the local player's back ----------

    // The body parts a worn bag is placed against.
    private sealed class Rig
    {
        public Transform Root;			// the avatar's transform
        /// <summary>
        /// Any of these can be null if reading the avatar's bones threw. Place falls back when they
        /// are.
        /// </summary>
        public Transform Left, Right, Spine;
    }
    /// <summary>
    /// Keyed by the bag object's instance ID, this holds local and remote bags alike. LateUpdate
    /// drops entries whose object or avatar is gone.
    /// </summary>
    private static readonly Dictionary<int, (GameObject go, Rig rig)> Rigs = new Dictionary<int, (GameObject, Rig)>();

    private static void UpdateMine(Player p)
    {
        // The model is rebuilt when the worn kind changes or it has lost its parent. Attaching is
        // tried at most once a second, so a missing avatar isn't retried every frame. Resetting
        // _nextMirror gives a new model its layer and shadow settings on the next frame.
        if (_mine != null && (_mineKind != Worn || _mine.transform.parent == null)) { UnityEngine.Object.Destroy(_mine); _mine = null; }
        if (_mine == null && Worn > 0 && Time.unscaledTime > _nextAttach) { _nextAttach = Time.unscaledTime + 1f; _mine = Attach(p, Worn); _mineKind = Worn; _nextMirror = 0f; }
        if (_mine == null) return;

        // Hide the bag in a vehicle or on a skateboard.
        bool visible = true;
        try { visible = !p.IsInVehicle && p.ActiveSkateboard == null; } catch { }
        if (_mine.activeSelf != visible) _mine.SetActive(visible);
        if (Time.unscaledTime > _nextMirror) { _nextMirror = Time.unscaledTime + 0.5f; Mirror(p, _mine); }
    }

    private static float _nextMirror;

    // Either show our own bag outright, or give it the body's layer and shadow mode so it
    // shows and hides along with the local body.
    private static void Mirror(Player p, GameObject bag)
    {
        if (BagCore.ShowOwn)
        {
            SetLayerAll(bag.transform, 0);
            foreach (var rend in bag.GetComponentsInChildren<Renderer>(true)) rend.shadowCastingMode = ShadowCastingMode.On;
            return;
        }

        // The first skinned mesh under the body container, or under the avatar if there is none,
        // sets the layer and shadow mode. If no mesh is found, the bag keeps its current settings.
        SkinnedMeshRenderer bodyRend = null;
        try
        {
            Avatar a = p.Avatar;
            Transform anchor = a == null ? null : (a.BodyContainer != null ? a.BodyContainer : a.transform);
            if (anchor != null) bodyRend = anchor.GetComponentInChildren<SkinnedMeshRenderer>(true);
        }
        catch { }
        if (bodyRend == null) return;

        int layer = bodyRend.gameObject.layer;
        var cast = bodyRend.shadowCastingMode;
        if (bag.layer != layer) SetLayerAll(bag.transform, layer);
        foreach (var rend in bag.GetComponentsInChildren<Renderer>(true)) if (rend.shadowCastingMode != cast) rend.shadowCastingMode = cast;
    }

    private static void SetLayerAll(Transform t, int layer) { t.gameObject.layer = layer; for (int i = 0; i < t.childCount; i++) SetLayerAll(t.GetChild(i), layer); }

    private static GameObject Attach(Player p, int kind)
    {
        // The model is parented to the avatar root without keeping its world position, registered
        // in Rigs, and placed once right away. Returns null when the kind, player, avatar or model
        // is missing.
        BagKind k = BagModels.Get(kind);
        if (k == null || p == null) return null;
        Avatar a = null;
        try { a = p.Avatar; } catch { }
        if (a == null) return null;

        var rig = new Rig { Root = a.transform };
        try { rig.Spine = a.MiddleSpine; rig.Left = a.LeftShoulder; rig.Right = a.RightShoulder; } catch { }

        GameObject go = BagModels.Worn(k);
        if (go == null) return null;
        go.transform.SetParent(rig.Root, false);
        Rigs[go.GetInstanceID()] = (go, rig);
        Place(go.transform, rig);
        return go;
    }

    // Between the shoulders, moved down and back by the fit settings, facing the way the
    // body faces.
    private static void Place(Transform t, Rig r)
    {
        // The anchor point is the midpoint of both shoulders. Without them, it is the middle
        // spine, or 1.1 above the root, raised by 0.3. For example, shoulders at height 1.5 with
        // FitUp 0.2 put the bag at 1.3.
        Transform root = r.Root;
        Vector3 up = root.up, fwd = root.forward;
        Vector3 shoulders = (r.Left != null && r.Right != null)
            ? (r.Left.position + r.Right.position) * 0.5f
            : (r.Spine != null ? r.Spine.position : root.position + up * 1.1f) + up * 0.3f;
        t.SetPositionAndRotation(
            shoulders - up * BagCore.FitUp - fwd * BagCore.FitBack,
            Quaternion.LookRotation(fwd, up));
    }

    // Re-place every worn bag after the body has animated so it doesn't lag behind,
    // and forget bags that are gone.
    public static void LateUpdate()
    {
        if (Rigs.Count == 0) return;
        List<int> dead = null;
        foreach (var kv in Rigs)
        {
            var e = kv.Value;
            // Dead entries are collected and removed after the loop, because the dictionary can't
            // change while it is enumerated. Hidden bags are not moved.
            if (e.go == null || e.rig.Root == null) { (dead ??= new List<int>()).Add(kv.Key); continue; }
            if (e.go.activeSelf) Place(e.go.transform, e.rig);
        }
        if (dead != null) foreach (var k in dead) Rigs.Remove(k);
    }

    // ---------- seen by everyone else ----------

    private static readonly Dictionary<IntPtr, (GameObject go, int kind)> Others = new Dictionary<IntPtr, (GameObject, int)>();
    private static float _nextShare;

    private static bool InLobby(out CSteamID lobby)
    {
        // Fills lobby whenever a lobby ID exists, but returns true only when more than one player
        // is present. Any exception counts as not in a lobby.
        lobby = default;
        try
        {
            Lobby l = Lobby.Instance;
            if (l == null || !l.IsInLobby || FybCommon.Shared.LobbyId() == 0) return false;
            lobby = new CSteamID { m_SteamID = FybCommon.Shared.LobbyId() };
            return l.PlayerCount > 1;
        }
        catch { return false; }
    }

    private static void UpdateShare()
    {
        // Runs once a second. Outside a multi-player lobby, all remote models are destroyed and
        // _shared is cleared, so the kind is published again on joining.
        if (Time.unscaledTime < _nextShare) return;
        _nextShare = Time.unscaledTime + 1f;

        if (!InLobby(out CSteamID lobby))
        {
            if (Others.Count > 0) { foreach (var e in Others.Values) if (e.go != null) UnityEngine.Object.Destroy(e.go); Others.Clear(); }
            _shared = null;
            return;
        }

        try
        {
            string mine = Worn.ToString();
            // The kind is written to this player's lobby member data only when it differs from
            // what was last written.
            if (mine != _shared) { SteamMatchmaking.SetLobbyMemberData(lobby, "wsbp", mine); _shared = mine; }

            var data = new Dictionary<string, int>();
            int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < n; i++)
            {
                CSteamID m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                // Members whose value isn't a number are left out. The map is keyed by Steam ID as
                // a decimal string and matched against each player's PlayerCode, so a player
                // missing from it gets kind 0.
                if (int.TryParse(SteamMatchmaking.GetLobbyMemberData(lobby, m, "wsbp"), out int kind)) data[m.m_SteamID.ToString()] = kind;
            }

            var live = new HashSet<IntPtr>();
            var all = Player.PlayerList;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var q = all[i];
                if (q == null || q.IsLocalPlayer) continue;
                live.Add(q.Pointer);
                int kind = 0;
                try { if (q.PlayerCode != null) data.TryGetValue(q.PlayerCode, out kind); } catch { }

                Others.TryGetValue(q.Pointer, out var e);
                // A model is destroyed when the kind changed or it lost its parent. A kind of 0
                // leaves the entry without a model.
                if (e.go != null && (e.kind != kind || e.go.transform.parent == null)) { UnityEngine.Object.Destroy(e.go); e = default; }
                if (e.go == null && kind > 0) e = (Attach(q, kind), kind);
                if (e.go != null)
                {
                    bool visible = true;
                    try { visible = !q.IsInVehicle && q.ActiveSkateboard == null; } catch { }
                    if (e.go.activeSelf != visible) e.go.SetActive(visible);
                }
                // The entry is stored even without a model, so it is replaced in place on the next
                // pass.
                Others[q.Pointer] = e;
            }

            // Removals are collected first, because Others can't change while it is enumerated.
            var gone = new List<IntPtr>();
            foreach (var kv in Others)
                if (!live.Contains(kv.Key)) { if (kv.Value.go != null) UnityEngine.Object.Destroy(kv.Value.go); gone.Add(kv.Key); }
            foreach (var k in gone) Others.Remove(k);
        }
        catch { }
    }

    // Dev round trip: serialize, then read it back, the same path a save and load take.
    public static void DevRoundTrip()
    {
        // The live bag is replaced with what was read back, so a lossy round trip shows as a lower
        // count, for example "5 -> 3".
        int before = Items().Count;
        string data = Serialize();
        Deserialize(data);
        Kit.Log?.Msg($"Dev: bag saved and read back ({before} -> {Items().Count} things, {data.Length} characters).");
    }

    // Dev: rebuild the bag's attachment so changed fit constants take effect without
    // wearing it again.
    public static void DevFit()
    {
        // Destroying the model and zeroing _nextAttach makes UpdateMine attach and place a fresh
        // one on the next frame. The old entry leaves Rigs in LateUpdate once its object is gone.
        if (_mine != null) UnityEngine.Object.Destroy(_mine);
        _mine = null; _nextAttach = 0f;
    }

    /// <summary>
    /// -1 means no hold is in progress. Otherwise it is the number of seconds the key has been
    /// held.
    /// </summary>
    private static float _heldFor = -1f;

    // Looks for another backpack mod once, reads its open key, and tells the player
    // when it clashes with ours.
    private static class Conflict
    {
        /// <summary>
        /// Stays None unless another backpack mod is found. OpenKey switches to K when the
        /// configured key equals it.
        /// </summary>
        public static KeyCode Key;
        private static bool _checked, _told;

        public static void Check(KeyCode mine)
        {
            // The scan runs once per session and skips this mod's own entry. The first other mod
            // whose name contains "backpack" (any case) is used.
            if (!_checked)
            {
                _checked = true;
                try
                {
                    foreach (var m in MelonTypeBase<MelonMod>.RegisteredMelons)
                    {
                        if (m == null || m.Info == null) continue;
                        if (m.Info.Name == "Backpacks" && m.Info.Author == "EldeLio") continue;   // ourselves
                        if (m.Info.Name.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) < 0) continue;   // a real backpack mod, not any installed mod
                        KeyCode theirs = KeyCode.B;
                        // Read their key from their config without adding a reference to them.
                        try
                        {
                            // Their key defaults to B. It is taken from the value after '=' on any
                            // line starting with ToggleKey in Backpack.cfg, with quotes stripped,
                            // and a later such line overrides an earlier one. For example,
                            // ToggleKey = "N" gives N.
                            string p = Path.Combine(MelonEnvironment.UserDataDirectory, "Backpack.cfg");
                            if (File.Exists(p))
                                foreach (string raw in File.ReadAllLines(p))
                                {
                                    string l = raw.Trim();
                                    if (l.StartsWith("ToggleKey", StringComparison.OrdinalIgnoreCase))
                                    {
                                        int eq = l.IndexOf('=');
                                        if (eq > 0) theirs = FybCommon.Keys.Parse(l.Substring(eq + 1).Trim().Trim('"'), KeyCode.B);
                                    }
                                }
                        }
                        catch { }
                        Key = theirs;
                        Kit.Log?.Msg($"Another backpack mod ({m.Info.Name}) is installed. It opens with {theirs}" +
                            (mine == theirs ? ", so this one opens with K. You can change the key in Mod Settings." : "."));
                        break;
                    }
                }
                catch (Exception e) { Kit.Log?.Warning("Couldn't check for other backpack mods: " + e.Message); }
            }
            // The in-game notice is shown once, and only when the configured key really clashes.
            if (!_told && Key != KeyCode.None && mine == Key)
            {
                _told = true;
                FybCommon.FortifyApi.Notify("Backpacks", $"Another backpack mod already uses {Key}, so your bag opens with K.");
            }
        }
    }
}
