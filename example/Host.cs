// Does the hosts' part for the add-on: the game's (the star system, the clock, the vessel, and
// every [KSPAddon] class created and awoken at start-up) and kOS's (the add-on found by its
// kOSAddon name, handed the processor's SharedObjects, and expressions run as a script writes them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using kOS;
using kOS.Safe.Encapsulation;
using kOS.Safe.Exceptions;
using kOS.Safe.Utilities;
using kOS.Suffixed;

public sealed class Host
{
    /// <summary>
    /// StarSystem.Build runs once per Host. Value turns any word that is a key here into a
    /// BodyTarget, and the constructor's body must be a key or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public readonly Dictionary<string, CelestialBody> Bodies = StarSystem.Build();
    public readonly Vessel Vessel = new Vessel();
    public readonly Structure Atm;

    public Host(double ut, string body, double latitude, double longitude, double altitude, double density, double temperature, double pressureKPa)
    {
        // Set before the add-on types are created and awoken, so anything that reads the clock at
        // start-up already gets ut.
        Planetarium.SetUniversalTime(ut);
        Vessel.mainBody = Bodies[body];
        Vessel.CoMD = Vessel.mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
        Vessel.atmDensity = density; Vessel.atmosphericTemperature = temperature; Vessel.staticPressurekPa = pressureKPa;
        Assembly addOn = Assembly.Load("KOSAtmosphere");
        // Acts as the game's start-up. Each [KSPAddon] type is made with its parameterless
        // constructor and dropped after Awake. GetMethod(string) finds only public methods, so a
        // non-public Awake is never called.
        foreach (Type t in addOn.GetTypes().Where(t => t.GetCustomAttribute<KSPAddon>() != null))
        {
            object instance = Activator.CreateInstance(t);
            MethodInfo awake = t.GetMethod("Awake");
            if (awake != null) awake.Invoke(instance, null);
        }
        // Single throws unless exactly one type carries kOSAddon with identifier ATM. The ?. makes
        // types without that attribute compare as null, so they drop out.
        Type atm = addOn.GetTypes().Single(t => t.GetCustomAttribute<kOSAddonAttribute>()?.Identifier == "ATM");
        Atm = (Structure)Activator.CreateInstance(atm, new SharedObjects { Vessel = Vessel });
    }

    // ADDONS:ATM followed by suffixes, each with at most one argument in parentheses.
    public Structure Evaluate(string expression)
    {
        List<string> parts = new List<string>(); int depth = 0, start = 0;
        // i runs one past the end so that the last part is added too. Colons inside parentheses
        // are kept, so ADDONS:ATM:GETAT(a=1):X splits into ADDONS, ATM, GETAT(a=1) and X.
        for (int i = 0; i <= expression.Length; i++)
        {
            if (i == expression.Length || expression[i] == ':' && depth == 0) { parts.Add(expression.Substring(start, i - start).Trim()); start = i + 1; }
            else if (expression[i] == '(') depth++;
            else if (expression[i] == ')') depth--;
        }
        if (parts.Count < 2 || !parts[0].Equals("ADDONS", StringComparison.OrdinalIgnoreCase) || !parts[1].Equals("ATM", StringComparison.OrdinalIgnoreCase))
            throw new KOSException("Expressions start with ADDONS:ATM");
        Structure value = Atm;
        foreach (string part in parts.Skip(2))
        {
            int open = part.IndexOf('(');
            // TrimEnd strips every closing parenthesis at the end, so GETAT(x) gives x. Empty
            // parentheses give an empty inner text and so a null argument, the same as having
            // none.
            string name = open < 0 ? part : part.Substring(0, open), inner = open < 0 ? "" : part.Substring(open + 1).TrimEnd(')').Trim();
            value = value.GetSuffix(name, inner.Length == 0 ? null : Argument(inner));
        }
        return value;
    }

    // A lexicon written key=value,key=value, else a single value.
    Structure Argument(string text)
    {
        // Any '=' makes a lexicon, so latitude=5,longitude=5 gives two entries. A pair with no '='
        // gets the empty string as its value, and a key repeated in any case makes Lexicon.Add
        // throw.
        if (!text.Contains('=')) return Value(text);
        Lexicon lexicon = new Lexicon();
        foreach (string pair in text.Split(','))
        {
            string[] kv = pair.Split('=', 2);
            lexicon.Add(new StringValue(kv[0].Trim()), Value(kv.Length > 1 ? kv[1].Trim() : ""));
        }
        return lexicon;
    }

    Structure Value(string text)
    {
        double number; CelestialBody body;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return ScalarValue.Create(number);
        if (Bodies.TryGetValue(text, out body)) return new BodyTarget(body);
        return new StringValue(text);
    }

    public static string Print(Structure value)
    {
        Lexicon lexicon = value as Lexicon;
        // Each entry goes on its own line as key = value, and nested lexicons print the same way.
        // Anything other than a scalar, string or boolean prints only its KOSName, so a BodyTarget
        // prints Body.
        if (lexicon != null) return string.Join(Environment.NewLine, lexicon.Select(kv => kv.Key + " = " + Print(kv.Value)));
        return value is ScalarValue || value is StringValue || value is BooleanValue ? value.ToString() : value.KOSName;
    }
}
