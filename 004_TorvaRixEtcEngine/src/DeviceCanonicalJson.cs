/*
 * Turns a JsonElement into deterministic compact bytes for hashing and signing. Object properties
 * are sorted by ordinal name, arrays keep their order, numbers are re-rendered through decimal,
 * and other values are written as they are.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Buffers;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static class DeviceCanonicalJson
{
    public static byte[] Bytes(JsonElement element)
    {
        using var stream=new MemoryStream();
        using(var writer=new Utf8JsonWriter(stream,new JsonWriterOptions()))Write(writer,element);
        return stream.ToArray();
    }
    internal static void Write(Utf8JsonWriter writer,JsonElement value)
    {
        switch(value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // OrderBy is stable, so duplicate property names keep their original relative
                // order.
                foreach(var property in value.EnumerateObject()
                    .OrderBy(x=>x.Name,StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);Write(writer,property.Value);
                }
                writer.WriteEndObject();break;
            case JsonValueKind.Array:
                writer.WriteStartArray();foreach(var item in value.EnumerateArray())Write(writer,item);
                writer.WriteEndArray();break;
            case JsonValueKind.Number:
                // Printing the decimal with G29 drops trailing zeros, so 1.0 and 1.00 both become
                // 1; a number decimal cannot hold throws canonical-number-invalid.
                if(!value.TryGetDecimal(out var number))throw new InvalidDataException("canonical-number-invalid");
                writer.WriteRawValue(number.ToString("G29",CultureInfo.InvariantCulture));break;
            default:value.WriteTo(writer);break;
        }
    }
}
