/*
 * Default is 0, so a Lifetime property that is never set reads as Default.
 */
namespace Elrinex.Packages.Desktop.Shared.IoC
{
	public enum ObjectLifetime
	{
		Default,
		Transient,
		Singleton,
		Scoped
	}
}
