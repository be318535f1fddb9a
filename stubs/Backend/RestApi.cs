/*
 * Stand-in for the backend's database API (/rest/v1): GET, POST and PATCH on /rest/v1/<table> with
 * the filters the client sends (col=eq|neq|ilike.value, or=(col.op.value,...), order=col.asc|desc,
 * limit, offset, select=* / columns / child(*) embedding, Prefer: return=representation|minimal),
 * under each table's TablePolicy; and POST /rest/v1/rpc/<name>, which runs the function registered
 * in BackendState.Rpcs. Filter values arrive percent-encoded and are decoded after parsing; a value
 * in double quotes ("*a,b*") loses its quotes and backslash escapes, as in the database API.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class RestApi
{
    private static readonly TablePolicy Open = new();

    public static void Map(WebApplication app, BackendState state)
    {
        // Profiles: each user sees and changes only their own row; the plan is set by the server alone.
        state.Policies["profiles"] = new TablePolicy
        {
            CanRead = (row, user) => user != null && row["id"]?.ToString() == user,
            CanWrite = (row, user) => user != null && row["id"]?.ToString() == user,
            CanInsert = (row, user) => user != null && row["id"]?.ToString() == user,
            ProtectedColumns = { "plan_type", "plan_expires_at" }
        };

        app.MapGet("/rest/v1/{table}", (HttpRequest req, string table) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            var query = ParseQuery(req.QueryString.Value);
            lock (state.Sync)
            {
                if (!state.Tables.ContainsKey(table)) return NoTable(table);
                var rows = Filter(state, table, query, user, out var bad);
                if (bad != null) return bad;
                if (query.FirstOrDefault(q => q.Key == "order").Value is string order) rows = Order(rows, Decode(order));
                if (query.FirstOrDefault(q => q.Key == "offset").Value is string off) rows = rows.Skip(int.Parse(off));
                if (query.FirstOrDefault(q => q.Key == "limit").Value is string lim) rows = rows.Take(int.Parse(lim));
                string select = query.FirstOrDefault(q => q.Key == "select").Value is string s ? Decode(s) : "*";
                return Reply.Json(new JArray(rows.Select(r => Project(state, table, r, select, user)).ToList()));
            }
        });

        app.MapPost("/rest/v1/{table}", async (HttpRequest req, string table) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            var body = await Reply.ReadBodyAsync(req);
            lock (state.Sync)
            {
                if (!state.Tables.TryGetValue(table, out var rows)) return NoTable(table);
                var policy = PolicyOf(state, table);
                var inserted = (body is JArray a ? a.Children<JObject>().ToList() : new List<JObject> { (JObject)body }).Select(r => (JObject)r.DeepClone()).ToList();
                foreach (var row in inserted)
                {
                    if (row.Properties().Any(p => policy.ProtectedColumns.Contains(p.Name)) || policy.CanInsert?.Invoke(row, user) == false)
                        return Denied(table);
                }
                foreach (var row in inserted)
                {
                    row["id"] ??= NextId(rows);
                    row["created_at"] ??= BackendState.Now();
                    rows.Add(row);
                }
                return WantsRows(req) ? Reply.Json(new JArray(inserted.Select(r => r.DeepClone())), 201) : Results.StatusCode(201);
            }
        });

        app.MapPatch("/rest/v1/{table}", async (HttpRequest req, string table) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            var body = await Reply.ReadBodyAsync(req) as JObject ?? new JObject();
            var query = ParseQuery(req.QueryString.Value);
            lock (state.Sync)
            {
                if (!state.Tables.ContainsKey(table)) return NoTable(table);
                var policy = PolicyOf(state, table);
                if (body.Properties().Any(p => policy.ProtectedColumns.Contains(p.Name))) return Denied(table);
                var rows = Filter(state, table, query, user, out var bad);
                if (bad != null) return bad;
                var changed = rows.Where(r => policy.CanWrite?.Invoke(r, user) != false).ToList();
                foreach (var row in changed)
                    foreach (var p in body.Properties()) row[p.Name] = p.Value.DeepClone();
                return WantsRows(req) ? Reply.Json(new JArray(changed.Select(r => r.DeepClone()))) : Results.NoContent();
            }
        });

        app.MapPost("/rest/v1/rpc/{name}", async (HttpRequest req, string name) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            var args = await Reply.ReadBodyAsync(req) as JObject ?? new JObject();
            lock (state.Sync)
            {
                if (!state.Rpcs.TryGetValue(name, out var rpc))
                    return Reply.Json(new JObject { ["code"] = "PGRST202", ["message"] = $"Could not find the function public.{name} in the schema cache" }, 404);
                return rpc(new RpcContext { State = state, UserId = user, Args = args });
            }
        });
    }

    private static TablePolicy PolicyOf(BackendState state, string table) => state.Policies.TryGetValue(table, out var p) ? p : Open;

    private static bool WantsRows(HttpRequest req) => req.Headers["Prefer"].ToString().Contains("return=representation");

    private static IResult NoTable(string table) =>
        Reply.Json(new JObject { ["code"] = "42P01", ["message"] = $"relation \"public.{table}\" does not exist" }, 404);

    private static IResult Denied(string table) =>
        Reply.Json(new JObject { ["code"] = "42501", ["message"] = $"new row violates row-level security policy for table \"{table}\"" }, 403);

    private static JToken NextId(List<JObject> rows) =>
        rows.All(r => r["id"]?.Type == JTokenType.Integer)
            ? new JValue(rows.Select(r => r["id"]!.Value<long>()).DefaultIfEmpty(0).Max() + 1)
            : new JValue(Guid.NewGuid().ToString());

    private static string Decode(string raw) => Uri.UnescapeDataString(raw);

    /// <summary>The query's pairs in order, keys decoded, values still encoded.</summary>
    private static List<KeyValuePair<string, string>> ParseQuery(string? queryString) =>
        (queryString ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Select(kv => new KeyValuePair<string, string>(Decode(kv[0]), kv.Length > 1 ? kv[1] : ""))
            .ToList();

    private static readonly HashSet<string> Reserved = new() { "select", "order", "limit", "offset" };

    /// <summary>The table's rows the user may read that pass every filter of the query.</summary>
    private static IEnumerable<JObject> Filter(BackendState state, string table, List<KeyValuePair<string, string>> query, string? user, out IResult? bad)
    {
        bad = null;
        var tests = new List<Func<JObject, bool>>();
        foreach (var (key, raw) in query)
        {
            if (Reserved.Contains(key)) continue;
            if (key == "or")
            {
                // Terms are split at every comma and at their first two dots, so nested and(...)
                // or or(...) groups and not. negations are not understood here, although the
                // database API accepts them.
                var terms = raw.Trim('(', ')').Split(',').Select(t => t.Split('.', 3)).ToList();
                if (terms.Any(t => t.Length < 3 || !IsOp(t[1]))) { bad = BadFilter(raw); return Array.Empty<JObject>(); }
                tests.Add(row => terms.Any(t => Test(row, t[0], t[1], t[2])));
                continue;
            }
            var opVal = raw.Split('.', 2);
            if (opVal.Length < 2 || !IsOp(opVal[0])) { bad = BadFilter(raw); return Array.Empty<JObject>(); }
            tests.Add(row => Test(row, key, opVal[0], opVal[1]));
        }
        var canRead = PolicyOf(state, table).CanRead;
        return state.Tables[table].Where(r => canRead?.Invoke(r, user) != false && tests.All(t => t(r))).ToList();
    }

    /// <summary>
    /// Only eq, neq and ilike pass here. The database API's other operators, such as gt, lt, like,
    /// in and is, come back as a PGRST100 parse error instead of filtering.
    /// </summary>
    private static bool IsOp(string op) => op is "eq" or "neq" or "ilike";

    private static IResult BadFilter(string raw) =>
        Reply.Json(new JObject { ["code"] = "PGRST100", ["message"] = $"failed to parse filter ({Decode(raw)})" }, 400);

    private static bool Test(JObject row, string column, string op, string rawValue)
    {
        // A filter on a column that no row has just matches nothing here. The database API rejects
        // a filter on an unknown column with an error.
        string? cell = Text(row[column]);
        if (cell == null) return false;
        string value = Decode(rawValue);
        if (value.Length > 1 && value[0] == '"' && value[^1] == '"') value = Regex.Replace(value[1..^1], @"\\(.)", "$1");
        return op switch
        {
            "eq" => cell == value,
            "neq" => cell != value,
            _ => Regex.IsMatch(cell, "^" + string.Concat(value.Select(c => c is '*' or '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
        };
    }

    /// <summary>A cell as the database would print it; null for SQL null.</summary>
    private static string? Text(JToken? cell) => cell?.Type switch
    {
        null or JTokenType.Null => null,
        JTokenType.Boolean => cell.Value<bool>() ? "true" : "false",
        JTokenType.Integer or JTokenType.Float => Convert.ToString(((JValue)cell).Value, CultureInfo.InvariantCulture),
        JTokenType.String => cell.Value<string>(),
        _ => cell.ToString(Newtonsoft.Json.Formatting.None)
    };

    /// <summary>order=a.desc,b.asc: nulls last ascending, first descending, as in the database.</summary>
    private static IEnumerable<JObject> Order(IEnumerable<JObject> rows, string order)
    {
        IOrderedEnumerable<JObject>? sorted = null;
        foreach (var part in order.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var bits = part.Split('.');
            string col = bits[0];
            // Only desc is read from the modifiers. So nullsfirst and nullslast, which the
            // database API honours, are ignored, and nulls stay where CellComparer puts them.
            bool desc = bits.Contains("desc");
            Func<JObject, JToken?> key = r => r[col];
            sorted = sorted == null
                ? (desc ? rows.OrderByDescending(key, CellComparer.Instance) : rows.OrderBy(key, CellComparer.Instance))
                : (desc ? sorted.ThenByDescending(key, CellComparer.Instance) : sorted.ThenBy(key, CellComparer.Instance));
        }
        return sorted ?? rows;
    }

    private sealed class CellComparer : IComparer<JToken?>
    {
        public static readonly CellComparer Instance = new();

        public int Compare(JToken? x, JToken? y)
        {
            bool xNull = x == null || x.Type == JTokenType.Null, yNull = y == null || y.Type == JTokenType.Null;
            if (xNull || yNull) return xNull == yNull ? 0 : xNull ? 1 : -1;
            if ((x!.Type is JTokenType.Integer or JTokenType.Float) && (y!.Type is JTokenType.Integer or JTokenType.Float))
                return x.Value<double>().CompareTo(y.Value<double>());
            // Text compares by ordinal character codes here, while the database orders text by its
            // collation.
            return string.CompareOrdinal(Text(x), Text(y));
        }
    }

    /// <summary>
    /// Applies select: "*", a column list, and child(*) / child(cols) items, which embed the rows of
    /// the child table whose &lt;parent-singular&gt;_id equals this row's id (e.g. asset_versions.asset_id
    /// → assets.id), under the child table's read policy.
    /// </summary>
    private static JObject Project(BackendState state, string table, JObject row, string select, string? user)
    {
        var result = new JObject();
        foreach (var item in SplitTop(select))
        {
            int paren = item.IndexOf('(');
            if (paren < 0)
            {
                if (item == "*") foreach (var p in row.Properties()) result[p.Name] = p.Value.DeepClone();
                else result[item] = row[item]?.DeepClone() ?? JValue.CreateNull();
                continue;
            }
            string child = item.Substring(0, paren), inner = item.Substring(paren + 1).TrimEnd(')');
            // The key column is guessed from the parent table's name by trimming every trailing s
            // and adding _id: assets gives asset_id, but categories gives categorie_id. The
            // database API follows the declared foreign keys instead, and a many-to-one embed,
            // which it returns as one object, finds no rows here.
            string foreignKey = table.TrimEnd('s') + "_id", id = row["id"]?.ToString() ?? "";
            var canRead = PolicyOf(state, child).CanRead;
            var children = state.Tables.TryGetValue(child, out var rows) ? rows : new List<JObject>();
            result[child] = new JArray(children
                .Where(c => c[foreignKey]?.ToString() == id && canRead?.Invoke(c, user) != false)
                .Select(c => Project(state, child, c, inner, user)).ToList());
        }
        return result;
    }

    private static IEnumerable<string> SplitTop(string select)
    {
        int depth = 0, start = 0;
        for (int i = 0; i <= select.Length; i++)
        {
            if (i == select.Length || (select[i] == ',' && depth == 0))
            {
                if (i > start) yield return select.Substring(start, i - start).Trim();
                start = i + 1;
            }
            else if (select[i] == '(') depth++;
            else if (select[i] == ')') depth--;
        }
    }
}
