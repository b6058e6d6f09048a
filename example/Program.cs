// dotnet run --project example -- [--ut SECONDS] [--vessel BODY,LAT,LON,ALT]
//     [--readings DENSITY,TEMPERATURE,PRESSUREKPA] EXPRESSION...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        double ut = 0; string body = "Kerbin"; double[] place = { 0, 0, 0 }, readings = { 0, 0, 0 };
        List<string> expressions = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // A flag given as the last argument has no value, so it falls through to the
            // expression list, where it is evaluated and fails.
            if (args[i] == "--ut" && i + 1 < args.Length) ut = Number(args[++i]);
            else if (args[i] == "--vessel" && i + 1 < args.Length) { string[] v = args[++i].Split(','); body = v[0]; place = v.Skip(1).Select(Number).ToArray(); }
            else if (args[i] == "--readings" && i + 1 < args.Length) readings = args[++i].Split(',').Select(Number).ToArray();
            else expressions.Add(args[i]);
        }
        if (expressions.Count == 0 || place.Length != 3 || readings.Length != 3)
        {
            Console.Error.WriteLine("usage: [--ut SECONDS] [--vessel BODY,LAT,LON,ALT] [--readings DENSITY,TEMPERATURE,PRESSUREKPA] EXPRESSION...");
            return 2;
        }
        Host host = new Host(ut, body, place[0], place[1], place[2], readings[0], readings[1], readings[2]);
        bool failed = false;
        foreach (string expression in expressions)
        {
            // Each expression runs on its own. A failure prints ERROR and the rest still run, but
            // the exit code becomes 1.
            try { Console.WriteLine(Host.Print(host.Evaluate(expression))); }
            catch (Exception e) { Console.WriteLine("ERROR: " + e.Message); failed = true; }
        }
        return failed ? 1 : 0;
    }

    static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }
}
