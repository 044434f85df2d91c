/*
 * CalcOptimalBufferSize reports success as a bool and returns the size through out.
 */
namespace Elrinex.Packages.Desktop.Shared.Interfaces
{
	public interface IPerformanceBenchmarkService
	{
		string LogsDir { get; set; }

		bool CalcOptimalBufferSize(uint initialSize, out uint bufferSize);
	}
}
