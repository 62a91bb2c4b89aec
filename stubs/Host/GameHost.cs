// Stand-in for the game's executable and the BepInEx loader's start: it loads the plugin through
// the loader stand-in, finishes the game's content loading, then reads console commands from
// standard input, one frame after each line, until `quit` or the end of input.
using System;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace SelriVo.Host;

public static class GameHost
{
    /// <summary>The loader's and the game's start: plugins' Awake, then the catalogs fill.</summary>
    public static void Boot()
    {
        RoR2Application.EnsureInstance();
        Chainloader.LoadPlugins(typeof(R2API.R2APIPlugin).Assembly,
            typeof(RiskOfOptions.ModSettingsManager).Assembly, typeof(Plugin).Assembly);
        ContentManager.LoadContent();
    }

    /// <summary>Runs one line (a console command or one of the host's own), then one frame. False on quit.</summary>
    public static bool Execute(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
        {
            case "": return true;
            case "quit":
                Frame.Quit();
                return false;
            case "screen":
                System.Console.WriteLine(Frame.ScreenText);
                return true;
            case "mod_options":
                System.Console.WriteLine(RiskOfOptions.ModSettingsManager.Listing(Language.GetString));
                return true;
            case "key":
                if (words.Length < 2 || !Frame.PressKey(words[1].Trim()))
                    System.Console.WriteLine("key: unknown KeyCode");
                break;
            default:
                RoR2.Console.Run(line);
                break;
        }
        Frame.Run();
        return true;
    }

    public static int Main()
    {
        Boot();
        Frame.Run();
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            if (!Execute(line))
                return 0;
        }
        Frame.Quit();
        return 0;
    }
}
