/*
 * Tests the scanner helpers: decoding a network-scan report from JSON, parsing IPv4 ranges,
 * ordering addresses by number, and making cell text safe for spreadsheet tables.
 */
using System.Net;
using DORVILOR.Scanner;

public class ScannerTests
{
    [Fact]
    public void Report_is_decoded_from_the_netscan_payload()
    {
        var report = NetScanReport.Decode("""
            {"StartedUtc":"2025-03-01T09:30:00Z","Scanned":254,"Range":"192.168.1.0/24","LocalIp":"192.168.1.20",
             "Gateway":"192.168.1.1","DurationMs":8400,"Truncated":true,
             "Hosts":[{"Ip":"192.168.1.1","Name":"router","Mac":"AA-BB","Ports":[80,443],"Rtt":2},
                      {"Ip":"192.168.1.20","IsSelf":true,"Shares":["Обмен"],"Rtt":-1}]}
            """);

        Assert.NotNull(report);
        // The value is compared after ToUniversalTime, so the check holds whatever DateTimeKind
        // the decoder returns.
        Assert.Equal(new DateTime(2025, 3, 1, 9, 30, 0, DateTimeKind.Utc), report.StartedUtc.ToUniversalTime());
        Assert.Equal((254, "192.168.1.0/24", "192.168.1.20", "192.168.1.1", 8400L, true),
            (report.Scanned, report.Range, report.LocalIp, report.Gateway, report.DurationMs, report.Truncated));
        Assert.Equal(2, report.Hosts.Count);
        Assert.Equal([80, 443], report.Hosts[0].Ports);
        Assert.Equal("router", report.Hosts[0].Name);
        Assert.True(report.Hosts[1].IsSelf);
        // An Rtt of −1 is kept as it is, not treated as missing.
        Assert.Equal(-1, report.Hosts[1].Rtt);
        Assert.Equal(["Обмен"], report.Hosts[1].Shares!);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("{\"Hosts\":[{\"Ip\":")]
    public void Empty_or_unreadable_payload_gives_no_report(string? payload)
        => Assert.Null(NetScanReport.Decode(payload));

    [Theory]
    [InlineData("192.168.1.10", "192.168.1.10", "192.168.1.10")]
    [InlineData(" 10.0.0.5-10.0.0.40 ", "10.0.0.5", "10.0.0.40")]
    [InlineData("192.168.1.77/24", "192.168.1.0", "192.168.1.255")]
    public void Range_is_accepted(string text, string first, string last)
    {
        Assert.True(IpRange.TryParse(text, out var range, out var why), why);
        Assert.Equal(IpRange.ToUInt(IPAddress.Parse(first)), range.First);
        Assert.Equal(IpRange.ToUInt(IPAddress.Parse(last)), range.Last);
    }

    [Theory]
    [InlineData("192.168.1", "не адрес IPv4")]
    [InlineData("fe80::1", "не адрес IPv4")]
    [InlineData("10.0.0.40-10.0.0.5", "начало диапазона больше конца")]
    [InlineData("10.0.0.1-10.0.0", "не адрес IPv4")]
    [InlineData("10.0.0.0/33", "длина маски")]
    [InlineData("10.0.0.0/x", "длина маски")]
    public void Range_is_refused_with_its_reason(string text, string reason)
    {
        Assert.False(IpRange.TryParse(text, out _, out var why));
        Assert.Contains(reason, why);
    }

    [Fact]
    public void Addresses_sort_by_their_number()
        => Assert.True(IpRange.ToUInt(IPAddress.Parse("192.168.1.9")) < IpRange.ToUInt(IPAddress.Parse("192.168.1.10")));

    [Theory]
    [InlineData(null, "")]
    [InlineData("192.168.1.5", "192.168.1.5")]
    [InlineData("=HYPERLINK(\"x\")", "'=HYPERLINK(\"x\")")]
    [InlineData("+79001234567", "'+79001234567")]
    [InlineData("-2+3", "'-2+3")]
    [InlineData("@SUM(A1)", "'@SUM(A1)")]
    [InlineData("Касса\t1\r\nзал", "Касса1зал")]
    [InlineData("\t=1+1", "'=1+1")]
    public void Cell_is_safe_for_tables(string? value, string expected)
        => Assert.Equal(expected, NetHostRow.SafeCell(value));
}
