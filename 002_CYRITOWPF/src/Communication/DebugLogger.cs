using System.Runtime.CompilerServices;

namespace NORNEZO.Communication;

/// <summary>
/// Класс для записи отладочной информации в файлы по алгоритмам опроса
/// </summary>
internal static class DebugLogger
{
    /// <summary>
    /// Записать в файл вход в метод
    /// </summary>
    /// <param name="methodName">Имя метода</param>
    public static void LogMethodEntry([CallerMemberName] string methodName = "")
    {
    }
}
