// Stand-in for TallerFix's own silent setup package, which can't be had here. The installer embeds it
// as Payload.exe and runs it as "/S [/VERIFYONLY ]/ROLE=server|terminal /DEMO=0|1 /D=FOLDER". It puts
// a copy of itself in FOLDER as TALLERFIX.exe (the stand-in for the program), writes
// resources\installation-role.ini and, unless /VERIFYONLY, keeps FOLDER as InstallDir in the registry.
// Started with no arguments, as TALLERFIX.exe, it does nothing.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal class Payload
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            return 0;
        }

        string role = Option(args, "/ROLE=");
        string demo = Option(args, "/DEMO=");
        int folderStart = Environment.CommandLine.IndexOf(" /D=", StringComparison.Ordinal);
        if (Array.IndexOf(args, "/S") < 0 || (role != "server" && role != "terminal") || (demo != "0" && demo != "1") || folderStart < 0)
        {
            return 2;
        }

        string folder = Environment.CommandLine.Substring(folderStart + " /D=".Length);
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "resources"));
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(folder, "TALLERFIX.exe"), true);
            File.WriteAllText(Path.Combine(folder, "resources", "installation-role.ini"), "role=" + role + "\r\ndemo=" + demo + "\r\n");
            if (Array.IndexOf(args, "/VERIFYONLY") < 0)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TALLER FIX"))
                {
                    key.SetValue("InstallDir", folder);
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 3;
        }
    }

    private static string Option(string[] args, string name)
    {
        foreach (string argument in args)
        {
            if (argument.StartsWith(name, StringComparison.Ordinal))
            {
                return argument.Substring(name.Length);
            }
        }
        return null;
    }
}
