namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    /// <summary>
    /// Implemented by properties that can fold their value into another object given as p_MergeTo.
    /// </summary>
    public interface IMergeableProperty
    {
        void Merge(object p_MergeTo);
    }
}
