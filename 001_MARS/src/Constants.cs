/*
 * Defines the string codes and tables shared across the program for device types, brands,
 * scheduled actions, Windows settings and default schedules. Each group has switch-based helpers
 * that turn a code into a display label, prefix, code or icon. Unknown codes fall back rather than
 * throw: device-type and action labels return the code unchanged, and brand helpers treat any
 * value other than the Solrilor code as Norlalor or as all objects. DefaultSchedules is built from
 * DeviceTypes and ScheduleActions constants, so renaming one of those changes the schedules too.
 */
using System;
using System.Linq;

namespace MARS;

public static class Constants
{
    public static class DeviceTypes
    {
        public const string RestaurantCash = "restaurant_cash";
        public const string DeliveryCash   = "delivery_cash";
        public const string Manager        = "manager";
        public const string Kiosk          = "kiosk";

        /// <summary>
        /// Lists the four type codes in declaration order. A new type constant must also be added
        /// here to be included.
        /// </summary>
        public static readonly string[] All = { RestaurantCash, DeliveryCash, Manager, Kiosk };

        /// <summary>
        /// An unknown type is returned unchanged as its own label.
        /// </summary>
        public static string Label(string type) => type switch
        {
            RestaurantCash => "Касса ресторана",
            DeliveryCash   => "Касса доставки",
            Manager        => "Менеджерское устройство",
            Kiosk          => "Киоск самообслуживания",
            _              => type
        };

        // Конфигурация по умолчанию для нового устройства этого типа
        public static bool KkmByDefault(string type) => type is RestaurantCash or DeliveryCash;
    }

    public static class Brands
    {
        /// <summary>
        /// A filter value meaning every brand. Detect never returns it; it yields only Norlalor or
        /// Solrilor.
        /// </summary>
        public const string All     = "all";
        public const string Norlalor    = "norlalor";
        public const string Solrilor = "solrilor";

        /// <summary>Название устройства в IIKO определяет сеть, в которую оно входит.</summary>
        public static string Detect(string name)
        {
            // Null, empty or blank names default to Norlalor.
            if (string.IsNullOrWhiteSpace(name)) return Norlalor;
            // Only leading whitespace is removed, so " DR 12" still matches the prefix check
            // below.
            string n = name.TrimStart();

            // Needs DR as a whole leading token, followed by whitespace, a hyphen or the end of
            // the name, ignoring case. "DR-05" and "dr" give Solrilor, but "DRIVE" does not.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    n, @"^DR(\s|-|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return Solrilor;

            // Failing the prefix, the brand code or the Cyrillic brand word appearing anywhere in
            // the name, ignoring case, also marks Solrilor.
            if (n.Contains(Solrilor, StringComparison.OrdinalIgnoreCase) ||
                n.Contains("дринкит", StringComparison.OrdinalIgnoreCase))
                return Solrilor;

            return Norlalor;
        }

        /// <summary>
        /// Any value other than Solrilor gets the DDP prefix, including All. Code below differs
        /// because it gives All its own value.
        /// </summary>
        public static string Prefix(string brand) => brand == Solrilor ? "DR" : "DDP";

        /// <summary>
        /// All and any unrecognised value share the label for every object.
        /// </summary>
        public static string Label(string brand) => brand switch
        {
            Solrilor => "Solrilor",
            Norlalor    => "Norlalor",
            _       => "Все объекты"
        };

        public static string Code(string brand) => brand switch
        {
            Solrilor => "DR",
            Norlalor    => "DDP",
            _       => "ВСЕ"
        };

        /// <summary>
        /// Uses the same split as Prefix: only Solrilor gets the cup icon, and everything else gets
        /// the pizza.
        /// </summary>
        public static string Icon(string brand) => brand == Solrilor ? "🥤" : "🍕";
    }

    public static class ScheduleActions
    {
        public const string Reboot   = "reboot";
        public const string Shutdown = "shutdown";
        public const string PowerOn  = "poweron";
        public const string Clean    = "clean";

        /// <summary>
        /// An unknown action is returned unchanged as its own label.
        /// </summary>
        public static string Label(string action) => action switch
        {
            Reboot   => "Перезагрузка",
            Shutdown => "Выключение",
            PowerOn  => "Включение",
            Clean    => "Очистка места",
            _        => action
        };
    }

