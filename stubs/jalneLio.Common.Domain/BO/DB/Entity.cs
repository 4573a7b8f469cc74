// Stand-in for the maker's jalneLio.Common.Domain library (not served by any registry): the base of the mapped entities.
using System;

namespace jalneLio.Common.Domain.BO.DB
{
	public abstract class Entity
	{
		public virtual Guid Id { get; set; }
	}
}
