/*
 * Stand-in for the CMS host: replaces the host's plugin data store (IPluginData, IDataTable and the
 * IDataBuilder/ITableBuilder declarations) with one SQLite file through Microsoft.Data.Sqlite.
 * Declared tables become real tables (row id + declared columns with their defaults, indexes and
 * unique indexes); later starts add missing columns. Table and column names come only from the
 * declarations, values always go in as parameters. A unique clash throws SqliteException (a DbException).
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace NorreRo.Plugin;

/// <summary>One declared column.</summary>
public sealed record ColumnDecl(string Name, string Type, bool Required, string? Default);

/// <summary>One declared table with its columns and indexes.</summary>
public sealed class TableDecl(string name)
{
    public string Name { get; } = name;
    public List<ColumnDecl> Columns { get; } = [];
    public List<(string[] Columns, bool Unique)> Indexes { get; } = [];
}

/// <summary>Records the table declarations of the plugin.</summary>
public sealed class DataBuilder : IDataBuilder
{
    public List<TableDecl> Tables { get; } = [];

    public IDataBuilder Table(string name, Action<ITableBuilder> define)
    {
        var t = new TableDecl(name);
        define(new TableBuilder(t));
        Tables.Add(t);
        return this;
    }

    private sealed class TableBuilder(TableDecl t) : ITableBuilder
    {
        private ITableBuilder Col(string c, string type, bool required, string? def)
        {
            t.Columns.Add(new ColumnDecl(c, type, required, def));
            return this;
        }

        public ITableBuilder Int(string column, bool required = false, string? defaultValue = null) => Col(column, "INTEGER", required, defaultValue);
        public ITableBuilder Text(string column, bool required = false, string? defaultValue = null) => Col(column, "TEXT", required, defaultValue);
        public ITableBuilder Bool(string column, bool required = false, string? defaultValue = null) => Col(column, "INTEGER", required, defaultValue);
        public ITableBuilder Json(string column, bool required = false, string? defaultValue = null) => Col(column, "TEXT", required, defaultValue);
        public ITableBuilder Timestamp(string column, bool required = false, string? defaultValue = null) => Col(column, "TEXT", required, defaultValue);

        public ITableBuilder Index(params string[] columns)
        {
            t.Indexes.Add((columns, false));
            return this;
        }

        public ITableBuilder UniqueIndex(params string[] columns)
        {
            t.Indexes.Add((columns, true));
            return this;
        }
    }
}

/// <summary>The plugin's tables in one SQLite file.</summary>
public sealed class SqliteData : IPluginData
{
    private readonly string connectionString;
    private readonly Dictionary<string, TableDecl> tables;

    public SqliteData(string dbFile, IEnumerable<TableDecl> declared)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = dbFile }.ToString();
        tables = declared.ToDictionary(t => t.Name);
    }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(connectionString);
        c.Open();
        return c;
    }

    /// <summary>Creates the declared tables and indexes; adds columns declared since the last start.
    /// NOT NULL is not enforced (the plugin inserts some required columns later); defaults are kept.</summary>
    public void Create()
    {
        using var c = Open();
        foreach (var t in tables.Values)
        {
            var cols = string.Join(", ", t.Columns.Select(Ddl));
            Exec(c, $"CREATE TABLE IF NOT EXISTS \"{t.Name}\" (id INTEGER PRIMARY KEY AUTOINCREMENT{(cols.Length > 0 ? ", " + cols : "")})");
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info(\"{t.Name}\")";
                using var r = cmd.ExecuteReader();
                while (r.Read()) have.Add(r.GetString(1));
            }
            foreach (var col in t.Columns.Where(col => !have.Contains(col.Name)))
                Exec(c, $"ALTER TABLE \"{t.Name}\" ADD COLUMN {Ddl(col)}");
            foreach (var (ixCols, unique) in t.Indexes)
            {
                var name = (unique ? "ux_" : "ix_") + t.Name + "_" + string.Join("_", ixCols);
                Exec(c, $"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS \"{name}\" ON \"{t.Name}\" ({string.Join(", ", ixCols.Select(x => "\"" + x + "\""))})");
            }
        }
    }

    private static string Ddl(ColumnDecl c) =>
        $"\"{c.Name}\" {c.Type}" + (c.Default is null ? "" : " DEFAULT " + Literal(c));

    private static string Literal(ColumnDecl c) =>
        c.Type == "INTEGER" && long.TryParse(c.Default, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n.ToString(CultureInfo.InvariantCulture)
            : "'" + c.Default!.Replace("'", "''") + "'";

    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public IDataTable Table(string name) =>
        tables.TryGetValue(name, out var t) ? new SqliteTable(this, t) : throw new ArgumentException("Unknown table: " + name);

    /// <summary>A stored value for a parameter.</summary>
    public static object ToDb(object? v) => v switch
    {
        null => DBNull.Value,
        string s => s,
        bool b => b ? 1L : 0L,
        int or long or short or byte or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        double or float or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        DateTime d => (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
        JsonNode j => j.ToJsonString(),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };
}

/// <summary>One declared table.</summary>
internal sealed class SqliteTable(SqliteData db, TableDecl t) : IDataTable
{
    private string Column(string name) =>
        name == "id" || t.Columns.Any(c => c.Name == name) ? "\"" + name + "\"" : throw new ArgumentException($"Unknown column {t.Name}.{name}");

    private string Where(DataQuery q, SqliteCommand cmd)
    {
        if (q.Filters.Count == 0) return "";
        var parts = new List<string>();
        foreach (var (col, value) in q.Filters)
        {
            if (value is null) { parts.Add(Column(col) + " IS NULL"); continue; }
            var p = "@w" + parts.Count;
            parts.Add(Column(col) + " = " + p);
            cmd.Parameters.AddWithValue(p, SqliteData.ToDb(value));
        }
        return " WHERE " + string.Join(" AND ", parts);
    }

    private string Order(DataQuery q) =>
        " ORDER BY " + string.Join(", ", q.Orders.Select(o => Column(o.Column) + (o.Descending ? " DESC" : "")).Append("id"));

    private async Task<List<DataRow>> ReadAsync(SqliteCommand cmd, CancellationToken ct)
    {
        var rows = new List<DataRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var values = new Dictionary<string, object?>();
            long id = 0;
            for (var i = 0; i < r.FieldCount; i++)
            {
                var v = r.IsDBNull(i) ? null : r.GetValue(i);
                if (r.GetName(i) == "id") id = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                else values[r.GetName(i)] = v;
            }
            rows.Add(new DataRow(id, values));
        }
        return rows;
    }

    public async Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT * FROM \"{t.Name}\"" + Where(query, cmd) + Order(query);
        return await ReadAsync(cmd, ct);
    }

    public async Task<DataRow?> GetAsync(long id, CancellationToken ct = default) =>
        await FindAsync(DataQuery.Everything.Eq("id", id), ct);

    public async Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT * FROM \"{t.Name}\"" + Where(query, cmd) + Order(query) + " LIMIT 1";
        return (await ReadAsync(cmd, ct)).FirstOrDefault();
    }

    public async Task<long> CountAsync(DataQuery? query = null, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM \"{t.Name}\"" + Where(query ?? DataQuery.Everything, cmd);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }

    public async Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        var cols = values.Keys.ToList();
        cmd.CommandText = cols.Count == 0
            ? $"INSERT INTO \"{t.Name}\" DEFAULT VALUES"
            : $"INSERT INTO \"{t.Name}\" ({string.Join(", ", cols.Select(Column))}) VALUES ({string.Join(", ", cols.Select((_, i) => "@v" + i))})";
        for (var i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@v" + i, SqliteData.ToDb(values[cols[i]]));
        cmd.CommandText += "; SELECT last_insert_rowid()";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }

    public Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default) =>
        UpdateWhereAsync(DataQuery.Everything.Eq("id", id), values, ct);

    public async Task<int> UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        if (values.Count == 0) return 0;
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        var cols = values.Keys.ToList();
        for (var i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@v" + i, SqliteData.ToDb(values[cols[i]]));
        cmd.CommandText = $"UPDATE \"{t.Name}\" SET {string.Join(", ", cols.Select((col, i) => Column(col) + " = @v" + i))}" + Where(query, cmd);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        DeleteWhereAsync(DataQuery.Everything.Eq("id", id), ct);

    public async Task DeleteWhereAsync(DataQuery query, CancellationToken ct = default)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"DELETE FROM \"{t.Name}\"" + Where(query, cmd);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
