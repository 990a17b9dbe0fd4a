using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the launcher under Mono, as its users do, in a fresh copy of the stand-in game folder.
public class LauncherTests : IDisposable
{
    const string Managed = "YandereSimulator_Data/Managed/";
    const string Library = Managed + "Assembly-CSharp.dll";
    /// <summary>
    /// Four bytes that are not an assembly, used to damage the library.
    /// </summary>
    static readonly byte[] Junk = { 1, 2, 3, 4 };

    static readonly string Root = FindRoot();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly byte[] original;

    public LauncherTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, Managed));
        foreach (var file in new[] { "YandereSimulator.exe", "kg_PoseMod.dll", Library })
        {
            File.Copy(Path.Combine(Root, "stubs/game", file), Path.Combine(folder, file));
        }
        // Saved before any run, so later checks can compare the library byte for byte.
        original = Read(Library);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Launch_HooksBothScriptsOpensMembersAndRestoresTheLibrary()
    {
        var output = Run();

        // The hook must run before WelcomeScript.Start, and YanStart with every opened member
        // before YandereScript.Start.
        AssertInOrder(output, "GameHook.Hook", "WelcomeScript.Start", "GameHook.YanStart",
            "public WelcomeScript.FlashingLabels", "public YandereScript.SetUniform", "public YandereScript.UpdateHair",
            "public PrayScript.Exit", "public PauseScreenScript.UpdateSelection", "public DoorScript.LockDoor",
            "public PoseModeScript.Exit", "public PoseModeScript.UpdateHighlight",
            "public NotificationManagerScript.NotificationMessages", "YandereScript.Start");
        Assert.Equal(original, Read(Library));
        Assert.Equal(original, Read(Library + ".backup"));
        Assert.Equal(Read("kg_PoseMod.dll"), Read(Managed + "kg_PoseMod.dll"));
    }

    [Fact]
    public void Recover_PutsTheBackupBackBeforePatching()
    {
        File.WriteAllBytes(Path.Combine(folder, Library + ".backup"), original);
        // With the backup intact and the library damaged, the game only starts if the backup is
        // put back first.
        File.WriteAllBytes(Path.Combine(folder, Library), Junk);

        var output = Run();

        AssertInOrder(output, "GameHook.Hook", "WelcomeScript.Start", "GameHook.YanStart", "YandereScript.Start");
        Assert.Equal(original, Read(Library));
    }

    [Fact]
    public void Refuse_MissingHookLibraryStopsBeforeTouchingManaged()
    {
        File.Delete(Path.Combine(folder, "kg_PoseMod.dll"));

        var output = Run();

        Assert.Contains("ERROR: The file name \"kg_PoseMod.dll\" was not found.", output);
        Assert.DoesNotContain("GameHook", output);
        // Only the untouched library may remain, with no backup and no copied hook library.
        Assert.Equal(new[] { "Assembly-CSharp.dll" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(folder, Managed)), Path.GetFileName));
    }

    [Fact]
    public void Refuse_DamagedLibraryWithoutBackupStopsWithoutStartingTheGame()
    {
        File.WriteAllBytes(Path.Combine(folder, Library), Junk);

        var output = Run();

        Assert.Contains("ERROR: Failed to write to the file name \"" + Library + "\".", output);
        Assert.DoesNotContain("GameHook", output);
        Assert.Equal(Junk, Read(Library));
    }

    byte[] Read(string file)
    {
        return File.ReadAllBytes(Path.Combine(folder, file));
    }

    string Run()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/UnityGameHook.exe"))
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Any read from standard input by the launcher ends at once instead of waiting.
        process.StandardInput.Close();
        // Reading before WaitForExit keeps a full output pipe from stalling the launcher.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the launcher did not end");
        return output.Result;
    }

    static void AssertInOrder(string output, params string[] lines)
    {
        var at = 0;
        foreach (var line in lines)
        {
            // Each search starts where the previous line was found, which enforces the order.
            at = output.IndexOf(line + "\n", at, StringComparison.Ordinal);
            Assert.True(at >= 0, "missing or out of order: " + line + "\n" + output);
        }
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until the project file is found.
        while (!File.Exists(Path.Combine(dir.FullName, "src/UnityGameHook.csproj")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }
}
