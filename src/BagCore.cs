using BackpacksMod;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Core.Packaging;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using MelonLoader;
using UnityEngine;
using WoodKit;

[assembly: MelonInfo(typeof(BagCore), "Backpacks", "1.0.0", "EldeLio")]

namespace BackpacksMod;

public class BagCore : MelonMod
{
    internal static MelonPreferences_Entry<string> OpenKey;
    private static MelonPreferences_Entry<bool> _showOwn;
    private static MelonPreferences_Entry<float> _fitUp, _fitBack;

    // Show our own worn bag to ourselves, instead of hiding it along with the local body.
    internal static bool ShowOwn => _showOwn.Value;
    // Metres below the shoulders and behind them.
    internal static float FitUp => _fitUp.Value;
    internal static float FitBack => _fitBack.Value;

    public override void OnInitializeMelon()
    {
        Kit.Log = LoggerInstance;
        var prefs = MelonPreferences.CreateCategory("Backpacks");
        OpenKey = prefs.CreateEntry("OpenKey", "B");
        _showOwn = prefs.CreateEntry("ShowOwn", false);
        _fitUp = prefs.CreateEntry("FitUp", 0.25f);
        _fitBack = prefs.CreateEntry("FitBack", 0.15f);

        ClassInjector.RegisterTypeInIl2Cpp<BagSlots>(new RegisterTypeOptions { Interfaces = new[] { typeof(IItemSlotOwner) } });
        for (int i = 1; BagModels.Get(i) is BagKind k; i++)
            Kit.Items.Add(new ItemSpec { Id = k.Id, Name = k.Name, Price = k.Price, Shop = "Hardware", Held = Bag.HeldInHand });
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        if (sceneName == "Main") Kit.AddItems();
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (sceneName == "Main") Bag.Unload();
    }

    public override void OnUpdate()
    {
        Bag.Update();
        Kit.CheckHeld();
#if DEBUG
        if (Input.GetKeyDown(KeyCode.F9)) Bag.DevRoundTrip();
        if (Input.GetKeyDown(KeyCode.F10)) Bag.DevFit();
#endif
    }

    public override void OnLateUpdate() => Bag.LateUpdate();

    public override void OnGUI()
    {
        string hint = Bag.Hint ?? Kit.HeldHint;
        if (hint != null) GUI.Label(new Rect(Screen.width / 2f - 300f, Screen.height - 160f, 600f, 40f), hint);
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
internal static class SavePatch
{
    private static void Prefix() => Bag.Save();
}

[HarmonyPatch(typeof(BodySearch), nameof(BodySearch.Search))]
internal static class BodySearchPatch
{
    private static void Postfix(Player searched, EStealthLevel maxStealthLevel)
    {
        if (searched != null && searched.IsLocalPlayer) Bag.Confiscate((int)maxStealthLevel);
    }
}
