/*
 * Names three codebook map kinds, numbered 0 to 2: None, Implicit and Listed.
 */
namespace OggVorbisEncoder.Setup
{
	public enum CodeBookMapType
	{
		None = 0,
		Implicit = 1,
		Listed = 2
	}
}
