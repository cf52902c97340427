/*
 * Shared strings for the named-pipe WCF root address and the progress service name.
 */
namespace Garvanex.Infrastructure.Services
{
	public static class Constants
	{
		public const string NetPipeRootUri = "net.pipe://localhost/Garvanex/";

		public const string ProgressNotificationService = "ProgressNotificationService";
	}
}
