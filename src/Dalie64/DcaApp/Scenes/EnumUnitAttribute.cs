/*
 * Marks an enum type with a unit string, set through an internal constructor and read through
 * Unit.
 */
using System;

namespace Dalie64.DcaApp.Scenes
{
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class EnumUnitAttribute : Attribute
    {
        public string Unit { get; private set; }

        internal EnumUnitAttribute(string theUnit)
        {
            Unit = theUnit;
        }
    }
}
