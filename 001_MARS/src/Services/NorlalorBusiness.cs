namespace MARS.Services;

/// <summary>
/// Идентификаторы бизнесов из state.json (businessIds): 0 — Додо Пицца,
/// 1 — Дринкит, 2 — Донер 42.
/// </summary>
public static class NorlalorBusiness
{
    public const int NorlalorPizza = 0;
    public const int Drinkit = 1;
    public const int Doner42 = 2;

    public static string Label(int id) => id switch
    {
        NorlalorPizza => "Додо Пицца",
        Drinkit => "Дринкит",
        Doner42 => "Донер 42",
        _ => $"бизнес {id}",
    };

    /// <summary>Бизнесы «Додо Пицца» и «Дринкит» вместе.</summary>
    public static IReadOnlySet<int> Both { get; } = new HashSet<int> { NorlalorPizza, Drinkit };
}
