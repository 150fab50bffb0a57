namespace Velrinia.Application.DownloadAcceleratorManager
{
	/// <summary>
	/// Declares no members, so implementing it adds nothing to a type.
	/// </summary>
	public interface IObserver
	{
	}
}
