/*
 * Byte-level helpers used when building the JSON payload of a chunk. They check whether a record
 * is a JSON object and join records into one array, [r1,r2,...], written into an exactly sized
 * buffer. They also trim bytes from span ends and find a byte sequence in a span.
 */
using System.Text;
using System.Text.Json;

namespace Agent.Common.Buffering;

internal static class ChunkHelper
{
    private static readonly byte[] _startArray = Encoding.UTF8.GetBytes("[");
    private static readonly byte[] _endArray = Encoding.UTF8.GetBytes("]");
    private static readonly byte[] _comma = Encoding.UTF8.GetBytes(",");

    /// <summary>
    /// Returns false for bytes that fail to parse, and also for valid JSON whose root is an array,
    /// string, number or literal.
    /// </summary>
    public static bool IsValidJsonObject(byte[] bytes)
    {
        try
        {
            using var jsonDocument = JsonDocument.Parse(bytes);
            var rootElement = jsonDocument.RootElement;
            return rootElement.ValueKind is JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static byte[] ToBinaryJson(IList<byte[]> records)
    {
        // The length is exact: two brackets, all record bytes and one comma between each pair.
        // E.g. two 7-byte records give 1 + 14 + 1 + 1 = 17 bytes. Flush calls this only with at
        // least one record.
        var resultLength = _startArray.Length + records.Sum(x => x.Length) + _comma.Length * (records.Count - 1) +
                           _endArray.Length;
        var resultArray = new byte[resultLength];
        ToJsonArrayFromArrays(records, ref resultArray);
        return resultArray;
    }

    /// <summary>
    /// Writes from index 0 and expects resultArray to be at least the size ToBinaryJson computes;
    /// records are copied as they are, without validation or escaping.
    /// </summary>
    internal static void ToJsonArrayFromArrays(IList<byte[]> arrays, ref byte[] resultArray)
    {
        var index = 0;
        Buffer.BlockCopy(_startArray, 0, resultArray, index, _startArray.Length);
        index += _startArray.Length;
        foreach (var (x, i) in arrays.Select((x, i) => (x, i)))
        {
            Buffer.BlockCopy(x, 0, resultArray, index, x.Length);
            index += x.Length;
            if (i != arrays.Count - 1)
            {
                Buffer.BlockCopy(_comma, 0, resultArray, index, _comma.Length);
                index += _comma.Length;
            }
        }

        Buffer.BlockCopy(_endArray, 0, resultArray, index, _endArray.Length);
    }

    /// <summary>
    /// Skips matching bytes from both ends; if every byte matches, i passes j and an empty span
    /// comes back. E.g. trimming '[' and ']' from [ab] yields ab.
    /// </summary>
    public static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> bytes, params byte[] trimChars)
    {
        int i = 0, j = bytes.Length - 1;
        while (i <= j && trimChars.Contains(bytes[i]))
        {
            i++;
        }

        while (j >= i && trimChars.Contains(bytes[j]))
        {
            j--;
        }

        return bytes.Slice(i, j - i + 1);
    }

    /// <summary>
    /// Tests each position from start onward; returns -1 when subArray never matches or is longer
    /// than what remains.
    /// </summary>
    public static int IndexOf(Span<byte> array, Span<byte> subArray, int start = 0)
    {
        for (var i = start; i <= array.Length - subArray.Length; i++)
        {
            if (array.Slice(i, subArray.Length).SequenceEqual(subArray))
            {
                return i;
            }
        }

        return -1;
    }
}
