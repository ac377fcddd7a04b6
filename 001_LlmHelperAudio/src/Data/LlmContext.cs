using Microsoft.Data.Sqlite;

namespace LlmHelper.Data;

/// <summary>The central LlmHelper store: one SQLite file in the user's local application data,
/// whose ApiInformations table holds the API keys the tools share.</summary>
public static class LlmContext
{
    public static string GetDefaultConnectionString() => new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LlmHelper", "LlmHelper.db"),
    }.ToString();
}
