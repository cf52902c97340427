/*
 * CPU platform of a package or OS; Neutral is the default value.
 */
namespace Garvanex.Infrastructure.Setup
{
	public enum Platform
	{
		Neutral,
		x86,
		x64
	}
}
