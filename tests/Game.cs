/*
 * Holds the shared test fixture. The static constructor makes one temp folder per process and
 * loads the plug-in into it once. Each Game instance wraps a new world in a Session that scripts
 * run through, and Dispose resets settings and tears that world down. Start instead runs Host.dll
 * as a child process with its own folder and a script file. Parallel tests are disabled because
 * all tests share one loaded plug-in and one folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stackify.Tests;

/// <summary>The plug-in, loaded once per run through the stand-in loader; each test gets a fresh world.</summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// The process ID keeps the folders of concurrent test runs apart.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "stackify-tests-" + Environment.ProcessId);
    public static string Plugins => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");

    static Game()
    {
        // The folder must exist before World.Load, which writes the plug-in's config into it.
        Directory.CreateDirectory(Folder);
        World.Load(Folder, Plugins);
    }

    /// <summary>
    /// Each Game gets a new world, built when the instance is constructed.
    /// </summary>
    public Session Session { get; } = new Session(World.Build());
    public World World => Session.World;

    /// <summary>Runs commands, one a line, and returns what they print.</summary>
    public string Run(string commands)
    {
        string output = "";
        // Lines are trimmed before running, and their outputs are joined in command order.
        foreach (string line in commands.Split('\n')) output += Session.Run(line.Trim());
        return output;
    }

    public string Show(string inventory) => Session.Run("show " + inventory);

    public void Dispose()
    {
        // Settings are reset first so that a value set by one test does not carry into the next.
        World.Settings.Reset();
        World.Dispose();
    }

    /// <summary>Starts the host program as its own process, as README's start command does.</summary>
    public static string Start(string gameFolder, string script, params string[] options)
    {
        string file = Path.Combine(gameFolder, "script.txt");
        Directory.CreateDirectory(gameFolder);
        File.WriteAllText(file, script);
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        info.ArgumentList.Add("--game");
        info.ArgumentList.Add(gameFolder);
        foreach (string o in options) info.ArgumentList.Add(o);
        // The script file goes last, after any extra options.
        info.ArgumentList.Add(file);
        using Process p = Process.Start(info)!;
        // Standard error is appended after standard output, so the returned text is not
        // interleaved.
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Returns a unique subfolder path; Start creates it.
    /// </summary>
    public static string NewFolder() => Path.Combine(Folder, Guid.NewGuid().ToString("N"));
}
