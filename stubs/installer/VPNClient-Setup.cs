// Stand-in for the program's Windows installer (VPNClient-Setup-<version>.exe), which the portal
// stand-in serves as the update manifest's download. It installs nothing: it appends one line, its
// name and the arguments it got, to <ApplicationData>/VPNClient/stand-ins.log (the log the other
// stand-ins write) and exits 0. The portal stand-in builds it with Mono's compiler when it is asked for:
//   mcs -out:VPNClient-Setup.exe stubs/installer/VPNClient-Setup.cs
using System;
using System.IO;

static class StandInSetup
{
    static int Main(string[] args)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNClient");
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        File.AppendAllText(Path.Combine(dir, "stand-ins.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + name + " (installer stand-in) " + string.Join(" ", args) + "\n");
        return 0;
    }
}
