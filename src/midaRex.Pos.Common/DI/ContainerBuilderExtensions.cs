/*
 * Applies the caller's module registrations to an Autofac builder, then registers DiHelper's build
 * callback, and returns the builder for chaining.
 */
using System;
using Autofac;
using Quarimex.Pos.Host.DI;

namespace midaRex.Pos.Common.DI
{
	public static class ContainerBuilderExtensions
	{
		public static ContainerBuilder ConfigureContainer(this ContainerBuilder builder, Action<ContainerBuilder> registerModules)
		{
			registerModules(builder);
			builder.RegisterBuildCallback(DiHelper.RegisterBuildCallback);
			return builder;
		}
	}
}
