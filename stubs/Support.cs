// Stand-in for the host platform: its support library (collections, helpers, progress, notifications, text, units).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Syrofen.Support.Support
{
    public class HmIDCollection : List<int>, IDisposable
    {
        public HmIDCollection() { }
        public HmIDCollection(int capacity) : base(capacity) { }
        public void Dispose() { Clear(); }
    }

    /// <summary>Values read for elements, keyed by element ID.</summary>
    public interface IHmIDToDoubleDictionary
    {
        bool Contains(int id);
        double this[int id] { get; }
    }

    public class HmIDValueMap : Hashtable, IHmIDToDoubleDictionary
    {
        bool IHmIDToDoubleDictionary.Contains(int id) { return Contains(id); }
        double IHmIDToDoubleDictionary.this[int id] { get { return Convert.ToDouble(this[id]); } }
    }

    public static class ChunkyDictionary<TKey, TValue>
    {
        public const int LargeObjectHeapItemsThreshold = 8000;
    }

    public readonly record struct Pair(int First, int Second);

    public enum StatisticType { Minimum, Maximum }

    /// <summary>The aliases are compared as the kind they stand for (see ScoreEngineBase.IsCorrectMapping).</summary>
    public enum FieldDataType
    {
        Boolean = 1, Integer = 2, Double = 3, String = 4, ElementName = 5, DateTime = 6, ElementID = 7, AlternativeID = 8,
        Unitized = Double, Text = String, Memo = ElementName, Date = DateTime, Enumerated = ElementID, Reference = AlternativeID
    }
}

namespace Syrofen.Support.Library
{
    public static class DictionaryLibrary
    {
        public static IDictionary<TKey, TValue> NewDictionary<TKey, TValue>(int capacity)
        {
            return new Dictionary<TKey, TValue>(capacity);
        }
    }

    public static class DisposeLibrary
    {
        public static void SafeDispose<T>(ref T disposable) where T : class, IDisposable
        {
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }
    }

    public static class MathLibrary
    {
        public static bool EqualsWithinAbsoluteTolerance(double value, double other, double tolerance)
        {
            return Math.Abs(value - other) <= tolerance;
        }
    }
}

namespace Syrofen.Support.User
{
    public interface IProgressIndicator
    {
        void AddTask(string task);
        void IncrementTask();
        void BeginTask(int steps);
        void IncrementStep();
        void EndTask();
        void Done();
        bool IsAborted { get; }
    }

    public class NullProgressIndicator : IProgressIndicator
    {
        public void AddTask(string task) { }
        public void IncrementTask() { }
        public void BeginTask(int steps) { }
        public void IncrementStep() { }
        public void EndTask() { }
        public void Done() { }
        public bool IsAborted { get { return false; } }
    }

    public enum NotificationLevel { Information, Warning, Error, Fatal }

    public interface IUserNotification
    {
        NotificationLevel Level { get; }
    }

    /// <summary>The host's text service: the stand-in gives the key, then the arguments.</summary>
    public class TextManager
    {
        public static TextManager Current { get; } = new TextManager();

        public string this[string key] { get { return key; } }

        public string this[string key, params object[] args]
        {
            get { return args.Length == 0 ? key : key + " " + string.Join(" ", args); }
        }
    }
}

namespace Syrofen.Support.Units
{
    /// <summary>A unit as a scale against its base quantity: a fraction, or 100 for a percent.</summary>
    public class Unit
    {
        public static readonly Unit None = new Unit(1);
        public static readonly Unit UnitlessPercent = new Unit(1);
        public static readonly Unit PercentPercent = new Unit(100);

        private readonly double m_scale;

        private Unit(double scale) { m_scale = scale; }

        public double ConvertFrom(double value, Unit from)
        {
            return value / from.m_scale * m_scale;
        }
    }

    public static class UnitConversionManager
    {
        public enum UnitIndex
        {
            None, Unitless, UnitlessPercent, PercentPercent, Currency, Feet, Length_MM, Millimeter_mm,
            PerTime_PerYear, MeterPerSecond_mps, MeterPerKilometer_mkm
        }

        public enum Index { integerUnit = UnitIndex.Unitless }
    }
}
