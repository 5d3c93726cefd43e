/*
 * Declares an empty class in the SIA3 namespace whose only method does nothing.
 */
namespace SIA3
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
