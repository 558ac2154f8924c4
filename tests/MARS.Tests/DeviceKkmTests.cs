using MARS;
using MARS.Models;

public class DeviceKkmTests
{
    // Кому модуль ККТ (карточка и массовая установка на вкладке «Объекты»): по типу, пока отметка не задана вручную.
    [Theory]
    [InlineData(Constants.DeviceTypes.RestaurantCash, null, true)]
    [InlineData(Constants.DeviceTypes.Kiosk, null, false)]
    [InlineData(Constants.DeviceTypes.Kiosk, true, true)]
    [InlineData(Constants.DeviceTypes.RestaurantCash, false, false)]
    public void Kkt_module_is_needed_by_type_unless_marked_by_hand(string type, bool? hasKkm, bool expected)
        => Assert.Equal(expected, new Device { Type = type, HasKkm = hasKkm }.NeedsKktModule);
}
