using midaRex.Pos.Common;

namespace Quarimex.Pos.Host
{
	public class PosUtils : IPosUtils
	{
		public void PosServiceRestart()
		{
			System.Environment.Exit(0);
		}
	}
}
