/*
 * Declares the COM site interface through which the browser passes its site to BHO and queries it
 * back.
 */
using System;
using System.Runtime.InteropServices;

namespace Velrinia.Application.DownloadAcceleratorManager
{
	[
	ComImport,  Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"),  InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
	]
	public interface IObjectWithSite
	{
		void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] Object pUnkSite);

		void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out Object ppvSite);
	}
}
