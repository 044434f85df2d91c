/*
 * Members are numbered 0 to 3, so Prod is the default value.
 */
namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	public enum ProductEnvironment
	{
		Prod,
		Uat,
		Dev,
		Pr
	}
}
