using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace WoodKit;

// Called each frame while the item is in the local player's hand. True when it handled the item;
// the hint is shown until the next frame.
internal delegate bool HeldInHand(ItemSpec spec, Camera cam, Player player, out string hint);

// An item that the mod adds to the game.
internal sealed class ItemSpec
{
    public string Id, Name;
    public float Price;
    public string Shop;   // sold in every shop whose name holds this
    public HeldInHand Held;
}

internal static class Kit
{
    public static MelonLogger.Instance Log;
    public static readonly List<ItemSpec> Items = new();
    public static string HeldHint { get; private set; }

    // Each spec becomes an item of the game (unless its id is there already) and is listed once in
    // every shop whose name holds its shop's.
    public static void AddItems()
    {
        foreach (ItemSpec spec in Items)
        {
            var def = Registry.GetItem<ItemDefinition>(spec.Id);
            if (def == null)
            {
                def = ScriptableObject.CreateInstance<StorableItemDefinition>();
                def.ID = spec.Id; def.Name = spec.Name; def.legalStatus = ELegalStatus.Legal;
                Registry.AddToRegistry(def);
            }
            foreach (ShopInterface shop in ShopInterface.AllShops)
                if (shop.ShopName.Contains(spec.Shop) && !shop.Listings.Exists(l => l.Item == def))
                    shop.Listings.Add(new ShopListing { Item = def, Price = spec.Price });
        }
    }

    // Hands the local player's equipped item to its spec's handler.
    public static void CheckHeld()
    {
        HeldHint = null;
        Player p = Player.Local;
        ItemInstance item = p == null ? null : PlayerInventory.Instance?.equippedSlot?.ItemInstance;
        if (item == null) return;
        foreach (ItemSpec spec in Items)
            if (string.Equals(spec.Id, item.ID, StringComparison.OrdinalIgnoreCase) && spec.Held(spec, Camera.main, p, out string hint))
            {
                HeldHint = hint;
                return;
            }
    }
}

internal static class Placement
{
    public static bool UiBusy(Player player) => GameInput.IsTyping || (StorageMenu.Instance != null && StorageMenu.Instance.IsOpen);
}

// Lays the storage menu's grid out for a container, and puts it back afterwards.
internal static class StorageGrid
{
    private static GridLayoutGroup _grid;
    private static Il2CppReferenceArray<ItemSlotUI> _cells;
    private static int _columns;

    public static void Columns(StorageMenu menu, int cols, int cells)
    {
        if (_grid == null) { _grid = menu.SlotGridLayout; _columns = _grid.constraintCount; _cells = menu.SlotsUIs; }
        _grid.constraintCount = cols;
        for (int i = 0; i < _cells.Length; i++) _cells[i].gameObject.SetActive(i < cells);
    }

    public static void Restore()
    {
        if (_grid == null) return;
        _grid.constraintCount = _columns;
        for (int i = 0; i < _cells.Length; i++) _cells[i].gameObject.SetActive(true);
        _grid = null;
    }
}
