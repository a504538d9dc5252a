/*
 * Declares an internal attribute whose constructor accepts one string and keeps nothing.
 */
using System;

namespace Metadata
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(String str) { }
    }
}
