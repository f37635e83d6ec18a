/*
 * Each test runs the host end to end: Run writes any seed files into the test's own temp folder,
 * pipes in a command script, and returns everything printed, which the test checks for hints,
 * menus, hotbar lines and notifications. Some tests also check the files left behind. The seeded
 * save holds the bag type on its first line, then optionally a JSON array of slots where null
 * marks an empty slot. xUnit builds a new instance per test, so every test has its own folder, but
 * several Run calls in one test share it and its files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each test starts the built example host in a folder of its own, types commands (";" between
// them) and reads what it prints and the files it leaves, as a player would.
public class BackpackTests
{
    /// <summary>
    /// Save holds the bag for solo play. Coop is where a guest's bag goes;
    /// AGuestKeepsTheBagInAFileOfTheHosts also checks that Save is never written then.
    /// </summary>
    private const string Save = "Saves/SaveGame_1/Mods/Bag.txt", Coop = "UserData/Backpacks/Coop/76561198000000001.txt";
    /// <summary>
    /// One slot as the save stores it; tests splice it into arrays to seed the bag's contents.
    /// </summary>
    private const string Water = "{\"ID\":\"water\",\"Quantity\":1}";
    private readonly string _dir = Directory.CreateTempSubdirectory("bag").FullName;

    /// <summary>
    /// Seed files are written before the host starts so it finds them at startup, and they
    /// overwrite files left by an earlier Run in the same test.
    /// </summary>
    private string Run(string commands, params (string path, string text)[] files)
    {
        foreach (var (path, text) in files)
        {
            string p = Path.Combine(_dir, path);
            // Needed because seeds sit in nested folders such as Saves/SaveGame_1/Mods that don't
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }
        // The host is taken from the test output folder but runs in the temp folder, so every
        // relative path it uses lands there.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var host = Process.Start(start);
        // Semicolons become newlines so one string scripts a whole session; the trailing newline
        // ends the last command.
        host.StandardInput.Write(commands.Replace(';', '\n') + "\n");
        // Input is closed before reading so the host sees end of input after the last command.
        host.StandardInput.Close();
        // Output is read to the end before WaitForExit, so a full output pipe can't stall the host
        // while the test waits.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    /// <summary>
    /// Each copy ends with ";", so the next command can follow directly: Repeat("give herb 10", 2)
    /// gives "give herb 10;give herb 10;".
    /// </summary>
    private static string Repeat(string commands, int times) => string.Concat(Enumerable.Repeat(commands + ";", times));

    [Fact]
    public void BuyHoldAndWearABag()
    {
        // "1* - |" shows hotbar slot 1 selected and empty once the bought bag is worn.
        string o = Run("enter;tap B;wait 3;buy backpack_small;equip 1;click;show;wait 4;buy backpack_small");
        Assert.Contains("Hint: You're not wearing a bag. The hardware stores sell them.", o);
        Assert.Contains("Hint: [Click] Put on the Small Backpack (8 slots)", o);
        Assert.Contains("Hint: You put on the Small Backpack. Tap B to open it.", o);
        Assert.Contains("Hotbar: 1* - |", o);
        Assert.Contains("Hint: You're already wearing a Small Backpack. [B] Open it", o);
    }

    [Fact]
    public void SwapMovesTheItemsUnlessTheyOrTheOldBagDontFit()
    {
        // Seeds a worn Backpack with nine waters, one more than the Small Backpack's eight slots,
        // so the first swap is refused.
        string nine = "2\n[" + string.Join(",", Enumerable.Repeat(Water, 9)) + "]";
        // After one water is taken out the swap works, and the old Backpack lands in slot 1. The
        // pockets are then filled so the last swap has no room for the worn bag.
        string o = Run("enter;give backpack_small;equip 1;click;wait 4;tap B;take 1;tap B;click;show;wait 4;" +
            "give backpack;give water 9;" + Repeat("give herb 10", 6) + "equip 1;click", (Save, nine));
        Assert.Contains("Hint: Your Backpack has 9 things in it and the Small Backpack only holds 8. Take some out first.", o);
        Assert.Contains("Hint: [Click] Swap your Backpack for the Small Backpack (8 slots)", o);
        Assert.Contains("Hint: Your things are in the Small Backpack now. Tap B to open it.", o);
        Assert.Contains("Hotbar: 1* Backpack x1 | 2 Bottled Water x1 |", o);
        Assert.Contains("Hint: No room in your pockets for the bag you're wearing.", o);
    }

    [Fact]
    public void TheKeyOpensTheBagAsAMenuAndClosesIt()
    {
        // With the key set to N, an N tapped between two Return taps and B both leave the menu
        // closed. N opens it, store then wait shows the item, and N or esc closes it.
        string o = Run("enter;tap Return;tap N;show;tap Return;tap B;show;tap N;show;give water;store 1 2;wait 0.3;show;tap N;show;tap N;esc;show",
            (Save, "1"), ("UserData/MelonPreferences.cfg", "[Backpacks]\nOpenKey = \"n\"\n"));
        // One match per show: the "Menu:" line with its indented grid rows, in print order.
        var menus = Regex.Matches(o, @"Menu: .*\n(  .*\n)*").Select(m => m.Value).ToArray();
        Assert.Equal("Menu: closed (grid of 5 columns)\n", menus[0]);
        Assert.Equal(menus[0], menus[1]);
        Assert.Equal("Menu: Small Backpack (0 of 8 slots used)\n  [1 -] [2 -] [3 -] [4 -]\n  [5 -] [6 -] [7 -] [8 -]\n", menus[2]);
        Assert.StartsWith("Menu: Small Backpack (1 of 8 slots used)\n  [1 -] [2 Bottled Water x1]", menus[3]);
        Assert.Equal(menus[0], menus[4]);
        Assert.Equal(menus[0], menus[5]);
    }

    [Fact]
    public void HoldingTheKeyTakesTheBagOffOnlyWhenEmptyAndThereIsRoom()
    {
        // The seeded water blocks the first hold; after it is moved to the pockets, the second
        // hold shows progress and takes the bag off.
        string o = Run("enter;hold B 1.2;tap B;take 1;tap B;hold B 1.2;show", (Save, "1\n[" + Water + "]"));
        Assert.Contains("Hint: Empty your Small Backpack first, then hold B to take it off.", o);
        Assert.Contains("Hint: Taking off your Small Backpack... 50%", o);
        Assert.Contains("Hint: You took off the Small Backpack.", o);
        Assert.Contains("Hotbar: 1 Bottled Water x1 | 2 Small Backpack x1 |", o);

        // Eight stacks of ten herbs fill the pockets, so even an empty bag can't be taken off and
        // stays worn.
        o = Run("enter;" + Repeat("give herb 10", 8) + "hold B 1.2;show", (Save, "1"));
        Assert.Contains("Hint: No room in your pockets for the bag.", o);
        Assert.Contains("Worn: you, Small Backpack", o);
    }

    [Fact]
    public void TheBagIsKeptThroughSaveAndLoad()
    {
        // "store 1 3" moves hotbar item 1 into bag slot 3, and it is still there after save, leave
        // and enter.
        string o = Run("enter;give backpack_small;equip 1;click;tap B;give herb 1 baggie;store 1 3;save;leave;enter;tap B;show");
        Assert.Contains("[Backpacks] Wearing the Small Backpack (1 of 8 slots used).", o);
        Assert.Contains("[1 -] [2 -] [3 Green Herb x1 in Baggie] [4 -]", o);
        // Empty slots before the herb are written as null.
        Assert.StartsWith("1\n[null,null,{\"ID\":\"herb\"", File.ReadAllText(Path.Combine(_dir, Save)));

        // A type line alone loads an empty bag, "x" and "9" load no bag, and bad JSON after type 2
        // keeps the bag but empties it with a warning.
        Assert.Contains("Wearing the Small Backpack (0 of 8 slots used).", Run("enter", (Save, "1")));
        Assert.Contains("Hint: You're not wearing a bag.", Run("enter;tap B", (Save, "x")));
        Assert.Contains("Hint: You're not wearing a bag.", Run("enter;tap B", (Save, "9")));
        o = Run("enter", (Save, "2\n{bad"));
        Assert.Contains("[Backpacks] [Warning] The bag's contents couldn't be read", o);
        Assert.Contains("Wearing the Backpack (0 of 12 slots used).", o);
    }

    [Fact]
    public void AGuestKeepsTheBagInAFileOfTheHosts()
    {
        Run("lobby join 76561198000000001;enter;give backpack_small;equip 1;click;wait 3.5;save");
        Assert.StartsWith("1\n[null", File.ReadAllText(Path.Combine(_dir, Coop)));
        Assert.False(File.Exists(Path.Combine(_dir, Save)));

        // Reuses the Coop file from the first Run; the stored water has no explicit save, yet it
        // is there after leave and enter.
        string o = Run("lobby join 76561198000000001;enter;tap B;give water;store 1 1;leave;enter");
        Assert.Contains("Wearing the Small Backpack (0 of 8 slots used).", o);
        Assert.Contains("Wearing the Small Backpack (1 of 8 slots used).", o);
    }

    [Fact]
    public void ThePoliceTakeWhatIsNotPackagedStealthilyEnough()
    {
        // Four slots: a herb in a baggie, one in a tin, a loose herb and a water.
        string bag = "1\n[{\"ID\":\"herb\",\"Quantity\":1,\"Packaging\":\"baggie\"},{\"ID\":\"herb\",\"Quantity\":1,\"Packaging\":\"tin\"},{\"ID\":\"herb\",\"Quantity\":1}," + Water + "]";
        // Two searches, yet only one notification: the baggie and the loose herb go, while the tin
        // and the water stay.
        string o = Run("enter;search 1;search 1;tap B;show", (Save, bag));
        Assert.Single(Regex.Matches(o, "Notification: Backpacks: The police emptied 2 things out of your Small Backpack."));
        Assert.Contains("[1 -] [2 Green Herb x1 in Tin] [3 -] [4 Bottled Water x1]", o);
    }

    [Fact]
    public void TheBagIsWornOnTheBack()
    {
        // Default fit at the start; after moving and riding, the model follows but is hidden.
        string o = Run("enter;show;move 5 0 2;ride on;show", (Save, "1"));
        Assert.Matches(@"Small Backpack #\d+ at \(0.00, 1.20, -0.15\) facing \(0.00, 0.00, 1.00\), layer 9, shadows ShadowsOnly, shown", o);
        Assert.Matches(@"at \(5.00, 1.20, 1.85\) .* hidden", o);

        // These preferences move the model and make it show on layer 0 with shadows on.
        o = Run("enter;show", ("UserData/MelonPreferences.cfg", "[Backpacks]\nShowOwn = true\nFitUp = 0.5\nFitBack = 0.25\n"));
        Assert.Matches(@"at \(0.00, 0.95, -0.25\) .* layer 0, shadows On, shown", o);
    }

    [Fact]
    public void OtherPlayersBagsShowOnTheirAvatars()
    {
        // Member values set another player's bag: 2 shows a Backpack, 0 removes it, and 3 followed
        // by part leaves nothing of theirs.
        string o = Run("lobby host;enter;member 76561198000000002 2;wait 1;show;member 76561198000000002 0;wait 1;show;" +
            "member 76561198000000002 3;wait 1;part 76561198000000002;wait 1;show", (Save, "1"));
        // shows[i] holds what came after the i-th show.
        var shows = o.Split("> show");
        Assert.Contains("Worn: 76561198000000002, Backpack", shows[1]);
        Assert.Contains("Lobby member 76561198000000000: wsbp = 1", shows[1]);
        Assert.DoesNotContain("Worn: 76561198000000002", shows[2]);
        Assert.Contains("Worn: you", shows[3]);
        Assert.DoesNotContain("Worn: 76561198000000002", shows[3]);
    }

    [Fact]
    public void AnotherBackpackModWithTheSameKeyMovesOursToK()
    {
        // A second mod on B moves ours to K, and the notification appears only once.
        string o = Run("install BackpackPlus;enter;wait 1;tap K;show", (Save, "1"));
        Assert.Contains("[Backpacks] Another backpack mod (BackpackPlus) is installed. It opens with B, so this one opens with K.", o);
        Assert.Single(Regex.Matches(o, "Notification: Backpacks: Another backpack mod already uses B, so your bag opens with K."));
        Assert.Contains("Menu: Small Backpack", o);

        // With that mod's own config mapping its key to N, B stays ours and no notification is
        // shown.
        o = Run("install BackpackPlus;enter;tap B;show", ("UserData/Backpack.cfg", "ToggleKey = \"N\"\n"));
        Assert.DoesNotContain("Notification", o);
        Assert.Contains("Menu: Small Backpack", o);
    }

    [Fact]
    public void TheHikingBackpackGetsTheMenusTwentyCells()
    {
        // Type 3 gives the twenty-cell grid, ten cells to a row.
        string o = Run("enter;tap B;show", (Save, "3"));
        Assert.Contains("Menu: Hiking Backpack (0 of 20 slots used)\n  " + string.Join(" ", Enumerable.Range(1, 10).Select(i => $"[{i} -]")) + "\n", o);
    }

    [Fact]
    public void DebugKeysRoundTripTheBagAndReattachTheModel()
    {
        // F9 saves and rereads the contents; F10 reattaches the model, which gets a new number.
        string o = Run("enter;tap F9;show;tap F10;show", (Save, "1\n[" + Water + "]"));
        Assert.Contains("[Backpacks] Dev: bag saved and read back (1 -> 1 things,", o);
        var ids = Regex.Matches(o, @"Small Backpack #(\d+)").Select(m => m.Groups[1].Value).ToArray();
        Assert.NotEqual(ids[0], ids[1]);
    }
}
