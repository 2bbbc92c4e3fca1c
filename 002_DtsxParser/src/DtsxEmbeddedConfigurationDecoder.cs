/*
 * Turns Base64 text holding raw Deflate data into UTF-8 text, and returns the input unchanged when
 * it is not valid Base64 or not valid Deflate data.
 */
using System.IO.Compression;
using System.Text;

namespace DtsxParser;

public static class DtsxEmbeddedConfigurationDecoder
{
    public static string? DecodeOrDefault(string value)
    {
        try
        {
            // A null value throws ArgumentNullException here, which is not caught.
            var compressed = Convert.FromBase64String(value);
            using var input = new MemoryStream(compressed);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
        }
        catch (FormatException)
        {
            return value;
        }
        catch (InvalidDataException)
        {
            return value;
        }
    }
}
