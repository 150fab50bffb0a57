using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;

namespace Velrinia.Application.DownloadAcceleratorManager
{
    [ComVisible(true), Guid("64B6EEAF-13A8-30F7-9AB9-E4AF54AC40BE")]
    public sealed class LinkHandler
    {
        #region helper methods

        public static string getProgramFolderPath()
        {
            try
            {
                string result = null;

                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Velrinia\\Download Accelerator Manager");
                if (key != null)
                {
                    result = key.GetValue("programFolder", null) as string;
                    key.Close();
                }

                // An empty registry value is treated the same as a missing one.
                if (result == null || result.Equals(""))
                {
                    // if failed to get the path from the registry, then try to locate the folder base on the location of the current assembly

                    string dir = Assembly.GetAssembly(typeof(LinkHandler)).CodeBase;

                    int p = dir.LastIndexOf('/');
                    if (p == -1)
                        p = dir.LastIndexOf('\\');

                    dir = dir.Substring(0, p + 1);
                    dir = dir.Substring(dir.IndexOf(':') + 1).TrimStart('/');

                    result = dir.Replace('/', '\\');
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        public static string getProgramExecutablePath()
        {
            return getProgramFolderPath() + "\\daman.exe";
        }

        public static bool startDownload()
        {
            try
            {
                string exe = getProgramExecutablePath();
                // "/d" tells the program to process the queued links.
                Process.Start(exe, "/d");
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace, "DAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        #endregion

        #region actual tasks

        public static readonly string OUTPUT_FILE_PATH = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + @"Low\damlinks.in";

        public static void preOutput()
        {
            Directory.CreateDirectory(OUTPUT_FILE_PATH.Substring(0, OUTPUT_FILE_PATH.LastIndexOf('\\')));
        }

        public static byte[] toByteArray(string str)
        {
            // Characters outside ASCII are written as '?'.
            return new System.Text.ASCIIEncoding().GetBytes(str);
        }

        private static void writeLink(FileStream output, string url, string info, string referer, string cookie)
	    {
		    string crlf = "\r\n";

		    // Line breaks are removed so each value stays on its own "Key=value" line.
		    byte[] url_array    = url == null ? null : toByteArray("Url=" + singleLine(url) + crlf);
		    // Info line breaks become spaces rather than being removed. Null or empty info writes
		    // no Info line at all.
		    byte[] info_array   = info == null || info.Equals("") ? null : toByteArray("Info=" + info.Replace ('\r', ' ').Replace ('\n', ' ') + crlf);
		    byte[] referer_array= referer == null ? null : toByteArray("Referer=" + singleLine(referer) + crlf);
		    byte[] cookie_array = cookie == null ? null : toByteArray("Cookie=" + singleLine(cookie) + crlf);

		    byte[] crlf_array    = toByteArray(crlf);

		    if (url_array != null)
                output.Write(url_array, 0, url_array.Length);

            if (info_array != null)
                output.Write(info_array, 0, info_array.Length);

            if (referer_array != null)
                output.Write(referer_array, 0, referer_array.Length);

            if (cookie_array != null)
                output.Write(cookie_array, 0, cookie_array.Length);

            // A blank line ends each record, so the reader can split records on an empty line.
            output.Write(crlf_array, 0, crlf_array.Length);
	    }

        private static string singleLine(string value)
        {
            return value.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Returns once the queue file is missing or empty, polling every 500 ms. A non-empty
        /// file means earlier links are still pending, so appending now would mix batches.
        /// After 5 seconds the download program is taken not to be running, and the new links
        /// are appended to the pending ones, so the next start takes them all.
        /// </summary>
        private static void waitToWrite()
        {
            for (int tries = 0; tries < 10; tries++)
            {
                if (!File.Exists(OUTPUT_FILE_PATH))
                    return;

                FileInfo f = new FileInfo(OUTPUT_FILE_PATH);
                if (f.Length == 0)
                    return;

                System.Threading.Thread.Sleep(500);
            }
        }

        /// <returns>true if the link was written and the download program was started.</returns>
        public bool handleLink(string url, string info, string referer, string cookie)
        {
            try
            {
                // The folder must exist before the FileStream opens the file in Append mode.
                preOutput();

                waitToWrite();

                // add a link
                FileStream output = new FileStream(OUTPUT_FILE_PATH, FileMode.Append, FileAccess.Write, FileShare.None);
                writeLink(output, url, info, referer, cookie);
                output.Close();

                return startDownload();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace, "DAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private bool handleLinksHelper(object[] links)
        {
            FileStream output = null;
            
            try
            {
                // Layout is [referer, cookie, url1, info1, url2, info2, ...], so more than three
                // elements means at least one url/info pair. Otherwise nothing is written, but the
                // program is still started. A last url without its info, such as the empty item
                // after a closing newline, is not written.
                if (links != null && links.Length > 3)
                {
                    preOutput();

                    waitToWrite();
                    output = new FileStream(OUTPUT_FILE_PATH, FileMode.Append, FileAccess.Write, FileShare.None);

                    // The first record carries only the shared Referer and Cookie and has no Url
                    // line. The pairs that follow have no Referer or Cookie of their own.
                    writeLink(output, null, null, links[0] as string, links[1] as string);

                    for (int i = 2; i + 1 < links.Length; i += 2)
                        writeLink(output, links[i] as string, links[i + 1] as string, null, null);

                    output.Close();
                }

                return startDownload();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace, "DAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Closes the stream when writing throws partway. Closing an already closed
                // FileStream again has no effect.
                output?.Close();
            }
        }

        public bool handleLinksEx(object o, string numElementPropertyName)
        {
            try
            {
                object[] links = DispatchHelpers.getObjectArrayFrom__COMObjectArray(o, numElementPropertyName);
                return handleLinksHelper(links);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + e.StackTrace);
                return false;
            }
        }

        public bool handleLinks(object o)
        {
            return handleLinksEx(o, "length");
        }

        public bool handleLinksString(string links)
        {
            // Splits on '\n' only. A '\r' left at the end of an item is stripped later when the
            // record is written.
            string[] strs = links.Split('\n');
            return handleLinksHelper(strs);
        }

        /// <summary>
        /// same as handleLinksString (provided just for completeness)
        /// </summary>
        public bool handleLinksStringArray(string[] links)
        {
            return handleLinksHelper(links);
        }

        #endregion
    }

    class DispatchHelpers
    {
        // get the COM object as an array
        internal static object[] getObjectArrayFrom__COMObjectArray(object comObject, string numElementPropertyName)
        {
            // The element count comes from the named property, e.g. "length" on a script array.
            // Elements are read as properties named "0", "1", and so on.
            int len = Convert.ToInt32( getPropertyValue(comObject, numElementPropertyName) );

            object[] arr = new object[len];
            for (int i = 0; i < len; i++)
                arr[i] = getPropertyValue(comObject, i.ToString());

            return arr;
        }

        // get a property value from a dispatch object
        internal static object getPropertyValue(object dispObject, string property)
        {
            Type t = dispObject.GetType();
            // Late-bound IDispatch property get, so any COM object exposing these names works.
            return t.InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, dispObject, null);
        }
    }
}
