namespace System.Collections.Generic;

/// <summary>net48 lacks KeyValuePair.Deconstruct, which <c>foreach (var (k, v) in dictionary)</c> needs.</summary>
internal static class KeyValuePairDeconstruct
{
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
