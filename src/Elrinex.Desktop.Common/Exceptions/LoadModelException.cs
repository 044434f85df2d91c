namespace Elrinex.Desktop.Common;

/// <summary>
/// A model file's metadata could not be loaded.
/// </summary>
public class LoadModelException : Exception
{
    /// <param name="path">The model file.</param>
    /// <param name="source">The component that loaded it.</param>
    public LoadModelException(string path, string source) : base($"Failed to load model `{path}`")
    {
        // This replaces the default Source, the throwing assembly, with the component that loaded
        // the model.
        Source = source;
    }
}
