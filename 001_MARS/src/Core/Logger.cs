namespace MARS.Core;

/// <summary>
/// Тот же журнал MARS, что <see cref="MARS.Services.Log"/>, под именем, которым его зовут
/// OperatorAccess (using Log = MARS.Core.Logger) и MainWindow.4.cs.
/// </summary>
public static class Logger
{
    public static void Info(string message) => MARS.Services.Log.Info(message);
    public static void Warn(string message) => MARS.Services.Log.Warn(message);
    public static void Error(string context, Exception ex) => MARS.Services.Log.Error(context, ex);
    public static string Describe(Exception ex) => MARS.Services.Log.Describe(ex);
}
