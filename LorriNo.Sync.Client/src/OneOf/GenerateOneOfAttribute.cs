/*
 * Declares a marker attribute for classes that holds no data.
 */
namespace OneOf
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class GenerateOneOfAttribute : Attribute
    {
        public GenerateOneOfAttribute()
        {
        }
    }
}
