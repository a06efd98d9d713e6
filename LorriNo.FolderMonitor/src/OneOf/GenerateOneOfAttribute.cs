using System;

namespace OneOf
{
    //Ensures source gen is used so we dont get RS0030 errors when using the actual attribute
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class GenerateOneOfAttribute : System.Attribute { }
}
