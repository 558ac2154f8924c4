/*
 * Tests the login rules against user rows created in the stub server's MARS_Users table. A login
 * matches only with its stored password, the match is case-sensitive, a permit-style login never
 * matches, and blank input is refused with a message that names what is missing.
 */
using DORVILOR.License.Commands;
using Dorvilor.Baserow;
using MARS.Dialogs;

namespace MARS.Tests;

/// <summary>The login rules as LoginWindow runs them over MARS_Users rows read from the stand-in.</summary>
[Collection(StubServer.Name)]
public sealed class LoginRulesTests(StubServer stub)
{
    /// <summary>
    /// A cell beyond the end of the row reads as empty, and every cell is trimmed. Here index 0
    /// holds the login, 1 the password and 3 the access.
    /// </summary>
    private static string Cell(BaserowSheets.Row r, int i) => i < r.Cells.Length ? r.Cells[i].Trim() : "";

    [Fact]
    public async Task OnlyTheUserRowWithItsStoredPasswordLogsIn()
    {
        using var db = stub.Sheets();
        string login = "user-" + Guid.NewGuid().ToString("N")[..8];
        string permit = OperatorExchange.PermitLogin(Guid.NewGuid().ToString("N")[..16]);
        await db.CreateRowAsync("MARS_Users", new Dictionary<string, string> { ["Логин"] = login, ["Пароль"] = "Pa55 word", ["Доступ"] = "DDP" });
        await db.CreateRowAsync("MARS_Users", new Dictionary<string, string> { ["Логин"] = permit, ["Пароль"] = "KTOP1.permit" });
        var users = await db.ListAsync("MARS_Users");

        BaserowSheets.Row? Match(string l, string p) =>
            LoginRules.Match(users, r => Cell(r, 0), r => Cell(r, 1), l, p, OperatorExchange.IsPermitLogin);

        Assert.Equal("DDP", Cell(Match(login, "Pa55 word")!, 3));
        // Only the case of the first letter differs from the stored password, and the login is
        // refused, so the comparison is case-sensitive.
        Assert.Null(Match(login, "pa55 word"));
        Assert.Null(Match(permit, "KTOP1.permit"));
    }

    [Theory]
    [InlineData("", "x", "Введите логин.")]
    [InlineData("   ", "x", "Введите логин.")]
    [InlineData("ivanov", "", "Введите пароль.")]
    [InlineData("ivanov", "x", null)]
    public void EmptyInputIsRefusedWithItsProblem(string login, string password, string? problem) =>
        Assert.Equal(problem, LoginRules.InputProblem(login, password));
}
