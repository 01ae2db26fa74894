/*
 * Declares an empty internal class with no members or behavior.
 */
namespace Dormevan.Opc.Licenses
{
    internal class Dummy
    {
    }
}
