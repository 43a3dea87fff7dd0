using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace ZenleNo.Server.Data;

/// <summary>
/// Applies schema changes that arrived after an installation was created.
///
/// The schema is created with EnsureCreated, so columns added later are
/// appended by hand from a fixed list. New columns must always be nullable or
/// carry a NOT NULL default - they are added to a live table.
/// </summary>
public static class SchemaUpgrade
{
    /// <summary>
    /// Append only; removing an entry leaves the column unadded on databases that lack it. Each
    /// declaration must be nullable or carry a default, because SQLite rejects ADD COLUMN NOT NULL
    /// without one.
    /// </summary>
    private static readonly (string Table, string Column, string Declaration)[] AddedColumns =
    {
        ("jobs", "mix_json", "TEXT NULL"),
        ("jobs", "lyrics_offset_ms", "INTEGER NOT NULL DEFAULT 0"),
        ("jobs", "tom_manual", "TEXT NULL"),
        ("jobs", "genero_tag", "TEXT NULL"),
        ("jobs", "bpm", "REAL NULL"),
    };

    /// <summary>
    /// Returns the "table.column" names it added; empty when the schema was already current. Safe
    /// to run on every start.
    /// </summary>
    public static List<string> Apply(ValvafenDbContext db)
    {
        // On a fresh database this creates the full current schema, so the loop below finds every
        // column and adds nothing.
        db.Database.EnsureCreated();

        var connection = db.Database.GetDbConnection();
        // Only close the connection afterward if this method opened it, so a connection EF already
        // holds open stays open.
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
        {
            connection.Open();
        }

        try
        {
            var applied = new List<string>();
            // Reads the column list once per table instead of once per column.
            foreach (var group in AddedColumns.GroupBy(c => c.Table))
            {
                var existing = ColumnsOf(connection, group.Key);
                foreach (var (table, column, declaration) in group)
                {
                    if (existing.Contains(column))
                    {
                        continue;
                    }
                    using var command = connection.CreateCommand();
                    // Names come from the fixed list above, never from input, so they are placed
                    // directly into the SQL.
                    command.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {declaration}";
                    command.ExecuteNonQuery();
                    applied.Add($"{table}.{column}");
                }
            }
            return applied;
        }
        finally
        {
            if (opened)
            {
                connection.Close();
            }
        }
    }

    private static HashSet<string> ColumnsOf(DbConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{table}\")";
        using var reader = command.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
        }
        return columns;
    }
}
