namespace MIROTIA.Infrastructure.StringTables;

/// <summary>
/// SQL, parameter names and separators of SqliteHistoryService. Values are always bound as
/// parameters.
/// </summary>
public static class StringTable
{
    private const string Columns = "id, timestamp_utc, operation_type, categories, files_removed, space_recovered_bytes, failed_operations, final_status, details";

    public static string GetString7() => """
        INSERT INTO cleaning_history (timestamp_utc, operation_type, categories, files_removed, space_recovered_bytes, failed_operations, final_status, details)
        VALUES ($ts, $operation, $categories, $removed, $freed, $failed, $status, $details);
        """;
    public static string GetString8() => "$ts";
    /// <summary>Round-trip date format, so the UTC instant parses back unchanged.</summary>
    public static string GetString9() => "O";
    public static string GetString10() => "$operation";
    public static string GetString11() => "$categories";
    public static string GetString12() => ", ";
    public static string GetString13() => "$removed";
    public static string GetString14() => "$freed";
    public static string GetString15() => "$failed";
    public static string GetString16() => "$status";
    public static string GetString17() => "$details";
    public static string GetString18() => " | ";
    public static string GetString19() => "DELETE FROM cleaning_history;";
    public static string GetString20() => $"SELECT {Columns} FROM cleaning_history ORDER BY id DESC LIMIT $limit;";
    public static string GetString21() => $"""
        SELECT {Columns} FROM cleaning_history
        WHERE operation_type LIKE $search OR categories LIKE $search OR final_status LIKE $search OR details LIKE $search
        ORDER BY id DESC LIMIT $limit;
        """;
    public static string GetString22() => "$search";
    public static string GetString23() => "%";
    public static string GetString24() => "$limit";
}
