using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.ItemFramework;

namespace BackpacksMod;

// The bag's slot owner, injected into Il2Cpp with the IItemSlotOwner interface so the storage
// menu can read its slots.
internal class BagSlots : Il2CppSystem.Object
{
    public BagSlots(IntPtr pointer) : base(pointer) { }

    public BagSlots() : base(ClassInjector.DerivedConstructorPointer<BagSlots>())
    {
        ClassInjector.DerivedConstructorBody(this);
    }

    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new();
}
