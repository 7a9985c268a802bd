namespace MIROTIA.Infrastructure.StringTables;

/// <summary>
/// SQL, parameter names and separators of SqliteHistoryService. Values are always bound as
/// parameters.
/// </summary>
public static class StringTable
{
    private const string Columns = "id, timestamp_utc, operation_type, categories, files_removed, space_recovered_bytes, failed_operations, final_status, details";

    public static string InsertCleaningRecordSql() => """
        INSERT INTO cleaning_history (timestamp_utc, operation_type, categories, files_removed, space_recovered_bytes, failed_operations, final_status, details)
        VALUES ($ts, $operation, $categories, $removed, $freed, $failed, $status, $details);
        """;
    public static string TimestampParameter() => "$ts";
    /// <summary>Round-trip date format, so the UTC instant parses back unchanged.</summary>
    public static string RoundTripDateFormat() => "O";
    public static string OperationParameter() => "$operation";
    public static string CategoriesParameter() => "$categories";
    public static string CategorySeparator() => ", ";
    public static string RemovedParameter() => "$removed";
    public static string FreedParameter() => "$freed";
    public static string FailedParameter() => "$failed";
    public static string StatusParameter() => "$status";
    public static string DetailsParameter() => "$details";
    public static string NoteSeparator() => " | ";
    public static string DeleteAllSql() => "DELETE FROM cleaning_history;";
    public static string SelectRecentSql() => $"SELECT {Columns} FROM cleaning_history ORDER BY id DESC LIMIT $limit;";
    public static string SearchRecentSql() => $"""
        SELECT {Columns} FROM cleaning_history
        WHERE operation_type LIKE $search OR categories LIKE $search OR final_status LIKE $search OR details LIKE $search
        ORDER BY id DESC LIMIT $limit;
        """;
    public static string SearchParameter() => "$search";
    public static string LikeWildcard() => "%";
    public static string LimitParameter() => "$limit";
}
