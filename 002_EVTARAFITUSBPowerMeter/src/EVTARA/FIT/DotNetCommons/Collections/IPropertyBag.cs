namespace EVTARA.FIT.DotNetCommons.Collections
{
    /// <summary>
    /// A set of named values.
    /// </summary>
    public interface IPropertyBag
    {
        int PropertyCount { get; }
        bool HasProperty(string name);
        object Get(string name);
        double GetDouble(string name);
        void Set(string name, object value);
    }
}
