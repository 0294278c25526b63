using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DotaHero.Tests;

/// <summary>
/// The game as the example hosts it, started once for every test in the "game" collection.
/// </summary>
public sealed class GameFixture
{
    public GameFixture() => Host.Start(NewGameDir());

    public static string NewGameDir() => Path.Combine(Path.GetTempPath(), "DotaHeroTests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs the example in its own process, so a start that differs from the fixture's gets fresh
    /// static state; returns what it printed.
    /// </summary>
    public static string RunExample(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
