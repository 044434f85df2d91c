/*
 * Wraps one NpsSurveyDetailsDto; message equality relies on that type's own Equals implementation.
 */
using Elrinex.Desktop.Common.Models.NpsSurvey;

namespace Elrinex.Desktop.Common.Messages;
public sealed record NpsSurveyDetailsUiMessage(NpsSurveyDetailsDto NpsSurveyDetailsDto);
