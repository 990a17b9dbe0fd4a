/*
 * Patches a game's managed assembly with Mono.Cecil, starts the game and, once the game exits,
 * writes the unpatched bytes back over that assembly. It first checks, relative to the working
 * directory, that the executable, the data folder, the target assembly and the hook assembly
 * exist, then copies the hook assembly next to the target. Inside a retry loop it restores or
 * creates a .backup of the target, loads both assemblies, inserts calls to two hook methods at the
 * top of two Start methods, and sets several methods and fields to public. The patched module is
 * written only after the unpatched bytes are held in memory.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using FieldAttributes = Mono.Cecil.FieldAttributes;

namespace UnityGameHook
{
    class Program
    {
        static void Main(string[] args)
        {
            // All paths are relative, so the program must be started from the folder that holds
            // both the executable and the data folder; path is the assembly that gets patched and
            // hookpath places the hook copy in that same Managed folder.
            var Folder = "YandereSimulator_Data";
            var exe = "YandereSimulator.exe";
            var dll = "Assembly-CSharp.dll";
            var path = Folder + "/Managed/" + dll;

            var hook = "kg_PoseMod.dll";
            var hookpath = Folder + "/Managed/" + hook;

            Console.WriteLine("Starting Pose Mod!");
            Console.WriteLine("owo");
            if (!File.Exists(exe))
            {
                Console.WriteLine("ERROR: The file name \"" + exe + "\" was not found.");
                Console.ReadKey();
                return;
            }
            if (!Directory.Exists(Folder))
            {
                Console.WriteLine("ERROR: The Directory name \"" + Folder + "\" was not found.");
                Console.ReadKey();
                return;
            }
            if (!File.Exists(path))
            {
                Console.WriteLine("ERROR: The file name \"" + path + "\" was not found.");
                Console.ReadKey();
                return;
            }
            // The hook assembly is looked up in the working directory, not in the data folder;
            // this file is the source for the copy at hookpath.
            if (!File.Exists(hook))
            {
                Console.WriteLine("ERROR: The file name \"" + hook + "\" was not found.");
                Console.ReadKey();
                return;
            }
            // A stale copy is removed first because File.Copy without overwrite throws when the
            // destination exists; if the file survives the delete attempt, it is likely locked by
            // a running game, so the program stops.
            if (File.Exists(hookpath))
            {
                try
                {
                    File.Delete(hookpath);
                }
                catch { }

                if (File.Exists(hookpath))
                {
                    Console.WriteLine("ERROR: Could not delete the file name \"" + hookpath + "\".");
                    Console.WriteLine("INFO: Maybe PoseMod is already running.");
                    Console.ReadKey();
                    return;
                }
            }
            try
            {
                // Errors are swallowed here, and the existence check below is the only signal that
                // the copy failed.
                File.Copy(hook, hookpath);
            }
            catch { }
            if (!File.Exists(hookpath))
            {
                Console.WriteLine("ERROR: Could not create the file name \"" + hookpath + "\".");
                Console.ReadKey();
                return;
            }
            byte[] original;
            AssemblyDefinition assemblyDefinition;
            Assembly hookAssembly;
            string hookAssemblyName;
            Type hookType;
            Version hookVersion;
            TypeDefinition type;
            MethodDefinition method;
            ILProcessor processor;
            // The loop repeats the whole patch after a failed attempt that managed to restore the
            // target from its backup; it leaves only by break after a complete patch, or by
            // return.
            while (true)
            {
                try
                {
                    // With a backup present, the target is replaced by it, so patching starts from
                    // the saved copy rather than from a file an earlier run may have left patched;
                    // if the delete fails, the current file is used as is.
                    if (File.Exists(path + ".backup"))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch { }
                        if (!File.Exists(path))
                        {
                            try
                            {
                                File.Copy(path + ".backup", path);
                            }
                            catch
                            {
                                Console.WriteLine("ERROR: Could not create the file name \"" + path + "\".");
                                Console.WriteLine("INFO: You might have tried to run a previous version of PoseMod on this build before,");
                                Console.WriteLine("it's not possible to recover this build from the previous version,");
                                Console.WriteLine("You need to re-download Yandere Simulator.");
                                Console.ReadKey();
                                return;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // Without a backup, the current file becomes the backup; a failure is
                            // only reported, because the unpatched bytes are still kept in memory
                            // below.
                            File.Copy(path, path + ".backup");
                        }
                        catch
                        {
                            Console.WriteLine("INFO: Unable to create a backup of \"" + path + "\".");
                        }
                    }
                    // original is read after any restore, so it holds the bytes the patch starts
                    // from, which are also what gets written back when the game exits.
                    original = File.ReadAllBytes(path);
                    // The hook assembly is loaded so that GetType and GetMethod can supply the
                    // members ImportReference turns into references in the target module; a
                    // missing GameHook type leaves hookType null, and its later use throws into
                    // the catch below.
                    hookAssembly = Assembly.Load(File.ReadAllBytes(hookpath));
                    assemblyDefinition = AssemblyDefinition.ReadAssembly(new MemoryStream(original));
                    hookType = hookAssembly.GetType("GameHook");
                    hookAssemblyName = hookAssembly.GetName().Name;
                    hookVersion = hookAssembly.GetName().Version;

                    // A reference is added only when none with that name exists, so repeated
                    // patching keeps a single entry; it carries the hook assembly's own version.
                    if (assemblyDefinition.MainModule.AssemblyReferences.Where(a => a.Name == hookAssemblyName).FirstOrDefault() == null)
                    {
                        assemblyDefinition.MainModule.AssemblyReferences.Add(new AssemblyNameReference(hookAssemblyName, hookVersion));
                    }

                    type = assemblyDefinition.MainModule.GetType("WelcomeScript");
                    // Single throws when there is no Start method or more than one method of that
                    // name, which sends control to the catch and its restore path.
                    method = type.Methods.Where(m => m.Name == "Start").Single();

                    // If the first instruction is already a call to a method named Hook, nothing
                    // is inserted, so a file that is already patched does not get a second call;
                    // an empty body makes Instructions[0] throw into the catch.
                    if (!(method.Body.Instructions[0].OpCode == OpCodes.Call && ((MethodReference)method.Body.Instructions[0].Operand).Name == "Hook"))
                    {
                        processor = method.Body.GetILProcessor();
                        processor.InsertBefore(method.Body.Instructions[0], processor.Create(OpCodes.Call, assemblyDefinition.MainModule.ImportReference(hookType.GetMethod("Hook"))));
                    }

                    type = assemblyDefinition.MainModule.GetType("YandereScript");
                    method = type.Methods.Where(m => m.Name == "Start").Single();
                    // The same check keeps YanStart from being inserted twice at the top of this
                    // Start method.
                    if (!(method.Body.Instructions[0].OpCode == OpCodes.Call && ((MethodReference)method.Body.Instructions[0].Operand).Name == "YanStart"))
                    {
                        processor = method.Body.GetILProcessor();
                        processor.InsertBefore(method.Body.Instructions[0], processor.Create(OpCodes.Call, assemblyDefinition.MainModule.ImportReference(hookType.GetMethod("YanStart"))));
                    }
                    method = type.Methods.Where(m => m.Name == "SetUniform").Single();
                    // Assigning replaces the method's entire attribute set with Public, which
                    // makes the method callable from outside this assembly.
                    method.Attributes = MethodAttributes.Public;
                    method = type.Methods.Where(m => m.Name == "UpdateHair").Single();
                    method.Attributes = MethodAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("PrayScript");
                    method = type.Methods.Where(m => m.Name == "Exit").Single();
                    method.Attributes = MethodAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("PauseScreenScript");
                    method = type.Methods.Where(m => m.Name == "UpdateSelection").Single();
                    method.Attributes = MethodAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("DoorScript");
                    method = type.Methods.Where(m => m.Name == "LockDoor").Single();
                    method.Attributes = MethodAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("PoseModeScript");
                    method = type.Methods.Where(m => m.Name == "Exit").Single();
                    method.Attributes = MethodAttributes.Public;
                    method = type.Methods.Where(m => m.Name == "UpdateHighlight").Single();
                    method.Attributes = MethodAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("WelcomeScript");
                    // Fields are opened up the same way; the lambda parameter named m is a field
                    // here.
                    FieldDefinition field = type.Fields.Where(m => m.Name == "FlashingLabels").Single();
                    field.Attributes = FieldAttributes.Public;

                    type = assemblyDefinition.MainModule.GetType("NotificationManagerScript");
                    field = type.Fields.Where(m => m.Name == "NotificationMessages").Single();
                    field.Attributes = FieldAttributes.Public;

                    break;
                }
                catch
                {
                    // Any failure in reading, loading or editing lands here. The backup is moved
                    // over the target and the loop retries, and the next pass finds no backup, so
                    // it makes a new one from the restored file. Without a backup there is nothing
                    // to retry from, so the program stops.
                    Console.WriteLine("ERROR: Failed to write to the file name \"" + path + "\".");
                    Console.WriteLine("INFO: Maybe this file name is not a valid win32 executable file.");
                    if (File.Exists(path + ".backup"))
                    {
                        try
                        {
                            // Moving consumes the backup, so on success it exists again only if
                            // the next pass creates it.
                            File.Move(path + ".backup", path);
                        }
                        catch {
                            Console.WriteLine("ERROR: Can't restore from backup of \"" + path + "\".");
                            Console.WriteLine("INFO: maybe it's file access.");
                            Console.WriteLine("For example because u might have copied the file from another computer or user.");
                            Console.WriteLine("You can redownload the game,");
                            Console.WriteLine("or go to Folder [Properties] by right clicking on the folder and the on [Security] tab add this User name with access to [file write].");
                            Console.ReadKey();
                            return;
                        }
                        Console.WriteLine("INFO: There is a backup of \"" + path + "\".");
                        Console.WriteLine("It was possible to restore it, PoseMod will auto restart now.");
                        continue;
                    }
                    Console.WriteLine("ERROR: There is no backup of \"" + path + "\".");
                    Console.WriteLine("INFO: You need to get a original \"" + path + "\".");
                    Console.WriteLine("For example by redownloading the game.");
                    Console.ReadKey();
                    return;
                }
            }
            // A backup is written from the in-memory unpatched bytes when none exists, for example
            // when the copy at the top of the loop failed.
            if (!File.Exists(path + ".backup"))
            {
                try
                {
                    File.WriteAllBytes(path + ".backup", original);
                }
                catch
                {
                    Console.WriteLine("INFO: Failed to create a backup of \"" + path + "\".");
                    Console.WriteLine("by writing to the file name \"" + path + ".backup\".");
                }
            }
            try
            {
                // The module was read from a MemoryStream, so no handle on path is held here while
                // the patched module is written over it.
                assemblyDefinition.Write(path);
            }
            catch
            {
                Console.WriteLine("ERROR: Could not write to the file name \"" + path + "\".");
                Console.ReadKey();
                return;
            }
            // The executable is started from the working directory, and this program blocks until
            // the game exits, so the patched assembly stays on disk only for that run.
            var proc = Process.Start(exe);
            proc.WaitForExit();
            try
            {
                // Writing original back leaves the target unpatched between runs; if this fails,
                // the patched file stays on disk.
                File.WriteAllBytes(path, original);
            }
            catch
            {
                Console.WriteLine("ERROR: Could not write to the file name \"" + path + "\".");
                Console.ReadKey();
            }
        }
    }
}
