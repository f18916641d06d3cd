namespace ElroRia.UI
{
    /// <summary>The item a picker window returned.</summary>
    public sealed class PickedItem<T>
    {
        public PickedItem(T item) { Selected = item; }

        public T Selected { get; }
    }
}
