/*
 * Defines an attribute that takes a string and stores nothing.
 */
namespace A
{
    class AssemblyInfoAttribute:System.Attribute{
    public AssemblyInfoAttribute(string str){}
        }
}
