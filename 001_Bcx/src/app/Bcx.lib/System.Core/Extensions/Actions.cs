/*
 * Supplies methods that do nothing, taking either no argument or one ignored value.
 */
namespace Quanotra
{
    public static class Actions
    {
        public static void Nop()
        {
        }

        public static void Nop<T>(T value)
        {
        }
    }
}
