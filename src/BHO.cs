/*
 * Intercepts browser navigations whose URL ends in a download file extension, hands the URL to a
 * LinkHandler and cancels the browser's own navigation. The browser calls SetSite with its site,
 * which reads the extension list and integration flag from the registry and then subscribes to
 * BeforeNavigate2. SetSite with null unsubscribes and releases the stored COM references. Register
 * and Unregister add or remove the class GUID under the Browser Helper Objects key.
 */
namespace Velrinia.Application.DownloadAcceleratorManager
{
	using Microsoft.Win32;
	using SHDocVw;
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;

	[
	ProgId("Velrinia.Application.DownloadAcceleratorManager.BHO"),
	Guid("00000003-1118-11da-8cd6-0800200c9888"),
	ClassInterface(ClassInterfaceType.None)
	]
	public sealed partial class BHO : IObserver, IObjectWithSite
	{
		private const int E_NOINTERFACE = unchecked((int)0x80004002);
		private const int E_FAIL = unchecked((int)0x80004005);

		private IWebBrowser2 m_pIWebBrowser2;
		private DWebBrowserEvents2_Event m_pDWebBrowserEvents2;

		private LinkHandler linkHandler;
		
		private string[] dlFileExts = null;
		private bool ieIntegrated = false;

		public BHO()
		{
		}

		~BHO()
		{
			Release();
		}

		/// <summary>
		/// Settings are read only when the current-user key exists, and any registry error is
		/// swallowed so SetSite never fails here.
		/// </summary>
		private void init()
		{
			try
			{
				RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Velrinia\Download Accelerator Manager");
				if(key!=null)
				{
					object o = key.GetValue("biDlFileExts", null);
					if(o==null) // if file extension not defined
					{
						dlFileExts = new String[]{"exe","zip","rar","gzip","gz","z","tar","arc","arj","jar","ace","lha","lzh","pak",
										  "cab","bin","mp3","mp2","wav","wma","avi","mpe","mpg","mpeg","asf","qt","mov","ram","rv","asx","wmv","m2v","viv","fli"};
					}
					else
						dlFileExts = ((string)o).ToLower().Split(' ');

					RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"Software\Velrinia\Download Accelerator Manager\Bi\iexplore.exe");
					if(key2!=null)
					{
						// A missing "int" value defaults to 1, so integration is on unless it is
						// set to something else.
						ieIntegrated = ((int)key2.GetValue("int", 1))==1;
						key2.Close();

						if(ieIntegrated)
						{
							linkHandler = new LinkHandler();
						}
					}
					
					key.Close();
				}
			}
			catch(System.Exception)
			{
			}
		}

		public static bool urlFileExtMatch(string url, string[] fileExts)
		{
			if(fileExts!=null && fileExts.Length>0)
			{
				int i = url.LastIndexOf('?');
				if(i!=-1)
					url = url.Substring(0, i);
	
				i = url.LastIndexOf('.');
				if(i==-1)
					return false;

				string ext = url.Substring(i+1).ToLower();

				foreach(string e in fileExts)
				{
					if(e.Equals(ext))
						return true;
				}
			}

			return false;
		}

		public void BeforeNavigate2(object pDisp, 
									  ref object URL, 
									  ref object Flags, 
									  ref object TargetFrameName, 
									  ref object PostData, 
									  ref object Headers, 
									  ref bool Cancel)
		{
			string strUrl = URL as string;

			if(ieIntegrated && urlFileExtMatch(strUrl, dlFileExts))
			{
				if(linkHandler!=null)
				{
					linkHandler.handleLink(strUrl, null, null, null);
				}

				// The browser's navigation is cancelled even when no link handler was created.
				Cancel = true;
			}
		}

		public void SetSite(object pUnkSite)
		{
			if (pUnkSite != null)
			{
				// init runs before subscribing so the extension list and flag are set when the
				// first BeforeNavigate2 fires.
				init();
				m_pIWebBrowser2 = (IWebBrowser2)pUnkSite;
				m_pDWebBrowserEvents2 = (DWebBrowserEvents2_Event)pUnkSite;
				m_pDWebBrowserEvents2.BeforeNavigate2 += new DWebBrowserEvents2_BeforeNavigate2EventHandler(this.BeforeNavigate2);
			}
			else
			{
				if (m_pDWebBrowserEvents2 != null)
					m_pDWebBrowserEvents2.BeforeNavigate2 -= new DWebBrowserEvents2_BeforeNavigate2EventHandler(this.BeforeNavigate2);
				Release();
			}
		}

		public void GetSite(ref Guid riid, out object ppvSite)
		{
			ppvSite = null;
			if (m_pIWebBrowser2 != null)
			{
				IntPtr punk = IntPtr.Zero;
				IntPtr iPtr = Marshal.GetIUnknownForObject(m_pIWebBrowser2);

				// A failed query leaves punk zero, and the temporary IUnknown is released in both
				// cases.
				Marshal.QueryInterface(iPtr, ref riid, out punk);
				Marshal.Release(iPtr);

				if (!punk.Equals(IntPtr.Zero))
				{
					ppvSite = Marshal.GetObjectForIUnknown(punk);
					Marshal.Release(punk);
				}
				else
				{
					// The stored browser references are dropped before the failure HRESULT is
					// thrown as an exception.
					Release();
					Marshal.ThrowExceptionForHR(E_NOINTERFACE);
				}
			}
			else
			{
				Release();
				Marshal.ThrowExceptionForHR(E_FAIL);
			}
		}
		protected void Release()
		{
			if (m_pDWebBrowserEvents2 != null)
			{
				Marshal.ReleaseComObject(m_pDWebBrowserEvents2);
				m_pDWebBrowserEvents2 = null;
			}

			if (m_pIWebBrowser2 != null)
			{
				Marshal.ReleaseComObject(m_pIWebBrowser2);
				m_pIWebBrowser2 = null;
			}
		}

		[ComRegisterFunction()]
		public static void Register(Type t)
		{
			string guid = t.GUID.ToString("B");
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects");
			key.CreateSubKey(guid).Close();
			key.Close();
		}

		[ComUnregisterFunction()]
		public static void Unregister(Type t)
		{
			string guid = t.GUID.ToString("B");
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects");
			key.DeleteSubKey(guid, false);
			key.Close();
		}
	}
}
