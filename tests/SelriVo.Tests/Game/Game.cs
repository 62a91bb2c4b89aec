using System;
using System.IO;
using SelriVo.Host;
using Xunit;

namespace SelriVo.Tests.Game;

/// <summary>The plugin booted once, as the host boots it; tests type commands and read what they print.</summary>
public sealed class Game
{
    public Game()
    {
        Capture(GameHost.Boot);
        Capture(() => GameHost.Execute(""));
    }

    /// <summary>Runs the lines as the host does (each then one frame) and returns what they printed.</summary>
    public string Run(params string[] lines) => Capture(() =>
    {
        foreach (var line in lines)
            GameHost.Execute(line);
    });

    static string Capture(Action action)
    {
        var old = Console.Out;
        var w = new StringWriter();
        // Background work (the plugin's file writes, the watchdog) logs too: the synchronized
        // writer locks on itself, so the text is read under the same lock.
        var sync = TextWriter.Synchronized(w);
        Console.SetOut(sync);
        try { action(); }
        finally { Console.SetOut(old); }
        lock (sync) return w.ToString();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }
