using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SHDocVw;
using Velrinia.Application.DownloadAcceleratorManager;
using Xunit;

// The tests share the registry, the queue file and daman.log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    const string KEY = @"Software\Velrinia\Download Accelerator Manager";
    /// <summary>
    /// The log sits beside the queue file, named by swapping the file name in its path.
    /// </summary>
    static readonly string LOG = LinkHandler.OUTPUT_FILE_PATH.Replace("damlinks.in", "daman.log");

    // What the settings of daman's setup would be, with daman.exe beside the tests; an empty queue, no daman.log.
    public Tests()
    {
        RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY);
        key.SetValue("programFolder", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        key.CreateSubKey(@"Bi\iexplore.exe").SetValue("int", 1);
        // Passing false keeps the delete from throwing when the value is absent.
        Registry.CurrentUser.CreateSubKey(KEY).DeleteValue("biDlFileExts", false);
        LinkHandler.preOutput();
        File.WriteAllBytes(LinkHandler.OUTPUT_FILE_PATH, new byte[0]);
        File.Delete(LOG);
    }

    static InternetExplorer attach()
    {
        BHO bho = new BHO();
        InternetExplorer window = new InternetExplorer();
        bho.SetSite(window);
        // The stand-in window is no COM object, so Release() would throw from ~BHO() at exit.
        GC.SuppressFinalize(bho);
        return window;
    }

    // What daman.exe took out of the queue, once it has emptied it.
    static string readLog()
    {
        // Polls every 100 ms for about 10 s at most; if daman.log never appears, ReadAllText
        // throws and the test fails.
        for (int i = 0; i < 100 && !(File.Exists(LOG) && new FileInfo(LinkHandler.OUTPUT_FILE_PATH).Length == 0); i++)
            Thread.Sleep(100);
        return File.ReadAllText(LOG);
    }

    static bool loads(string url)
    {
        InternetExplorer window = attach();
        window.Navigate(url);
        // True means the URL loaded, so the link was not taken.
        return window.LocationURL == url;
    }

    [Fact]
    public void aDownloadLinkIsHandedOnAndOtherPagesLoad()
    {
        InternetExplorer window = attach();
        window.Navigate("http://example.test/f.zip?v=1.2");
        // A taken link leaves the window with no location.
        Assert.Null(window.LocationURL);
        Assert.Equal("Url=http://example.test/f.zip?v=1.2\r\n\r\n", readLog());
        window.Navigate("http://example.test/page.html");
        Assert.Equal("http://example.test/page.html", window.LocationURL);
    }

    [Fact]
    public void settingsDecideWhatIsTaken()
    {
        Registry.CurrentUser.CreateSubKey(KEY).SetValue("biDlFileExts", "ZIP mp3");
        Assert.False(loads("http://example.test/f.zip"));
        Assert.Equal("Url=http://example.test/f.zip\r\n\r\n", readLog());
        Assert.True(loads("http://example.test/f.exe"));

        // Setting int to 0 for iexplore.exe lets matching links load.
        Registry.LocalMachine.CreateSubKey(KEY + @"\Bi\iexplore.exe").SetValue("int", 0);
        Assert.True(loads("http://example.test/f.zip"));

        Registry.LocalMachine.CreateSubKey(KEY + @"\Bi\iexplore.exe").SetValue("int", 1);
        // Without the per-user list, zip links are no longer taken.
        Registry.CurrentUser.DeleteSubKeyTree(KEY);
        Assert.True(loads("http://example.test/f.zip"));
    }

    [Fact]
    public void urlFileExtMatchCutsTheQueryAndIgnoresCase()
    {
        string[] exts = { "zip" };
        Assert.True(BHO.urlFileExtMatch("http://example.test/f.zip?v=1.2", exts));
        Assert.True(BHO.urlFileExtMatch("http://example.test/F.ZIP", exts));
        // A string that is only the extension does not match.
        Assert.False(BHO.urlFileExtMatch("zip", exts));
        Assert.False(BHO.urlFileExtMatch("http://example.test/f.zip", null));
    }

    [Fact]
    public void registerAddsTheBrowserHelperObjectKeyAndUnregisterRemovesIt()
    {
        string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{00000003-1118-11da-8cd6-0800200c9888}";
        BHO.Register(typeof(BHO));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(key));
        BHO.Unregister(typeof(BHO));
        Assert.Null(Registry.LocalMachine.OpenSubKey(key));
        // A second Unregister on the removed key must not throw.
        BHO.Unregister(typeof(BHO));
    }

    [Fact]
    public void getSiteFailsBeforeSetSiteAndHandsTheSiteBackAfter()
    {
        BHO bho = new BHO();
        Guid iunknown = new Guid("00000000-0000-0000-C000-000000000046");
        object site;
        // 0x80004005 is E_FAIL, expected while no site is set.
        Assert.Equal(unchecked((int)0x80004005), Assert.Throws<COMException>(() => bho.GetSite(ref iunknown, out site)).ErrorCode);

        InternetExplorer window = new InternetExplorer();
        bho.SetSite(window);
        GC.SuppressFinalize(bho);
        bho.GetSite(ref iunknown, out site);
        Assert.Same(window, site);
    }

    [Fact]
    public void handleLinkWritesOneRecordALink()
    {
        LinkHandler handler = new LinkHandler();
        // Each CR LF in a field becomes two spaces, a trailing one is dropped, and é is written as
        // "?".
        Assert.True(handler.handleLink("http://example.test/a.zip", "line 1\r\nline 2", "http://example.test/\r\n", "a=\u00e9\n"));
        // An empty or null field writes no line for it.
        Assert.True(handler.handleLink("http://example.test/b.zip", "", null, null));
        Assert.Equal("Url=http://example.test/a.zip\r\nInfo=line 1  line 2\r\nReferer=http://example.test/\r\nCookie=a=?\r\n\r\n"
            + "Url=http://example.test/b.zip\r\n\r\n", readLog());

        // Links still queued while daman.exe isn't running go with the next one, which doesn't wait for ever.
        File.WriteAllText(LinkHandler.OUTPUT_FILE_PATH, "Url=http://example.test/c.zip\r\n\r\n");
        File.Delete(LOG);
        // Run off the test thread so a handler that never returns fails after 10 s instead of
        // hanging.
        Task<bool> handed = Task.Run(() => handler.handleLink("http://example.test/d.zip", null, null, null));
        Assert.True(handed.Wait(10000) && handed.Result);
        Assert.Equal("Url=http://example.test/c.zip\r\n\r\nUrl=http://example.test/d.zip\r\n\r\n", readLog());
    }

    [Fact]
    public void handleLinksWritesTheRefererAndCookieThenAPairARecord()
    {
        Assert.True(new LinkHandler().handleLinks(ScriptArray.from("http://example.test/", "a=1", "http://example.test/1.zip", "one", "http://example.test/2.zip", "two")));
        Assert.Equal("Referer=http://example.test/\r\nCookie=a=1\r\n\r\nUrl=http://example.test/1.zip\r\nInfo=one\r\n\r\n"
            + "Url=http://example.test/2.zip\r\nInfo=two\r\n\r\n", readLog());
    }

    [Fact]
    public void handleLinksStringWritesNothingForThreeItemsAndSplitsOnNewLines()
    {
        LinkHandler handler = new LinkHandler();
        // Three items give the referer and cookie but no Url and Info pair, so nothing is queued,
        // yet the call reports true.
        Assert.True(handler.handleLinksString("http://example.test/\na=1\nhttp://example.test/1.zip"));
        Assert.Equal("", readLog());
        Assert.True(handler.handleLinksString("http://example.test/\na=1\nhttp://example.test/1.zip\none"));
        Assert.Equal("Referer=http://example.test/\r\nCookie=a=1\r\n\r\nUrl=http://example.test/1.zip\r\nInfo=one\r\n\r\n", readLog());

        File.Delete(LOG);
        // A trailing newline adds no extra record.
        Assert.True(handler.handleLinksString("http://example.test/\na=1\nhttp://example.test/2.zip\ntwo\n"));
        Assert.Equal("Referer=http://example.test/\r\nCookie=a=1\r\n\r\nUrl=http://example.test/2.zip\r\nInfo=two\r\n\r\n", readLog());
    }
}
