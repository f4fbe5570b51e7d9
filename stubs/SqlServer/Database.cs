// Part of the SQL Server stand-in (see Program.cs): the in-memory tables loaded from data.json, the text
// statements and the procedures that the library calls, each doing its work over those tables.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace SqlServerStandIn;

public sealed class Database
{
    // SELECT cols FROM table, with an optional TOP N and one WHERE col=@parameter.
    private static readonly Regex Select = new(@"^\s*select\s+(?:top\s+(\d+)\s+)?(.+?)\s+from\s+(\S+)(?:\s+where\s+(\S+?)\s*=\s*@(\w+))?\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public Database()
    {
        Procedures = new Dictionary<string, Func<Row, Answer>>(StringComparer.OrdinalIgnoreCase)
        {
            ["banners_proc"] = BannersProc,
            ["bot_count_add_proc"] = p => Inserted("bot_count", p),
        };
    }

    public Dictionary<string, List<Row>> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);

    // By name without its database and schema prefix; the parameters come without their '@'.
    public Dictionary<string, Func<Row, Answer>> Procedures { get; }

    public static Database Load(string path)
    {
        var db = new Database();
        using var data = JsonDocument.Parse(File.ReadAllText(path));
        foreach (var table in data.RootElement.EnumerateObject())
            db.Tables[table.Name] = table.Value.EnumerateArray().Select(row => NewRow(row.EnumerateObject().Select(c => (c.Name, Value(c.Value))))).ToList();
        return db;
    }

    public Answer Query(string sql, Row parameters)
    {
        var m = Select.Match(sql);
        if (!m.Success)
            throw new InvalidOperationException($"Statement not supported: {sql}");
        var columns = m.Groups[2].Value.Split(',').Select(Name).ToArray();
        var rows = Table(m.Groups[3].Value).Where(row => !m.Groups[4].Success
            || Same(row.GetValueOrDefault(Name(m.Groups[4].Value)), parameters.TryGetValue(m.Groups[5].Value, out var value) ? value
                : throw new InvalidOperationException($"Must declare the scalar variable \"@{m.Groups[5].Value}\".")));
        if (m.Groups[1].Success)
            rows = rows.Take(int.Parse(m.Groups[1].Value));
        return new Answer(rows.ToList(), columns);
    }

    public Answer Call(string procedure, Row parameters) => Procedures.TryGetValue(Name(procedure), out var run)
        ? run(parameters)
        : throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");

    private Answer BannersProc(Row p)
    {
        switch (Action(p))
        {
            case "WEB_BANNERS":
                return new Answer(Table("banners").ToList());
            case "WEB_STAT_SHOW":
            case "WEB_STAT_CLICK":
                // Each <item> of @xml is a row: its child elements are the columns.
                return Inserted(Action(p) == "WEB_STAT_SHOW" ? "stat_show" : "stat_click", XDocument.Parse((string)p["xml"]).Root.Elements("item")
                    .Select(item => NewRow(item.Elements().Select(e => (e.Name.LocalName, int.TryParse(e.Value, out var n) ? n : (object)e.Value)))).ToArray());
            default:
                throw UnknownAction(p);
        }
    }

    private Answer Inserted(string table, params Row[] rows)
    {
        Table(table).AddRange(rows);
        return new Answer(null, change: string.Join(" ", rows.Select(row => $"{table} + {Show(row)}")));
    }

    private List<Row> Table(string name) => Tables.TryGetValue(Name(name), out var table) ? table : throw new InvalidOperationException($"Invalid object name '{name}'.");

    private static string Action(Row p) => p.GetValueOrDefault("action") as string;

    private static Exception UnknownAction(Row p) => new InvalidOperationException($"Unknown @action {Show(Action(p))}.");

    private static string Name(string name) => name.Trim().Split('.').Last().Trim('[', ']');

    private static Row NewRow(IEnumerable<(string, object)> columns)
    {
        var row = new Row(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in columns)
            row[name] = value;
        return row;
    }

    private static object Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText().Contains('.') ? e.GetDecimal() : (object)e.GetInt32(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    // Equality as a case-insensitive SQL collation and numeric comparison see it; NULL equals nothing.
    private static bool Same(object a, object b) => a != null && b != null && (a is string || b is string
        ? string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase)
        : Convert.ToDecimal(a) == Convert.ToDecimal(b));

    public static string Show(object value) => value switch
    {
        null => "NULL",
        string text => $"'{Regex.Replace(text, @"\r?\n\s*", "")}'",
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss"),
        Row row => "[" + string.Join(", ", row.Select(c => $"{c.Key}={Show(c.Value)}")) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    // What a call returns: a result set (Rows null: none), output parameter values, and what it changed.
    public sealed class Answer
    {
        public Answer(List<Row> rows, string[] columns = null, string change = null)
        {
            Rows = rows;
            Columns = columns ?? rows?.FirstOrDefault()?.Keys.ToArray() ?? new string[0];
            Change = change;
        }

        public List<Row> Rows { get; }
        public string[] Columns { get; }
        public string Change { get; }
        public Row Outputs { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Describe() => string.Join("; ", new[]
        {
            Rows == null ? null : $"{Rows.Count} row(s) " + string.Join(" ", Rows.Select(row => Show(NewRow(Columns.Select(c => (c, row.GetValueOrDefault(c))))))),
            Change,
            Outputs.Count == 0 ? null : string.Join(" ", Outputs.Select(o => $"@{o.Key}={Show(o.Value)}"))
        }.Where(part => part != null));
    }
}
