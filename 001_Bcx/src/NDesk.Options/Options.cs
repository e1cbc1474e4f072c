/*
 * Declares a two-argument callback delegate and the three ways an option may take a value: none,
 * optional or required.
 */
namespace NDesk.Options
{
    using System.Security.Permissions;

    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType
    {
        None,
        Optional,
        Required,
    }
}
