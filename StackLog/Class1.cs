/*
 * Declares an empty internal class with no fields or methods.
 */
namespace StackLog
{
    class Class1
    {
    }
}
