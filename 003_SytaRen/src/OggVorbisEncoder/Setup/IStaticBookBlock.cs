/*
 * Exposes static codebooks as a jagged array, grouped into inner arrays.
 */
namespace OggVorbisEncoder.Setup
{
	public interface IStaticBookBlock
	{
		IStaticCodeBook[][] Books { get; }
	}
}
