// Stand-in for the game itself: items and the registry, slots, the player's inventory, the storage
// menu, shops, notifications, saves, the co-op lobby, players with avatars and the police search.
// Everything lives in memory; the host (example/) builds the world and drives it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Core.Packaging;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne
{
    public static class Registry
    {
        private static readonly Dictionary<string, ItemDefinition> Items = new(StringComparer.OrdinalIgnoreCase);
        public static T GetItem<T>(string id) where T : ItemDefinition => Items.TryGetValue(id, out var d) ? d as T : null;
        public static void AddToRegistry(ItemDefinition definition) => Items[definition.ID] = definition;
    }

    public static class GameInput
    {
        public enum ButtonCode { PrimaryClick }
        public static bool IsTyping;  // the chat is open
        public static bool GetButtonDown(ButtonCode button) => button == ButtonCode.PrimaryClick && Input.GetKeyDown(KeyCode.Mouse0);
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum ELegalStatus { Legal, Illegal }
}

namespace Il2CppScheduleOne.Core.Packaging
{
    public enum EStealthLevel { None, Low, Medium, High }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID, Name;
        public int StackLimit = 10;
        public ELegalStatus legalStatus;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new() { Definition = this, Quantity = quantity };
    }

    public class StorableItemDefinition : ItemDefinition { }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;
        public string ID => Definition.ID;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public IItemSlotOwner SlotOwner { get; private set; }
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;

        public void SetSlotOwner(IItemSlotOwner owner) => SlotOwner = owner;
        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;
        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;

        public void ChangeQuantity(int change, bool _internal = false)
        {
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ClearStoredInstance();
        }
    }

    public class HotbarSlot : ItemSlot { }

    // The wrapper of an Il2Cpp interface: its members are those of the object behind the pointer.
    public class IItemSlotOwner : Il2CppSystem.Object
    {
        public IItemSlotOwner(IntPtr pointer) : base(pointer) { }
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots =>
            (Il2CppSystem.Collections.Generic.List<ItemSlot>)ClassInjector.Call(Pointer, typeof(IItemSlotOwner), nameof(ItemSlots));
    }
}

