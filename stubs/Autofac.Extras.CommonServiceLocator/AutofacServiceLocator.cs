// Stand-in for the Autofac.Extras.CommonServiceLocator package (not served here): CommonServiceLocator over an Autofac scope.
using System;
using System.Collections.Generic;
using Autofac;
using CommonServiceLocator;

namespace Autofac.Extras.CommonServiceLocator
{
	public class AutofacServiceLocator : ServiceLocatorImplBase
	{
		private readonly IComponentContext container;

		public AutofacServiceLocator(IComponentContext container)
		{
			this.container = container ?? throw new ArgumentNullException(nameof(container));
		}

		protected override object DoGetInstance(Type serviceType, string key)
		{
			return key == null ? container.Resolve(serviceType) : container.ResolveNamed(key, serviceType);
		}

		protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
		{
			return (IEnumerable<object>)container.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
		}
	}
}
