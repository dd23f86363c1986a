using System.Collections.ObjectModel;

namespace VelleTia;

/// <summary>A list that is read only once it is built.</summary>
internal sealed class Built<T>(IList<T> items) : ReadOnlyCollection<T>(items);
