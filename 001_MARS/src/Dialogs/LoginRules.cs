using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using MARS.Services;

namespace MARS.Dialogs;

/// <summary>
/// Правила входа в MARS без окна: ввод, поиск пользователя в MARS_Users, тексты для экрана и журнала.
/// </summary>
public static class LoginRules
{
    /// <summary>Пауза после пяти неверных попыток подряд.</summary>
    public static readonly TimeSpan LockoutPause = TimeSpan.FromSeconds(30);

    /// <summary>Что не так с вводом; null — логин и пароль можно проверять.</summary>
    public static string? InputProblem(string login, string password)
    {
        if (string.IsNullOrWhiteSpace(login)) return "Введите логин.";
        if (string.IsNullOrEmpty(password)) return "Введите пароль.";
        return null;
    }

    /// <summary>
    /// Строка пользователя с этим логином и паролем. Строки разрешений оператора («#оператор …»)
    /// не входят никогда. Пароль сравнивается как записан, за постоянное время.
    /// </summary>
    public static T? Match<T>(IEnumerable<T> rows, Func<T, string> login, Func<T, string> password,
                              string enteredLogin, string enteredPassword, Func<string?, bool> isPermitLogin)
    {
        byte[] entered = Encoding.UTF8.GetBytes(enteredPassword);
        foreach (T row in rows)
        {
            string rowLogin = login(row);
            if (isPermitLogin(rowLogin) || rowLogin != enteredLogin) continue;
            if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password(row)), entered))
                return row;
        }
        return default;
    }

    /// <summary>Ошибка для окна входа: суть без стека.</summary>
    public static string PublicError(Exception ex) => Log.Describe(ex);

    /// <summary>Логин для журнала: одной строкой, без пробелов по краям.</summary>
    public static string ForLog(string login) => login.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
