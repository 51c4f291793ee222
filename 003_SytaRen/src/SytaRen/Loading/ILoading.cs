namespace SytaRen.Loading
{
	/// <summary>
	/// Tells whether a loading task is running.
	/// </summary>
	public interface ILoading
	{
		bool IsLoading();
	}
}
