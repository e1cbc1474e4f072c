/*
 * Declares an interface with no members, so implementing it only tags a type.
 */
namespace Quanotra.ComponentModel
{
    public interface ITagSpace
    {
    }
}
