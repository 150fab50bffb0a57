// Stand-in for the download manager program daman.exe, which is not rebuilt here.
// "daman.exe /d" moves the queued links, unchanged, to daman.log beside the queue file;
// "daman.exe" alone records the settings that the add-on reads, as the program's setup does.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace daman
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "/d")
            {
                // LinkHandler.OUTPUT_FILE_PATH, written out: started by a path with a backslash in it,
                // this program can't load the add-on's assembly from its own folder.
                string queue = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"Low\damlinks.in";
                byte[] links = File.Exists(queue) ? File.ReadAllBytes(queue) : new byte[0];
                using (FileStream log = new FileStream(queue.Replace("damlinks.in", "daman.log"), FileMode.Append))
                    log.Write(links, 0, links.Length);
                File.WriteAllBytes(queue, new byte[0]);
            }
            else
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Velrinia\Download Accelerator Manager");
                key.SetValue("programFolder", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                key.CreateSubKey(@"Bi\iexplore.exe").SetValue("int", 1);
                Registry.CurrentUser.CreateSubKey(@"Software\Velrinia\Download Accelerator Manager");
            }
        }
    }
}
