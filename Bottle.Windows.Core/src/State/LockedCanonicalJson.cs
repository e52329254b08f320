/*
 * Turns a parsed JsonElement into one deterministic UTF-8 byte form and hashes it, so equal JSON
 * values yield identical bytes and digests regardless of spacing or key order. Write recurses
 * through the tree and sorts object members. Quote emits strings with minimal escaping. Number
 * renders doubles in their shortest round-trip digits, laid out as plain decimal or exponent
 * notation. Input the form cannot represent, such as duplicate keys, unpaired surrogates or
 * non-finite numbers, throws ContractViolationException instead of being encoded.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bottle.Windows.Core.Contracts;

namespace Bottle.Windows.Core.State;

/// <summary>RFC 8785 subset: object keys, arrays, JSON scalars, no duplicates.</summary>
public static class LockedCanonicalJson
{
    public static byte[] Encode(JsonElement value)
    {
        // The encoder writes no byte-order mark and throws on invalid UTF-16 instead of
        // substituting replacement characters.
        var output = new StringBuilder(); Write(value,output); return new UTF8Encoding(false,true).GetBytes(output.ToString());
    }
    /// <summary>
    /// Yields 64 lowercase hex characters: the SHA-256 of the canonical bytes.
    /// </summary>
    public static string Digest(JsonElement value)=>Convert.ToHexString(SHA256.HashData(Encode(value))).ToLowerInvariant();

    private static void Write(JsonElement value,StringBuilder output)
    {
        switch(value.ValueKind)
        {
            // Ordinal sorting compares UTF-16 code units, so "B" (0x42) comes before "a" (0x61).
            case JsonValueKind.Object: output.Append('{'); var properties=value.EnumerateObject().OrderBy(x=>x.Name,StringComparer.Ordinal).ToArray();
                // JsonElement keeps repeated keys, so duplicates are found by comparing the count
                // of distinct names with the member count.
                if(properties.Select(x=>x.Name).Distinct(StringComparer.Ordinal).Count()!=properties.Length)throw new ContractViolationException("Canonical JSON contains a duplicate property.");
                for(var i=0;i<properties.Length;i++){if(i>0)output.Append(','); Quote(properties[i].Name,output); output.Append(':'); Write(properties[i].Value,output);} output.Append('}'); break;
            case JsonValueKind.Array: output.Append('['); var first=true; foreach(var item in value.EnumerateArray()){if(!first)output.Append(','); first=false; Write(item,output);} output.Append(']'); break;
            case JsonValueKind.String: Quote(value.GetString()!,output); break;
            case JsonValueKind.Number: output.Append(Number(value.GetDouble())); break;
            case JsonValueKind.True: output.Append("true"); break;
            case JsonValueKind.False: output.Append("false"); break;
            case JsonValueKind.Null: output.Append("null"); break;
            default: throw new ContractViolationException("Canonical JSON value is invalid.");
        }
    }
    private static void Quote(string value,StringBuilder output)
    {
        output.Append('"');
        for(var i=0;i<value.Length;i++)
        {
            var c=value[i];
            switch(c)
            {
                case '"':output.Append("\\\"");continue;
                case '\\':output.Append("\\\\");continue;
                case '\b':output.Append("\\b");continue;
                case '\f':output.Append("\\f");continue;
                case '\n':output.Append("\\n");continue;
                case '\r':output.Append("\\r");continue;
                case '\t':output.Append("\\t");continue;
            }
            if(c<0x20) output.Append("\\u").Append(((int)c).ToString("x4",CultureInfo.InvariantCulture));
            else if(char.IsHighSurrogate(c)){if(i+1>=value.Length||!char.IsLowSurrogate(value[i+1]))throw new ContractViolationException("Canonical JSON has an unpaired surrogate.");output.Append(c).Append(value[++i]);}
            else {if(char.IsLowSurrogate(c))throw new ContractViolationException("Canonical JSON has an unpaired surrogate.");output.Append(c);}
        }
        output.Append('"');
    }
    private static string Number(double value)
    {
        if(!double.IsFinite(value))throw new ContractViolationException("Canonical JSON number is not finite.");if(value==0)return "0";
        var negative=value<0;var parts=Math.Abs(value).ToString("R",CultureInfo.InvariantCulture).ToLowerInvariant().Split('e');
        // For 1.5e-7, "R" gives 1.5e-07, so digits are 15 and the exponent is 1-7 = -6, which
        // falls outside both plain ranges and prints 1.5e-7. For 0.001, digits 0001 with exponent
        // 1 drop three leading zeros to 1 with exponent -2 and print 0.001.
        var significand=parts[0].Split('.');var digits=string.Concat(significand);var exponent=significand[0].Length+(parts.Length==2?int.Parse(parts[1],CultureInfo.InvariantCulture):0);
        while(digits[0]=='0'){digits=digits[1..];exponent--;} digits=digits.TrimEnd('0');
        // The exponent counts digits before the decimal point: 1e20 gives 21 and is padded to
        // twenty-one digits, while 1e21 gives 22 and falls through to 1e+21.
        if(exponent>0&&exponent<=21)return (negative?"-":"")+(digits.Length<=exponent?digits.PadRight(exponent,'0'):digits.Insert(exponent,"."));
        if(exponent<=0&&exponent>-6)return (negative?"-":"")+"0."+new string('0',-exponent)+digits;
        var scientificExponent=exponent-1;return (negative?"-":"")+digits[0]+(digits.Length>1?"."+digits[1..]:"")+"e"+(scientificExponent>=0?"+":"")+scientificExponent.ToString(CultureInfo.InvariantCulture);
    }
}
