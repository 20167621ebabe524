// Stand-in for the helper program order-agent.exe: the owner-portal commands of the design notes,
// done for real on JSON files in dataDir. Usage: order-agent <command> <dataDir> [values...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class OrderAgent
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    private static readonly string[] States = { "배달완료", "배달중", "주문취소" };
    private static readonly string[] Scope = { "portal_shop_id", "source_id", "store_name" };

    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            string candidatesPath = Path.Combine(args[1], "owner-portal-candidates.json");
            string bindingPath = Path.Combine(args[1], "owner-portal-binding.json");
            Func<Dictionary<string, object>> binding = () => File.Exists(bindingPath) ? Read<Dictionary<string, object>>(bindingPath) : null;
            switch (args[0])
            {
                case "owner-portal-candidates":
                    Console.WriteLine(Json.Serialize(Read<Dictionary<string, object>>(candidatesPath)));
                    return 0;
                case "owner-portal-binding-status":
                    Dictionary<string, object> bound = binding();
                    Dictionary<string, object> status = new Dictionary<string, object> { ["bound"] = bound != null };
                    foreach (string key in bound == null ? new string[0] : Scope) status[key] = bound[key];
                    Console.WriteLine(Json.Serialize(status));
                    return 0;
                case "owner-portal-bind":
                    bool candidate = ((ArrayList)Read<Dictionary<string, object>>(candidatesPath)["sources"]).Cast<Dictionary<string, object>>()
                        .Any(source => (string)source["store_name"] == args[3] && (string)source["source_id"] == args[4]);
                    if (!candidate) throw new InvalidOperationException("not a permitted store: " + args[3] + " " + args[4]);
                    File.WriteAllText(bindingPath, Json.Serialize(new Dictionary<string, object> { ["portal_shop_id"] = args[2], ["store_name"] = args[3], ["source_id"] = args[4] }));
                    return 0;
                case "ingest-portal-lines":
                    Dictionary<string, object> scope = binding() ?? throw new InvalidOperationException("no portal shop is bound");
                    Console.WriteLine(Ingest(Path.Combine(args[1], "portal-orders.json"), scope, new StreamReader(Console.OpenStandardInput(), Encoding.UTF8).ReadToEnd()));
                    return 0;
            }
            throw new InvalidOperationException("unknown command " + args[0]);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("order-agent: " + error.Message);
            return 1;
        }
    }

    private static T Read<T>(string path)
    {
        return Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>Checks every event before anything is stored, then upserts them by order number.</summary>
    private static string Ingest(string ordersPath, Dictionary<string, object> binding, string input)
    {
        List<Dictionary<string, object>> events = input.Split('\n').Where(line => line.Trim().Length > 0).Select(line => Json.Deserialize<Dictionary<string, object>>(line)).ToList();
        foreach (Dictionary<string, object> e in events)
        {
            bool valid = Scope.All(key => e.TryGetValue(key, out object value) && Equals(value, binding[key]))
                && e.TryGetValue("order_no", out object orderNo) && orderNo is string number && number.Length > 0
                && e.TryGetValue("status", out object state) && States.Contains(state)
                && e.TryGetValue("ordered_at", out object orderedAt) && orderedAt is string time && Regex.IsMatch(time, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$")
                && e.TryGetValue("amount", out object amount) && (amount is int || amount is long) && Convert.ToInt64(amount) >= 0;
            if (!valid) throw new InvalidOperationException("event out of scope or malformed: " + Json.Serialize(e));
        }
        List<Dictionary<string, object>> orders = File.Exists(ordersPath) ? Read<List<Dictionary<string, object>>>(ordersPath) : new List<Dictionary<string, object>>();
        int added = 0, changed = 0;
        foreach (Dictionary<string, object> e in events)
        {
            int index = orders.FindIndex(order => Equals(order["order_no"], e["order_no"]));
            if (index < 0) { orders.Add(e); added++; }
            else if (Json.Serialize(orders[index]) != Json.Serialize(e)) { orders[index] = e; changed++; }
        }
        File.WriteAllText(ordersPath, Json.Serialize(orders), new UTF8Encoding(false));
        return "새 주문 " + added + "건, 변경 " + changed + "건";
    }
}
