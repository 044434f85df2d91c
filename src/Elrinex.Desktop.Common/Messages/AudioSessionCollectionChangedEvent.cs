using System.Collections.ObjectModel;
using Elrinex.Desktop.Common.Models;

namespace Elrinex.Desktop.Common.Messages;

/// <summary>
/// Represents a message indicating that the running app audio session list has changed.
/// </summary>
/// <param name="Size">The new size of the list.</param>
/// <param name="Sessions">The new list of running app audio sessions.</param>
public record AudioSessionCollectionChangedEvent(int Size, ObservableCollection<AudioSessionEventsHandler> Sessions);
