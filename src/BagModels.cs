using System;
using UnityEngine;

namespace BackpacksMod;

internal sealed class BagKind
{
    public int Index;   // 1.., what Bag.Worn holds
    public string Id, Name;
    public int Slots;
    public float Price;
}

internal static class BagModels
{
    private static readonly BagKind[] Kinds =
    {
        new BagKind { Index = 1, Id = "backpack_small", Name = "Small Backpack", Slots = 8, Price = 150f },
        new BagKind { Index = 2, Id = "backpack", Name = "Backpack", Slots = 12, Price = 300f },
        new BagKind { Index = 3, Id = "backpack_hiking", Name = "Hiking Backpack", Slots = 24, Price = 600f },
    };

    public static BagKind Get(int index) => index >= 1 && index <= Kinds.Length ? Kinds[index - 1] : null;

    public static BagKind ById(string id) => Array.Find(Kinds, k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));

    // There is no art for the bags yet, so a blank cube sized by kind stands in for the model.
    public static GameObject Worn(BagKind k)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = k.Name;
        go.transform.localScale = new Vector3(0.3f, 0.4f, 0.15f) * (0.8f + 0.2f * k.Index);
        return go;
    }
}
