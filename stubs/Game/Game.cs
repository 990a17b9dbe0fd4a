// Stand-in for the game's exe and its engine: it loads the script library from its data folder
// and calls the Start of the two scripts that the launcher hooks, then exits.
using System;
using System.IO;
using System.Reflection;

class Game
{
    static void Main()
    {
        var exe = Assembly.GetEntryAssembly().Location;
        var managed = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + "_Data", "Managed");
        var scripts = Assembly.LoadFrom(Path.Combine(managed, "Assembly-CSharp.dll"));
        foreach (var name in new[] { "WelcomeScript", "YandereScript" })
        {
            var type = scripts.GetType(name);
            type.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Activator.CreateInstance(type), null);
        }
    }
}
