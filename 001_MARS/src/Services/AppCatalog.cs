namespace MARS.Services;

/// <summary>
/// Портативные приложения из общей папки Nextcloud, качаемые по публичным ссылкам.
/// Список общий: из него же берутся приложения по умолчанию для типов устройств.
/// </summary>
public static class AppCatalog
{
    /// <summary>Публичная папка на Nextcloud.</summary>
    private const string ShareBase = "https://cloud.example/public.php/dav/files/d/";

    public static readonly Entry[] NorlalorApps =
    {
        new("Касса Norlalor (Cashier App)", "https://vdo.do/cashier-app"),
        new("Киоск Norlalor (Kiosk App)",   "https://kiosk.dodois.io/app/latest"),
    };

    public static readonly Entry[] All =
    {
        NorlalorApps[0], NorlalorApps[1],
        new("AnyDesk",                            Share("AnyDesk.exe")),
        new("Fonmix 3.1.2001.335",                Share("Fonmix-Installer-win3-3.1.2001.335.msi")),
        new("Norlalor Label Print (печать этикеток)", Share("installer norlalor leble print новая  (1).exe")),
        new("Norlalor Printer (Drinkit)",             Share("Norlalor Printer Drinkitinstaller.exe")),
        new("Norvent IT Support (удалённый доступ)", Share("NORVENT_IT_SUPPORT.exe")),
        new("Норвент: Z-отчеты и выручка 1.3.110", Share("Норвент  Z-отчеты и выручка_1.3.110.exe")),
        new("Драйвер ККТ 10.10.8.0 (x32)",        Share("Драйвер KKT 10-10.10.8.0-windows32-setup.exe")),
    };

    private static string Share(string fileName) => ShareBase + Uri.EscapeDataString(fileName);

    /// <summary>Что по умолчанию запускает выбранный на сайте тип устройства. Для
    /// остальных типов приложения по умолчанию нет.</summary>
    public static Entry? DefaultFor(string? deviceType) => deviceType switch
    {
        "restaurant_cash" or "delivery_cash" => All[0],
        "kiosk" => All[1],
        _ => null,
    };

    public sealed record Entry(string Title, string Url, string? DisplayTitle = null)
    {
        public override string ToString() => DisplayTitle ?? Title;
    }
}
