/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace CydaRia.Core
{
    internal class RECoreEnums
    {
        public RECoreEnums() 
        { }
    }
}
