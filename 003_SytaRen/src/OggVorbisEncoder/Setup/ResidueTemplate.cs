/*
 * Two enums, residue limit kinds and residue types, each numbered 0 to 2.
 */
namespace OggVorbisEncoder.Setup
{
	public enum ResidueLimitType
	{
		LowPass = 0,
		PointStereo = 1,
		LowFrequencyEffects = 2
	}
	
	public enum ResidueType
	{
		Zero = 0,
		One = 1,
		Two = 2
	}
}
