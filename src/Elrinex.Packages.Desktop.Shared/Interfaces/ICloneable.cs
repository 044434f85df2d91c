/*
 * Declares a typed Clone. Because of out T, an ICloneable of a derived type also serves as one of
 * its base type.
 */
namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	public interface ICloneable<out T>
	{
		T Clone();
	}
}
