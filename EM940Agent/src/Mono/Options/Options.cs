/*
 * Declares the option value kinds and a generic two-argument key/value callback delegate.
 */
using System.Security.Permissions;

namespace Mono.Options
{
    public enum OptionValueType : int
    {
      None,
      Optional,
      Required,
    };

    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
}
