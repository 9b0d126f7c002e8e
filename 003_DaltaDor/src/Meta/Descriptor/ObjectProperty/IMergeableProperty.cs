namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    /// <summary>
    /// Implemented by properties that can fold the value of another object, given as p_MergeFrom,
    /// into their own.
    /// </summary>
    public interface IMergeableProperty
    {
        void Merge(object p_MergeFrom);
    }
}
