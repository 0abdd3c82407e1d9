using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using OrderAndOrganize;
using StorageSorter;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the plug-in as the host does: a store, the plug-in added to a GameObject, F9 and frames.
public sealed class SortTests : IDisposable
{
    /// <summary>
    /// Products 0-9 form group 0 with boxes of 10, and products 10-19 form group 1 with boxes of
    /// 20. No product above 19 has data.
    /// </summary>
    private const string Tiers = "tier 0-9 group 0 box 10\ntier 10-19 group 1 box 20\n";
    private Plugin _plugin;

    private Dictionary<Data_Container, int> Load(string shelves, bool host = true)
    {
        // The new plug-in starts with fresh settings, so a value changed through Plugin.MergeBoxes
        // is back to its default after the next Load.
        Dispose();
        Dictionary<Data_Container, int> categories = StoreText.Load(Tiers + shelves);
        Mirror.NetworkServer.active = host;
        Cursor.lockState = CursorLockMode.Locked;
        _plugin = new GameObject().AddComponent<Plugin>();
        return categories;
    }

    // Presses F9 and runs frames until the plug-in is done; returns the HUD lines it showed.
    private static string PressF9()
    {
        int before = GameCanvas.Instance.Shown.Count;
        Engine.PressKey(KeyCode.F9);
        while (Engine.RunFrame())
        {
        }
        return string.Join(" / ", GameCanvas.Instance.Shown.Skip(before));
    }

    public void Dispose()
    {
        if (_plugin != null)
        {
            UnityEngine.Object.Destroy(_plugin);
        }
    }

    [Fact]
    public void F9_on_the_host_sorts_and_merges_the_storage()
    {
        // Products come out ordered by id across the shelves. 3x4 and 3x5 merge into 3x9, under
        // the box size of 10, while 12x8 stays apart from the full 12x20. The empty box 2x0
        // counts, so 6 boxes become 5. Four slots change on the first shelf and three on the
        // second, 7 in all.
        Load("shelf 12x20 3x4 - 5x10\nshelf 3x5 12x8 2x0 7x-1");
        Assert.Equal("Storage sorted: 7 slot(s) updated, boxes 6 → 5", PressF9());
        Assert.Equal("shelf 2x0 3x9 5x10 12x20\nshelf 12x8 - - 7x-1", StoreText.Describe());
    }

    [Fact]
    public void Settings_turn_merging_and_category_shelves_on_and_off()
    {
        const string store = "shelf 12x20 3x4 - 5x10\nshelf 3x5 - 2x0 12x8\nshelf cat 1: - -";
        // No OrderAndOrganize plug-in exists yet, so the "cat 1:" shelf is plain. With merging
        // off, 3x4 and 3x5 stay as two boxes.
        Load(store);
        Plugin.MergeBoxes.Value = false;
        PressF9();
        Assert.Equal("shelf 2x0 3x5 3x4 5x10\nshelf 12x20 12x8 - -\nshelf - -", StoreText.Describe());

        Dictionary<Data_Container, int> categories = Load(store);
        var oao = new GameObject().AddComponent<OrderAndOrganizePlugin>();
        oao.SetCategory(categories.Keys.Single(), 1);
        // With shelf three in group 1, both product-12 boxes move there. The changed slots are 4
        // on the first shelf, 3 on the second and 2 on the third, 9 in all.
        Assert.Equal("Storage sorted (category shelves first): 9 slot(s) updated, boxes 6 → 5", PressF9());
        Assert.Equal("shelf 2x0 3x9 5x10 -\nshelf - - - -\nshelf 12x20 12x8", StoreText.Describe());

        Load(store);
        Plugin.UseCategoryShelves.Value = false;
        Assert.Equal("Storage sorted: 7 slot(s) updated, boxes 6 → 5", PressF9());
        Assert.Equal("shelf 2x0 3x9 5x10 12x20\nshelf 12x8 - - -\nshelf - -", StoreText.Describe());
        UnityEngine.Object.Destroy(oao);
    }

    [Fact]
    public void The_hotkey_does_nothing_off_the_host_within_two_seconds_or_with_a_free_cursor()
    {
        Load("shelf - 3x4", false);
        Assert.Equal("Only the host can sort the storage.", PressF9());
        Assert.Equal("shelf - 3x4", StoreText.Describe());

        Load("shelf - 3x4");
        Assert.StartsWith("Storage sorted", PressF9());
        // Reloading the store keeps the same plug-in, so this press follows the first almost at
        // once and is ignored. The 120 frames of 1/60 s then move unscaledTime on by 2 s, and
        // after that only the unlocked cursor stops the sort.
        StoreText.Load(Tiers + "shelf - 3x4");
        Assert.Equal("", PressF9());
        for (int i = 0; i < 120; i++)
        {
            Engine.RunFrame();
        }
        Cursor.lockState = CursorLockMode.None;
        Assert.Equal("", PressF9());
        Assert.Equal("shelf - 3x4", StoreText.Describe());
    }

