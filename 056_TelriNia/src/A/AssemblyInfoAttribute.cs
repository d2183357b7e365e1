using System;

namespace A
{
    /// <summary>
    /// The constructor ignores its argument; the attribute keeps no data.
    /// </summary>
    public class AssemblyInfoAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="str">Name of the assembly</param>
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
