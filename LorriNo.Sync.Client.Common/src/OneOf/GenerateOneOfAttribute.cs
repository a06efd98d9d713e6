/*
 * Declares a marker attribute with no members that can be applied once per class and is not
 * inherited by subclasses.
 */
using System;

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
