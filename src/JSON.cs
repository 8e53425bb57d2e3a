/*
 * Turns a callback's JSON text into the runtime's loose types: ParseJSON parses it with
 * System.Text.Json and hands the root to ToValue, which maps each element by its kind and recurses
 * into objects and arrays.
 */
using System;
using System.Collections;
using System.Text.Json;

/// <summary>
/// Reads a callback answer: objects become Hashtables, arrays UnityScript Arrays, numbers doubles, and
/// strings, true, false and null stay as they are.
/// </summary>
public class JSON
{
    public static Hashtable ParseJSON(string json)
    {
        // Malformed text throws from JsonDocument.Parse, and a root that is not an object, such as
        // [1, 2], comes back as null through the as cast.
        using (JsonDocument document = JsonDocument.Parse(json))
            return ToValue(document.RootElement) as Hashtable;
    }

    private static object ToValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                Hashtable table = new Hashtable();

                // A key repeated within one object keeps its last value, as the indexer
                // overwrites.
                foreach (JsonProperty property in element.EnumerateObject())
                    table[property.Name] = ToValue(property.Value);

                return table;
            case JsonValueKind.Array:
                UnityScript.Lang.Array array = new UnityScript.Lang.Array();

                foreach (JsonElement item in element.EnumerateArray())
                    array.Add(ToValue(item));

                return array;
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }
}
