using Quarimex.Pos.Contracts.Extensions;

namespace Quarimex.Pos.Contracts.Helpers
{
	// Compares by the JSON of all its data (OperativeCache matches a repeated request with Equals).
	public abstract class ValueObject
	{
		public override bool Equals(object obj)
		{
			return obj != null && obj.GetType() == GetType() && obj.ToValueJson() == this.ToValueJson();
		}

		public override int GetHashCode()
		{
			return this.ToValueJson().StableHash();
		}
	}
}