    [Fact]
    public void Sorted_storage_and_missing_shelves_are_reported()
    {
        Load("shelf 3x4 -");
        Assert.Equal("Storage is already sorted.", PressF9());
        Load("");
        Assert.Equal("No storage shelves found.", PressF9());
    }

    [Fact]
    public void Lost_boxes_and_errors_are_reported()
    {
        Load("shelf - 3x4 5x1");
        Engine.PressKey(KeyCode.F9);
        // The first frame starts the routine and the second writes the plan. Clearing slot 0's
        // product id before the third frame leaves the report one box short of the 2 planned.
        Engine.RunFrame();
        Engine.RunFrame();
        NPC_Manager.Instance.storageOBJ.transform.GetChild(0).GetComponent<Data_Container>().productInfoArray[0] = -1;
        Engine.RunFrame();
        Assert.Equal("Warning: 1 box(es) could not be placed. Check the BepInEx log.", GameCanvas.Instance.Shown[0]);

        Load("shelf - 30x4");
        // Product 30 lies beyond the tiers' data, so the sort fails inside Guarded.
        Assert.Equal("An error occurred while sorting the storage (check the BepInEx log).", PressF9());
    }

    [Fact]
    public void The_game_cannot_place_boxes_while_a_sort_runs_and_the_patches_go_with_the_plugin()
    {
        Load("shelf 3x4 - 5x1");
        NPC_Manager npc = NPC_Manager.Instance;
        var shelf = npc.storageOBJ.transform.GetChild(0).GetComponent<Data_Container>();
        Engine.PressKey(KeyCode.F9);
        // After one frame the sort is running but has not written yet: the row lookups give -1 and
        // GetStorageBox leaves the shelf as it was. Once it ends, the written "3x4 5x1 -" takes a
        // box in slot 2.
        Engine.RunFrame();
        Assert.Equal(-1, npc.GetFreeStorageRow());
        Assert.Equal(-1, npc.GetStorageRowWithBoxToMerge(5));
        shelf.GetStorageBox(1, 7, 3);
        Assert.Equal("shelf 3x4 - 5x1", StoreText.Describe());

        while (Engine.RunFrame())
        {
        }
        Assert.Equal(0, npc.GetFreeStorageRow());
        Assert.Equal(0, npc.GetStorageRowWithBoxToMerge(5));
        shelf.GetStorageBox(2, 7, 3);
        Assert.Equal("shelf 3x4 5x1 7x3", StoreText.Describe());

        UnityEngine.Object.Destroy(_plugin);
        _plugin = null;
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    [Fact]
    public void Messages_follow_the_language_setting_the_game_and_language_files()
    {
        string lang = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "lang");
        Directory.CreateDirectory(lang);
        File.WriteAllText(Path.Combine(lang, "xx.txt"), "# test language\nhost_only = \"Host\\nonly\"\n");
        try
        {
            // The language file exists only while the plug-in is created, so it must be read then.
            // The backslash-n written into the file comes back as a line break.
            Load("shelf 3x4", false);
        }
        finally
        {
            Directory.Delete(lang, true);
        }
        Plugin.Language.Value = "xx";
        Assert.Equal("xx", Plugin.Language.Value);
        Assert.Equal("Host\nonly", PressF9());
        // A key missing from xx falls back to English, an unknown key comes back as itself, and a
        // code with no file is turned into Loc.Auto.
        Assert.Equal("Storage is already sorted.", Loc.T("already_sorted"));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
        Plugin.Language.Value = "yy";
        Assert.Equal(Loc.Auto, Plugin.Language.Value);

        // Under Loc.Auto the language follows the game's own value for "menu": the English value
        // gives English and the Japanese value gives Japanese. An explicit "ja" wins over an
        // English game.
        LocalizationManager.instance.LocalizationDictionary["menu"] = "Menu";
        Assert.Equal("Only the host can sort the storage.", Loc.T("host_only"));
        LocalizationManager.instance.LocalizationDictionary["menu"] = "メニュー";
        Assert.Equal("倉庫の並び替えはホストのみ実行できます。", Loc.T("host_only"));
        LocalizationManager.instance.LocalizationDictionary["menu"] = "Menu";
        Plugin.Language.Value = "ja";
        Assert.Equal("倉庫の並び替えはホストのみ実行できます。", PressF9());
    }
}
