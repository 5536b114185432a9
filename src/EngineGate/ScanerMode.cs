/*
 * Declares three internal mode values with implicit numbers zero to two.
 */
namespace ElreRo.Hub.EngineGate
{
	internal enum ScanerMode
	{
		/// <summary>
		/// Numbered zero, so default(ScanerMode) yields System.
		/// </summary>
		System,
		Path,
		Retry
	}
}
