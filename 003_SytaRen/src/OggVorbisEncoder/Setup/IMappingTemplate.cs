/*
 * Exposes an array of mappings alongside an array of residue templates.
 */
namespace OggVorbisEncoder.Setup
{
	public interface IMappingTemplate
	{
		Mapping[] Mapping { get; }
		IResidueTemplate[] ResidueTemplate { get; }
	}
}
