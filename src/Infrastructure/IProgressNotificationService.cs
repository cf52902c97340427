/*
 * WCF contract for progress reports, sent one-way so that no reply message comes back.
 */
using System.ServiceModel;

namespace Garvanex.Infrastructure.Services
{
	[ServiceContract]
	public interface IProgressNotificationService
	{
		[OperationContract(IsOneWay = true)]
		void NotifyProgress(string packageId, int overallPercentage);
	}
}