namespace Il2CppScheduleOne.Product
{
    public class ProductDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance { Definition = this, Quantity = quantity };
    }

    public class ProductItemInstance : ItemInstance { public PackagingDefinition AppliedPackaging; }

    public class PackagingDefinition : StorableItemDefinition { public EStealthLevel StealthLevel; }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public record ItemData(string ID, int Quantity, string Packaging);

    // A list of slots' contents as JSON: each slot's item id, quantity and packaging, or null.
    public class ItemSet
    {
        private readonly List<ItemData> _items = new();

        public ItemSet(List<ItemSlot> slots)
        {
            foreach (ItemSlot s in slots)
                _items.Add(s.ItemInstance is ItemInstance i ? new ItemData(i.ID, i.Quantity, (i as ProductItemInstance)?.AppliedPackaging?.ID) : null);
        }

        public string GetJSON() => JsonSerializer.Serialize(_items);

        public static bool TryDeserialize(string json, out DeserializedItemSet set)
        {
            set = null;
            try { set = new DeserializedItemSet { Items = JsonSerializer.Deserialize<ItemData[]>(json) }; }
            catch (JsonException) { return false; }
            return set.Items != null;
        }
    }

    public class DeserializedItemSet
    {
        public ItemData[] Items;

        // Rebuilds each item through the Registry into the slot of the same index.
        public void LoadTo(List<ItemSlot> slots)
        {
            for (int i = 0; i < Items.Length && i < slots.Count; i++)
            {
                ItemData d = Items[i];
                ItemInstance item = d == null ? null : Registry.GetItem<ItemDefinition>(d.ID)?.GetDefaultInstance(d.Quantity);
                if (item is ProductItemInstance p && d.Packaging != null) p.AppliedPackaging = Registry.GetItem<PackagingDefinition>(d.Packaging);
                if (item != null) slots[i].SetStoredItem(item);
            }
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public static class SaveManager
    {
        // The game writes its own data here; that part is not stood in for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save() { }
    }

    public class LoadManager
    {
        public static LoadManager Instance;
        public string LoadedGameFolderPath;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity { public const int MAX_SLOTS = 20; }
}

namespace Il2CppScheduleOne.UI
{
    public class ItemSlotUI : MonoBehaviour { public ItemSlot assignedSlot; }

    public class StorageMenu
    {
        public static StorageMenu Instance;
        public bool IsOpen { get; private set; }
        public readonly TextMeshProUGUI TitleLabel = new(), SubtitleLabel = new();
        public readonly Il2CppReferenceArray<ItemSlotUI> SlotsUIs;
        public readonly GridLayoutGroup SlotGridLayout;

        public StorageMenu(int cells, int columns)
        {
            SlotGridLayout = new GameObject("Slots").AddComponent<GridLayoutGroup>();
            SlotGridLayout.constraintCount = columns;
            var ui = new ItemSlotUI[cells];
            for (int i = 0; i < cells; i++)
            {
                ui[i] = new GameObject("Slot").AddComponent<ItemSlotUI>();
                ui[i].transform.SetParent(SlotGridLayout.transform);
            }
            SlotsUIs = new Il2CppReferenceArray<ItemSlotUI>(ui);
        }

        public void Open(IItemSlotOwner owner, string title, string subtitle, StorageEntity entity)
        {
            var slots = owner.ItemSlots;
            for (int i = 0; i < SlotsUIs.Length; i++) SlotsUIs[i].assignedSlot = i < slots.Count ? slots[i] : null;
            TitleLabel.text = title;
            SubtitleLabel.text = subtitle;
            IsOpen = true;
        }

        public void Close() => IsOpen = false;
    }

    public class NotificationsManager
    {
        public static NotificationsManager Instance;
        public readonly List<string> Shown = new();
        public void SendNotification(string title, string subtitle) => Shown.Add(title + ": " + subtitle);
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing
    {
        public ItemDefinition Item;
        public float Price;
    }

    public class ShopInterface
    {
        public static readonly List<ShopInterface> AllShops = new();
        public string ShopName;
        public readonly List<ShopListing> Listings = new();
    }
}

namespace Il2CppScheduleOne.Networking
{
    public class Lobby
    {
        public static Lobby Instance;
        public CSteamID LobbySteamID;
        public bool IsInLobby => LobbySteamID.m_SteamID != 0;
        public bool IsHost => !IsInLobby || SteamMatchmaking.GetLobbyOwner(LobbySteamID).m_SteamID == SteamMatchmaking.LocalUser;
        public int PlayerCount => IsInLobby ? SteamMatchmaking.GetNumLobbyMembers(LobbySteamID) : 1;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Transform BodyContainer, MiddleSpine, LeftShoulder, RightShoulder;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public static readonly Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();
        public string PlayerCode;
        public bool IsInVehicle;
        public MonoBehaviour ActiveSkateboard;
        public AvatarFramework.Avatar Avatar;
        public bool IsLocalPlayer => this == Local;
    }

    public class PlayerInventory
    {
        public static PlayerInventory Instance;
        public readonly List<HotbarSlot> hotbarSlots = new();
        public HotbarSlot equippedSlot;

        public PlayerInventory(int slots) { for (int i = 0; i < slots; i++) hotbarSlots.Add(new HotbarSlot()); }

        private static bool Stacks(ItemInstance a, ItemInstance b) =>
            a.ID == b.ID && (a as ProductItemInstance)?.AppliedPackaging == (b as ProductItemInstance)?.AppliedPackaging;

        // An empty slot takes a whole stack; one holding the same item fills up to the stack limit.
        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            int room = 0;
            foreach (HotbarSlot s in hotbarSlots)
                room += s.ItemInstance == null ? item.Definition.StackLimit : Stacks(s.ItemInstance, item) ? item.Definition.StackLimit - s.Quantity : 0;
            return room >= quantity;
        }

        public void AddItemToInventory(ItemInstance item)
        {
            foreach (HotbarSlot s in hotbarSlots)
                if (s.ItemInstance != null && item.Quantity > 0 && Stacks(s.ItemInstance, item))
                {
                    int n = Math.Min(item.Quantity, item.Definition.StackLimit - s.Quantity);
                    s.ChangeQuantity(n);
                    item.Quantity -= n;
                }
            if (item.Quantity > 0) hotbarSlots.Find(s => s.ItemInstance == null)?.SetStoredItem(item);
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public static class BodySearch
    {
        // The police search the one searched, seeing through packaging up to maxStealthLevel. The
        // game's own search of the pockets is not stood in for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Search(Player searched, EStealthLevel maxStealthLevel) { }
    }
}
