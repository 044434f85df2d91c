/*
 * Marks classes for container registration. Because Inherited is false, a subclass does not carry
 * its base class's attribute.
 */
using System;

namespace Elrinex.Packages.Desktop.Shared.IoC
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class ContainerRegistrationAttribute : Attribute
	{
		public Type? InterfaceType { get; set; }

		public string Configuration { get; set; } = string.Empty;

		public ObjectLifetime Lifetime { get; set; }

		public string? Name { get; set; }

		public bool Ignore { get; set; }
	}
}
