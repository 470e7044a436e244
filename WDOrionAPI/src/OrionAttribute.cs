/*
 * Tags a class or struct with one or more string identifiers, each kept in the internal ID field.
 */
using System;

namespace WDOrionAPI
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct,
     AllowMultiple = true)]
    public class OrionAttribute : Attribute
    {
        internal readonly string ID;

        public OrionAttribute(string id)
        {
            this.ID = id;
        }
    }
}
