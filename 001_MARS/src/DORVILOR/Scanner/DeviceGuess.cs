/*
 * Gives scan findings short readable labels: a well-known TCP port becomes its protocol name, and
 * any other port is shown as its number.
 */
namespace DORVILOR.Scanner;

/// <summary>Подписи к находкам скана.</summary>
public static class DeviceGuess
{
    /// <summary>
    /// A lookup table only; a port missing here falls back to port.ToString() in PortName.
    /// </summary>
    private static readonly Dictionary<int, string> Ports = new()
    {
        [21] = "FTP", [22] = "SSH", [23] = "Telnet", [53] = "DNS", [80] = "HTTP", [139] = "NetBIOS",
        [443] = "HTTPS", [445] = "SMB", [554] = "RTSP", [3389] = "RDP", [5900] = "VNC",
        [8080] = "HTTP-alt", [9100] = "Печать",
    };

    /// <summary>Короткое имя известного порта, иначе его номер.</summary>
    public static string PortName(int port) => Ports.TryGetValue(port, out var name) ? name : port.ToString();
}
