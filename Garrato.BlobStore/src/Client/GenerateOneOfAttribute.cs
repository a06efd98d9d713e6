namespace OneOf
{
    /// <summary>
    /// Marks a OneOfBase class whose conversions are written beside it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class GenerateOneOfAttribute : Attribute;
}
