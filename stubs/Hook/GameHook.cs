// Stand-in for the hook library: the two entry points that the launcher puts into the game's
// scripts. It prints what it is called with and the members the launcher opened for it.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

public class GameHook
{
    public static void Hook()
    {
        Console.WriteLine("GameHook.Hook");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void YanStart()
    {
        Console.WriteLine("GameHook.YanStart");
        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        foreach (var type in Assembly.GetCallingAssembly().GetTypes())
        {
            foreach (var member in type.GetMethods(flags).Cast<MemberInfo>().Concat(type.GetFields(flags)))
            {
                Console.WriteLine("public " + type.Name + "." + member.Name);
            }
        }
    }
}
