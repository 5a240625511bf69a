/*
 * Renders an arbitrary incoming value as bounded, quoted text for logging and remembers whether
 * anything was cut. Value switches on the runtime type and recurses into vector components,
 * one-dimensional arrays and a few dictionary types. Every write goes through Text, which clamps
 * to the overall character cap. Value count, nesting depth, items per collection and characters
 * per string are also capped, and ToString appends a truncation marker when any cap was hit. The
 * buffer, value counter and flag build up across calls and nothing here resets them.
 */
using System.Text;

namespace TelvaRen.Features.Self;

internal sealed class IncomingPayloadWriter {
    private const int MaxCharacters = 8192;
    private const int MaxItems = 32;
    private const int MaxDepth = 4;
    private const int MaxStringCharacters = 512;
    private const int MaxValues = 256;

    private readonly StringBuilder _text = new();

    /// <summary>
    /// When true, numbers lose their type-name wrapper and arrays lose their type and count header;
    /// for example int 5 prints as 5 instead of Int32(5).
    /// </summary>
    internal bool CompactValues;
    private bool _truncated;
    private int _values;

    internal void Text(string text)
    {
        // Only the room left under MaxCharacters is appended, so the buffer never grows past the
        // cap. For example, at length 8190 the 11-character marker adds just 2 characters and sets
        // the flag.
        int count = Math.Min(MaxCharacters - _text.Length, text.Length);
        _text.Append(text, 0, count);
        _truncated |= count < text.Length;
    }

    internal void Value(object? value, int depth = 0)
    {
        // Short-circuit order matters: once the buffer is full the counter is not incremented.
        // Every nested call counts, so the 257th value in one writer prints the marker. Depths 0
        // through 4 are rendered.
        if (_text.Length >= MaxCharacters || ++_values > MaxValues || depth > MaxDepth)
        {
            _truncated = true;
            Text("<truncated>");
            return;
        }

        switch (value)
        {
            case null:
                Text("null");
                return;
            case string text:
                Quote(text);
                return;
            case bool boolean:
                Text(boolean ? "true" : "false");
                return;
            // The invariant culture keeps the decimal separator as a dot on any locale, so 1.5f
            // prints as Single(1.5).
            case byte or sbyte or short or ushort or int or uint or long or ulong
                or float or double or decimal:
                string number = ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                Text(CompactValues ? number : value.GetType().Name + "(" + number + ")");
                return;
            case char character:
                Quote(character.ToString());
                return;
            case Enum enumValue:
                Text(enumValue.GetType().Name + "(");
                Quote(enumValue.ToString());
                Text(")");
                return;
            // Each component is its own float value one level deeper, so a Vector3 uses four of
            // the 256 value slots and prints as Vector3(Single(1),Single(2),Single(3)) when not
            // compact.
            case UnityEngine.Vector2 vector2:
                Text("Vector2(");
                Value(vector2.x, depth + 1);
                Text(",");
                Value(vector2.y, depth + 1);
                Text(")");
                return;
            case UnityEngine.Vector3 vector3:
                Text("Vector3(");
                Value(vector3.x, depth + 1);
                Text(",");
                Value(vector3.y, depth + 1);
                Text(",");
                Value(vector3.z, depth + 1);
                Text(")");
                return;
            case UnityEngine.Quaternion quaternion:
                Text("Quaternion(");
                Value(quaternion.x, depth + 1);
                Text(",");
                Value(quaternion.y, depth + 1);
                Text(",");
                Value(quaternion.z, depth + 1);
                Text(",");
                Value(quaternion.w, depth + 1);
                Text(")");
                return;
            // Only rank-1 arrays match here; multidimensional arrays fall to the unsupported case.
            // Adding GetLowerBound reads arrays that are not zero-based from their first element.
            case Array array when array.Rank == 1:
                Text(CompactValues ? "[" : array.GetType().Name + "(count=" + array.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")[");
                int limit = Math.Min(array.Length, MaxItems);
                int index = 0;
                for (; index < limit && _values < MaxValues && _text.Length < MaxCharacters; index++)
                {
                    if (index > 0) Text(",");
                    Value(array.GetValue(index + array.GetLowerBound(0)), depth + 1);
                }
                // Set when the item, value or character cap ended the loop early; for example a
                // 40-element array prints 32 items and flags truncation.
                _truncated |= index < array.Length;
                Text("]");
                return;
            // Only Photon Hashtables, exact System.Collections.Hashtable instances and closed
            // Dictionary<,> types print as maps. Any other IDictionary goes to the default case.
            case System.Collections.IDictionary dictionary when value is ExitGames.Client.Photon.Hashtable
                || value.GetType() == typeof(System.Collections.Hashtable)
                || value.GetType().IsGenericType
                && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                Text("map(count=" + dictionary.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "){");
                int count = 0;
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    // Truncation is flagged only when another entry is actually reached, so a map
                    // of exactly 32 entries is not marked.
                    if (count >= MaxItems || _values >= MaxValues || _text.Length >= MaxCharacters) { _truncated = true; break; }
                    if (count++ > 0) Text(",");
                    Value(entry.Key, depth + 1);
                    Text(":");
                    Value(entry.Value, depth + 1);
                }
                Text("}");
                return;
            default:
                Text("<unsupported:");
                // Only the quoted type name is written, never the object's contents.
                Quote(value.GetType().FullName ?? value.GetType().Name);
                Text(">");
                return;
        }
    }

    private void Quote(string value)
    {
        Text("\"");
        int count = Math.Min(value.Length, MaxStringCharacters);
        // If the character cap stops this loop, the later Text call for the closing quote finds no
        // room and sets the flag itself.
        for (int index = 0; index < count && _text.Length < MaxCharacters; index++)
        {
            char character = value[index];
            if (character == '"' || character == '\\') Text("\\" + character);
            else if (char.IsControl(character) || character == '\u2028' || character == '\u2029') Text("\\u" + ((int)character).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
            else Text(character.ToString());
        }
        if (count < value.Length)
        {
            _truncated = true;
            Text("<truncated>");
        }
        Text("\"");
    }

    /// <summary>
    /// The marker goes after the capped text, so the returned string can exceed MaxCharacters.
    /// </summary>
    public override string ToString()
        => _text.ToString() + (_truncated ? " incomingPayloadTruncated=true" : string.Empty);
}
