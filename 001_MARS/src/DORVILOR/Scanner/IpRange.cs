/*
 * Parses operator input into an inclusive IPv4 range stored as two unsigned 32-bit numbers, so a
 * scan can count from First to Last. TryParse picks the form by checking first for '/' and then
 * for '-'. Every address goes through TryAddress and ToUInt. On failure it returns false, leaves
 * range as default and puts the operator-facing reason in why.
 */
using System.Net;
using System.Net.Sockets;

namespace DORVILOR.Scanner;

/// <summary>
/// Диапазон адресов IPv4 для скана: один адрес, «a.b.c.d-a.b.c.e» или CIDR «a.b.c.d/n».
/// </summary>
public readonly record struct IpRange(uint First, uint Last)
{
    /// <summary>Разбор ввода; <paramref name="why"/> — что не так (показывается оператору).</summary>
    public static bool TryParse(string text, out IpRange range, out string why)
    {
        range = default;
        text = text.Trim();
        var slash = text.IndexOf('/');
        var dash = text.IndexOf('-');
        if (slash >= 0)
        {
            if (!TryAddress(text[..slash], out var net)) { why = $"«{text[..slash].Trim()}» — не адрес IPv4"; return false; }
            if (!int.TryParse(text[(slash + 1)..].Trim(), out var bits) || bits < 0 || bits > 32)
            { why = "после «/» нужна длина маски от 0 до 32"; return false; }
            var mask = bits == 0 ? 0u : uint.MaxValue << (32 - bits);
            range = new IpRange(net & mask, (net & mask) | ~mask);
        }
        else if (dash >= 0)
        {
            if (!TryAddress(text[..dash], out var first)) { why = $"«{text[..dash].Trim()}» — не адрес IPv4"; return false; }
            if (!TryAddress(text[(dash + 1)..], out var last)) { why = $"«{text[(dash + 1)..].Trim()}» — не адрес IPv4"; return false; }
            if (first > last) { why = "начало диапазона больше конца"; return false; }
            range = new IpRange(first, last);
        }
        else
        {
            if (!TryAddress(text, out var one)) { why = $"«{text}» — не адрес IPv4"; return false; }
            range = new IpRange(one, one);
        }
        why = "";
        return true;
    }

    /// <summary>Адрес как число (ключ сортировки).</summary>
    public static uint ToUInt(IPAddress address)
    {
        var b = address.GetAddressBytes();
        // GetAddressBytes is in network order, so b[0] is the most significant byte and numeric
        // order matches address order.
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    private static bool TryAddress(string text, out uint value)
    {
        value = 0;
        text = text.Trim();
        // Requiring four dot-separated parts rejects the short forms that IPAddress.TryParse also
        // accepts.
        if (text.Split('.').Length != 4 || !IPAddress.TryParse(text, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork) return false;
        value = ToUInt(address);
        return true;
    }
}
