// Stand-in for the maker's RabbitMqClient library (not served by any registry): hosts the RabbitMQ listeners; the program names no broker or queue, so there are none.
using jalneLio.Common.Logging;

namespace RabbitMqClient
{
	public class RabbitMqListenerHoster
	{
		private static readonly ILog Log = IikoBizLogManager.GetLogger(typeof(RabbitMqListenerHoster));

		public void StartAll()
		{
			Log.Info("No RabbitMQ listeners are configured.");
		}
	}
}
