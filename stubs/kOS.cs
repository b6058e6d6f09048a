// Stand-in for kOS, the scripting mod that hands ADDONS:ATM to scripts: only the structures,
// suffixes and attributes the add-on uses, and the by-name suffix call its host makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Safe.Utilities;
using UnityEngine;

namespace kOS.Safe.Utilities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class KOSNomenclatureAttribute : Attribute
    {
        public string KOSName;
        public KOSNomenclatureAttribute(string kosName) { KOSName = kosName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class kOSAddonAttribute : Attribute
    {
        public string Identifier;
        public kOSAddonAttribute(string identifier) { Identifier = identifier; }
    }
}

namespace kOS.Safe.Exceptions
{
    public class KOSException : Exception
    {
        public KOSException(string message) : base(message) { }
    }
}

namespace kOS.Safe.Encapsulation
{
    public abstract class Structure
    {
        readonly Dictionary<string, SuffixBase> suffixes = new Dictionary<string, SuffixBase>(StringComparer.OrdinalIgnoreCase);
        protected void AddSuffix(string name, SuffixBase suffix) { suffixes[name] = suffix; }
        public string KOSName
        {
            get { KOSNomenclatureAttribute a = GetType().GetCustomAttribute<KOSNomenclatureAttribute>(); return a != null ? a.KOSName : GetType().Name; }
        }
        // How a script reaches a suffix: by name, with its one argument or none (null).
        public Structure GetSuffix(string name, Structure argument)
        {
            SuffixBase suffix;
            if (!suffixes.TryGetValue(name, out suffix)) throw new KOSException("Suffix '" + name + "' not found on object " + KOSName);
            return suffix.Get(argument);
        }
    }

    public class ScalarValue : Structure
    {
        readonly double value;
        ScalarValue(double value) { this.value = value; }
        /// <summary>
        /// Always gives a plain ScalarValue holding a double here. kOS's Create returns an integer
        /// or a double subclass, depending on the value.
        /// </summary>
        public static ScalarValue Create(double value) { return new ScalarValue(value); }
        public double GetDoubleValue() { return value; }
        public override string ToString() { return value.ToString(CultureInfo.InvariantCulture); }
    }

    public class StringValue : Structure
    {
        readonly string value;
        public StringValue(string value) { this.value = value; }
        public override string ToString() { return value; }
    }

    public class BooleanValue : Structure
    {
        readonly bool value;
        public BooleanValue(bool value) { this.value = value; }
        public static implicit operator BooleanValue(bool value) { return new BooleanValue(value); }
        public override string ToString() { return value ? "True" : "False"; }
    }

    // Keys of one type match when their text matches without regard to case.
    public class Lexicon : Structure, IEnumerable<KeyValuePair<Structure, Structure>>
    {
        class KeyComparer : IEqualityComparer<Structure>
        {
            public bool Equals(Structure a, Structure b) { return a.GetType() == b.GetType() && string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase); }
            public int GetHashCode(Structure s) { return StringComparer.OrdinalIgnoreCase.GetHashCode(s.ToString()); }
        }
        readonly Dictionary<Structure, Structure> items = new Dictionary<Structure, Structure>(new KeyComparer());
        public void Add(Structure key, Structure value) { items.Add(key, value); }
        public bool TryGetValue(Structure key, out Structure value) { return items.TryGetValue(key, out value); }
        public IEnumerator<KeyValuePair<Structure, Structure>> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace kOS.Safe.Encapsulation.Suffixes
{
    public abstract class SuffixBase
    {
        public abstract Structure Get(Structure argument);
    }

    public class Suffix<TReturn> : SuffixBase where TReturn : Structure
    {
        readonly Func<TReturn> getter;
        public Suffix(Func<TReturn> getter) { this.getter = getter; }
        public override Structure Get(Structure argument)
        {
            if (argument != null) throw new KOSException("This suffix takes no argument");
            return getter();
        }
    }

    public class NoArgsSuffix<TReturn> : Suffix<TReturn> where TReturn : Structure
    {
        public NoArgsSuffix(Func<TReturn> call) : base(call) { }
    }

    public class OneArgsSuffix<TReturn, TParam> : SuffixBase where TReturn : Structure where TParam : Structure
    {
        readonly Func<TParam, TReturn> call;
        public OneArgsSuffix(Func<TParam, TReturn> call) { this.call = call; }
        public override Structure Get(Structure argument)
        {
            TParam p = argument as TParam;
            if (p == null) throw new KOSException("This suffix takes one argument of type " + typeof(TParam).Name);
            return call(p);
        }
    }
}

namespace kOS
{
    public class SharedObjects
    {
        public Vessel Vessel { get; set; }
    }
}

namespace kOS.Suffixed
{
    public abstract class Addon : Structure
    {
        protected SharedObjects shared;
        protected Addon(SharedObjects shared)
        {
            this.shared = shared;
            AddSuffix("AVAILABLE", new Suffix<BooleanValue>(() => Available()));
        }
        public abstract BooleanValue Available();
    }

    /// <summary>
    /// Has no suffixes at all in this stub, so GetSuffix on it always throws. kOS's BodyTarget
    /// offers suffixes such as NAME.
    /// </summary>
    [KOSNomenclature("Body")]
    public class BodyTarget : Structure
    {
        public CelestialBody Body { get; private set; }
        public BodyTarget(CelestialBody body) { Body = body; }
    }

    public class Direction
    {
        public Quaternion Rotation { get; private set; }
        public Direction(Quaternion rotation) { Rotation = rotation; }
    }
}

namespace kOS.Utilities
{
    public static class VesselUtils
    {
        // A body's facing is its current orientation.
        public static kOS.Suffixed.Direction GetFacing(CelestialBody body) { return new kOS.Suffixed.Direction(body.bodyTransform.rotation); }
    }
}
