/*
 * Describes an installed package: id, MSI version, platform, package type and edition.
 */
using System;

namespace Garvanex.Infrastructure.Setup
{
	public class PackageInfo
	{
		public string Id { get; set; }

		public Version MsiVersion { get; set; }

		public Platform Platform { get; set; }

		public string PackageType { get; set; }

		public string Edition { get; set; }
	}
}
