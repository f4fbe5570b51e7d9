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
            ["bot_count_add_proc"] = p => new Answer(null, change: Insert("bot_count", p)),
            ["epayment_system_proc"] = EpaymentSystemProc,
            ["epayment_balance_update_order_id_proc"] = OrderIdProc,
            ["epayment_get_id_invtype_by_id_clients"] = InvTypeProc,
            ["epayment_balance_create_invoice_alfaclick_proc"] = CreateInvoiceProc,
            ["epayment_balance_billing_proc"] = BillingProc,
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
                return new Answer(null, change: Insert(Action(p) == "WEB_STAT_SHOW" ? "stat_show" : "stat_click", XDocument.Parse((string)p["xml"]).Root.Elements("item")
                    .Select(item => NewRow(item.Elements().Select(e => (e.Name.LocalName, int.TryParse(e.Value, out var n) ? n : (object)e.Value)))).ToArray()));
            default:
                throw UnknownAction(p);
        }
    }

    private Answer EpaymentSystemProc(Row p)
    {
        switch (Action(p))
        {
            case "CL_BALANCE_ADD":
                // No row when the client has no merchant for the system.
                var merchant = Merchant(p["id_clients"], p["epayment_system_id"]);
                if (merchant == null)
                    return OneRow(null);
                var balance = NewRow(new[] { ("id_epayment_balance", (object)NextId("epayment_balance", "id_epayment_balance")), ("id_clients", p["id_clients"]),
                    ("id_epayment_system", p["epayment_system_id"]), ("summa_rur", p["summa_rur"]), ("comment", p["comment"]), ("id_epayment_state", 0), ("seed", p.GetValueOrDefault("seed")) });
                var change = Insert("epayment_balance", balance);
                return OneRow(NewRow(new[] { ("id", balance["id_epayment_balance"]) }.Concat(Columns(merchant)).Append(("http", Http(p["epayment_system_id"])))), change);
            case "SYS_BALANCE_ST":
                // State 1 on @is_ok = 1, 2 on @is_not = 1; keeps @tid, the card values and @orderId that were sent.
                var state = Same(p["is_ok"], 1) ? 1 : Same(p["is_not"], 1) ? 2 : (object)null;
                return new Answer(null, change: Update("epayment_balance", Balance(p), Columns(p).Where(c => c.Item1 is not ("action" or "id_epayment_balance" or "is_ok" or "is_not"))
                    .Append(("id_epayment_state", state)).Where(c => c.Item2 != null).ToArray()));
            default:
                throw UnknownAction(p);
        }
    }

    private Answer OrderIdProc(Row p)
    {
        switch (Action(p))
        {
            case null:
                return new Answer(null, change: Update("epayment_balance", Balance(p), ("order_id", p["order_id"])));
            case "GET_ORDER_BY_NUMBER":
            case "GET_ORDER_BY_ID":
                var balance = Action(p) == "GET_ORDER_BY_ID" ? Balance(p) : Find("epayment_balance", ("order_id", p["order_id"]));
                if (balance == null)
                    return OneRow(null);
                var merchant = Merchant(balance["id_clients"], balance.GetValueOrDefault("id_epayment_system"));
                return OneRow(NewRow(new[] { ("id_epayment_balance", balance["id_epayment_balance"]), ("summa_rur", balance["summa_rur"]),
                    ("id_epayment_state", balance["id_epayment_state"]), ("login", merchant?["login"]), ("pass", merchant?["pass"]), ("http", Http(balance.GetValueOrDefault("id_epayment_system"))) }));
            default:
                throw UnknownAction(p);
        }
    }

    private Answer InvTypeProc(Row p)
    {
        var maxId = Table("epayment_balance").Where(b => Same(b["id_clients"], p["id_clients"])).Select(b => (int)b["id_epayment_balance"]).DefaultIfEmpty(0).Max();
        var action = Action(p);
        if (action == null)
        {
            var client = Find("epayment_clients", ("id_clients", p["id_clients"]));
            var invType = client == null ? null : Find("invtype", ("id_invtype", client["id_invtype"]));
            return OneRow(client == null ? null : NewRow(new[] { ("id_invtype", client["id_invtype"]), ("code", invType?["code"]), ("reason", invType?["reason"]), ("maxId", maxId) }));
        }
        if (!action.EndsWith("_INFO"))
            throw UnknownAction(p);
        // NAME_INFO: the merchant for @id_epayment_system, or when none is sent, for the system called NAME.
        var merchant = Merchant(p["id_clients"], p.GetValueOrDefault("id_epayment_system") ?? Find("epayment_system", ("name", action[..^5]))?["id_epayment_system"]);
        return OneRow(merchant == null ? null : NewRow(Columns(merchant).Append(("maxId", maxId))));
    }

    private Answer CreateInvoiceProc(Row p)
    {
        var balance = NewRow(new[] { ("id_epayment_balance", (object)NextId("epayment_balance", "id_epayment_balance")) }.Concat(Columns(p).Where(c => c.Item1 != "id_epayment_balance")));
        var answer = new Answer(null, change: Insert("epayment_balance", balance));
        answer.Outputs["id_epayment_balance"] = balance["id_epayment_balance"];
        return answer;
    }

    private Answer BillingProc(Row p)
    {
        switch (Action(p))
        {
            case "PUT_BILL":
                return OneRow(NewRow(new[] { ("res", (object)1) }), Insert("bill", NewRow(Columns(p).Where(c => c.Item1 != "action"))));
            case "FETCH_MERCHANT_BY_BILL":
                var bill = Find("bill", ("bill_id", p["bill_id"]));
                var merchant = bill == null ? null : Find("epayment_clients", ("id_epayment_clients", bill["id_epayment_clients"]));
                return OneRow(merchant == null ? null : NewRow(new[] { ("shop_id", merchant["shop_id"]), ("API_ID", merchant["API_ID"]), ("API_password", merchant["API_password"]) }));
            case "QIWI_NOTIFICATION":
                // Confirmed (res 1) only for a bill with this id and amount.
                var paid = Find("bill", ("bill_id", p["bill_id"]), ("amount", p["amount"]));
                return OneRow(NewRow(new[] { ("res", (object)(paid == null ? 0 : 1)) }),
                    paid == null ? null : Update("bill", paid, ("status", p["status"]), ("result_code", p["result_code"])));
            default:
                throw UnknownAction(p);
        }
    }

    // A result set of one row, or of none when row is null.
    private static Answer OneRow(Row row, string change = null) => new(row == null ? new List<Row>() : new List<Row> { row }, change: change);

    private Row Balance(Row p) => Find("epayment_balance", ("id_epayment_balance", p["id_epayment_balance"]));

    private Row Merchant(object client, object system) => Find("epayment_clients", ("id_clients", client), ("id_epayment_system", system));

    private object Http(object system) => Find("epayment_system", ("id_epayment_system", system))?["http"];

    private Row Find(string table, params (string Column, object Value)[] match) =>
        Table(table).FirstOrDefault(row => match.All(m => Same(row.GetValueOrDefault(m.Column), m.Value)));

    private int NextId(string table, string column) => Table(table).Select(row => Convert.ToInt32(row[column])).DefaultIfEmpty(0).Max() + 1;

    private string Insert(string table, params Row[] rows)
    {
        Table(table).AddRange(rows);
        return string.Join(" ", rows.Select(row => $"{table} + {Show(row)}"));
    }

    private static string Update(string table, Row row, params (string, object)[] values)
    {
        if (row == null)
            return $"{table}: no such row";
        foreach (var (column, value) in values)
            row[column] = value;
        return $"{table} updated: {Show(row)}";
    }

    private List<Row> Table(string name) => Tables.TryGetValue(Name(name), out var table) ? table : throw new InvalidOperationException($"Invalid object name '{name}'.");

    private static string Action(Row p) => p.GetValueOrDefault("action") as string;

    private static Exception UnknownAction(Row p) => new InvalidOperationException($"Unknown @action {Show(Action(p))}.");

    private static string Name(string name) => name.Trim().Split('.').Last().Trim('[', ']');

    private static IEnumerable<(string, object)> Columns(Row row) => row.Select(c => (c.Key, c.Value));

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
