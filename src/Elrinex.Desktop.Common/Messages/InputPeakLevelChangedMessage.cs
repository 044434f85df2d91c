/*
 * Carries one int Volume; the record is not sealed, so derived records can extend it.
 */
namespace Elrinex.Desktop.Common.Messages;
public record InputPeakLevelChangedMessage(int Volume);
