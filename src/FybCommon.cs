/*
 * Turns key names from settings into KeyCodes, tells whether the local player is a lobby guest,
 * keeps text per save under the loaded save's folder, and forwards key input and notifications to
 * the game. Each lookup gives a fallback, null or 0 when the game has nothing to give.
 */
using System;
using System.IO;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace FybCommon;

internal static class Keys
{
    // The key named by the text, ignoring case and spaces; the fallback for empty or unknown text.
    public static KeyCode Parse(string text, KeyCode fallback)
    {
        string name = text?.Replace(" ", "");
        // Spaces are removed first, so "left alt" parses as LeftAlt; IsDefined rejects numbers
        // such as "999", which TryParse accepts.
        return !string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out KeyCode k) && Enum.IsDefined(k) ? k : fallback;
    }
}

internal static class FortifyApi
{
    public static bool IsGuest => Lobby.Instance != null && Lobby.Instance.IsInLobby && !Lobby.Instance.IsHost;

    // Text kept per save, as Mods/<key>.txt inside the loaded save's folder.
    private static string DataFile(string key)
    {
        string folder = LoadManager.Instance?.LoadedGameFolderPath;
        return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "Mods", key + ".txt");
    }

    public static string GetData(string key)
    {
        string p = DataFile(key);
        return p != null && File.Exists(p) ? File.ReadAllText(p) : null;
    }

    public static void SetData(string key, string text)
    {
        string p = DataFile(key);
        // With no save loaded, as at the main menu, nothing is written, and GetData returns null.
        if (p == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
    }

    public static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool KeyHeld(KeyCode key) => Input.GetKey(key);

    public static void Notify(string title, string text) => NotificationsManager.Instance?.SendNotification(title, text);
}

internal static class Shared
{
    public static ulong LobbyId()
    {
        Lobby l = Lobby.Instance;
        return l != null && l.IsInLobby ? l.LobbySteamID.m_SteamID : 0;
    }
}
