// The host's part: loads a stand-in store, loads the plug-ins as BepInEx would, presses the hotkey
// and runs frames until the sort is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OrderAndOrganize;
using StorageSorter;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // Returns 2 without a store path, and 1 when StoreText rejects a line, after printing its
        // message.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: dotnet run --project example -- STORE [Setting=value ...] [--client]");
            return 2;
        }
        Dictionary<Data_Container, int> categories;
        try
        {
            categories = StoreText.Load(File.ReadAllText(args[0]));
        }
        catch (FormatException e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
        // With "--client" the game runs as a client, which gives the host-only notice. The cursor
        // is locked because a free cursor makes the hotkey do nothing.
        Mirror.NetworkServer.active = !args.Contains("--client");
        Cursor.lockState = CursorLockMode.Locked;

        if (categories.Count > 0)
        {
            // OrderAndOrganize exists only when some shelf line was marked "cat G:", and it
            // receives each marked shelf's group.
            var oao = new GameObject().AddComponent<OrderAndOrganizePlugin>();
            foreach (KeyValuePair<Data_Container, int> pair in categories)
            {
                oao.SetCategory(pair.Key, pair.Value);
            }
        }
        var plugin = new GameObject().AddComponent<Plugin>();
        // Bind returns any entry already stored under the same section and key, so a Name=value
        // whose key the plug-in bound in "General" changes its setting. Every name but Language
        // goes through bool.Parse, which throws on anything but true or false.
        foreach (string[] setting in args.Skip(1).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)))
        {
            if (setting[0] == "Language")
            {
                plugin.Config.Bind("General", setting[0], "", "").Value = setting[1];
            }
            else
            {
                plugin.Config.Bind("General", setting[0], false, "").Value = bool.Parse(setting[1]);
            }
        }

        Console.WriteLine("Storage before:\n" + StoreText.Describe());
        Engine.PressKey(KeyCode.F9);
        // The hotkey is down in the next frame only, and frames run until no coroutine is left.
        while (Engine.RunFrame())
        {
        }
        Console.WriteLine("Storage after:\n" + StoreText.Describe());
        return 0;
    }
}