    /// <summary>
    /// Параметры Windows, влияющие на работу кассы, и рекомендуемое для них состояние.
    /// </summary>
    public static class WindowsTweaks
    {
        /// <summary>
        /// The last argument is the recommended state. False means the setting should be off, true
        /// means on, and null gives no recommended state. Hint texts are shown to users as they
        /// stand.
        /// </summary>
        public static readonly Item[] All = new[]
        {
            new Item("sleep",        "Спящий режим",
                "Уходить в сон при бездействии. Уснувшая касса пропадает из MARS и RustDesk.", false),
            new Item("screenoff",    "Отключение экрана",
                "Гасить экран при бездействии. Работе программ не мешает.", null),
            new Item("hibernate",    "Гибернация",
                "Файл hiberfil.sys занимает несколько ГБ на системном диске.", false),
            new Item("fastboot",     "Быстрый запуск",
                "Гибридное выключение. Мешает включению по расписанию и обновлению драйверов.", false),
            new Item("wakepassword", "Пароль при выходе из сна",
                "Требовать пароль после сна. Для киоска у стойки — лишняя блокировка.", false),
            new Item("usbsuspend",   "Экономия энергии USB",
                "Отключение неактивных портов. Обрывает связь с ККТ, весами и сканерами.", false),
            new Item("autoreboot",   "Автоперезагрузка после обновлений",
                "Разрешить Windows перезагружаться самой, когда за машиной работают.", false),
            new Item("updates",      "Центр обновления Windows",
                "Служба wuauserv. Выключать только на время разбора проблемы.", true),
            new Item("telemetry",    "Телеметрия (DiagTrack)",
                "Отправка диагностики в Microsoft. На слабых кассах даёт лишнюю нагрузку.", false),
            new Item("sysmain",      "SysMain (Superfetch)",
                "Предзагрузка программ в память. На HDD ускоряет, на слабом SSD мешает.", null),
            new Item("visualfx",     "Визуальные эффекты",
                "Анимации окон, тени и прозрачности. Выключение разгружает слабое железо; "
                + "сглаживание шрифтов остаётся включённым.", false),
            new Item("tipband",      "Кнопка клавиатуры у часов",
                "Значок экранной клавиатуры в области уведомлений. На моноблоке без физической "
                + "клавиатуры работает в любой программе, а не только в окне агента.", null),
            new Item("keyboardauto", "Клавиатура по касанию поля",
                "Экранная клавиатура поднимается сама, когда касаются поля ввода. На машине "
                + "с физической клавиатурой — лишнее окно поверх кассы.", null),
        };

        /// <summary>
        /// Matching ignores case, so "Sleep" finds the "sleep" item. Unknown ids return null, and a
        /// duplicate id would return its first entry.
        /// </summary>
        public static Item? Find(string id) =>
            All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A positional record, so two items with equal fields compare as equal.
        /// </summary>
        public sealed record Item(string Id, string Title, string Hint, bool? Recommended);
    }

    /// <summary>
    /// Расписание выключения, включения и перезагрузки по умолчанию для типа устройства.
    /// </summary>
    public static class DefaultSchedules
    {
        /// <summary>
        /// Builds a new array on each call. Kiosks shut down at 01:00 and power on at 10:00 every
        /// day, and both cash types reboot daily at 03:00. Managers and unknown types get an empty
        /// array.
        /// </summary>
        public static (string Action, string RepeatType, string ExecuteAt)[] For(string deviceType)
            => deviceType switch
            {
                DeviceTypes.Kiosk => new[]
                {
                    (ScheduleActions.Shutdown, "daily", "01:00"),
                    (ScheduleActions.PowerOn,  "daily", "10:00"),
                },
                DeviceTypes.RestaurantCash => new[]
                {
                    (ScheduleActions.Reboot,   "daily", "03:00"),
                },
                DeviceTypes.DeliveryCash => new[]
                {
                    (ScheduleActions.Reboot,   "daily", "03:00"),
                },
                _ => Array.Empty<(string, string, string)>()
            };
    }
}
