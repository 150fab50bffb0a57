// Plays Internet Explorer's part, which can't run here: registers the BHO, hands it a window and
// navigates, or calls LinkHandler as a page script of IE's context menu does.
using System;
using System.Linq;
using SHDocVw;
using Velrinia.Application.DownloadAcceleratorManager;

namespace example
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "/links")
            {
                Console.WriteLine("handleLinks: " + new LinkHandler().handleLinks(ScriptArray.from(args.Skip(1).ToArray<object>())));
                return;
            }

            BHO.Register(typeof(BHO));
            BHO bho = new BHO();
            InternetExplorer window = new InternetExplorer();
            bho.SetSite(window);
            foreach (string url in args)
            {
                window.Navigate(url);
                Console.WriteLine(url + (window.LocationURL == url ? ": loaded" : ": handed to the download manager"));
            }
            // The stand-in window is no COM object, so Release() would throw from ~BHO() at exit.
            GC.SuppressFinalize(bho);
        }
    }
}
