/*
 * The request bases behind caching. IPosCachedRequest marks requests with a RequestId, and
 * IOrderDependentPosCacheRequest marks those tied to an OrderId. PosCachedRequest adds
 * ValueObject's JSON equality. CachedOrderRequest has both RequestId and OrderId. OrderRequest has
 * only OrderId.
 */
using System;
using Quarimex.Pos.Contracts.Helpers;

namespace Quarimex.Pos.Contracts.Data
{
	public interface IPosCachedRequest
	{
		Guid RequestId { get; }
	}

	public interface IOrderDependentPosCacheRequest
	{
		Guid OrderId { get; }
	}

	/// <summary>
	/// Derives from ValueObject, so RequestId enters Equals and GetHashCode along with every
	/// derived property.
	/// </summary>
	public abstract class PosCachedRequest : ValueObject, IPosCachedRequest
	{
		public Guid RequestId { get; set; }
	}

	/// <summary>
	/// Not a ValueObject, so Equals stays reference equality.
	/// </summary>
	public abstract class OrderRequest : IOrderDependentPosCacheRequest
	{
		public Guid OrderId { get; set; }
	}

	public abstract class CachedOrderRequest : PosCachedRequest, IOrderDependentPosCacheRequest
	{
		public Guid OrderId { get; set; }
	}
}
