// Stand-in for enova365 (Soneta.Types): a plain stand-in with only the members that
// enova365.Mailer calls, not a rebuild of the host.
using System;
using System.Collections.Generic;

namespace Soneta.Types
{
    /// <summary>
    /// A calendar day without time. Now gives today, as a day has no hour.
    /// </summary>
    public readonly record struct Date : IComparable<Date>
    {
        readonly DateTime dzien;
        public Date(int year, int month, int day) { dzien = new DateTime(year, month, day); }
        Date(DateTime dt) { dzien = dt.Date; }
        public static Date Today => new Date(DateTime.Today);
        public static Date Now => Today;
        public int Year => dzien.Year;
        public int Month => dzien.Month;
        public int Day => dzien.Day;
        public Date AddDays(int days) => new Date(dzien.AddDays(days));
        public static explicit operator DateTime(Date d) => d.dzien;
        public int CompareTo(Date other) => dzien.CompareTo(other.dzien);
        public override string ToString() => dzien.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// A range of days, both ends included.
    /// </summary>
    public class FromTo
    {
        readonly Date od, doDnia;
        public FromTo(Date from, Date to) { od = from; doDnia = to; }
        public bool Contains(Date d) => od.CompareTo(d) <= 0 && d.CompareTo(doDnia) <= 0;
    }

    public readonly record struct Currency(decimal Value)
    {
        public static Currency Zero => new Currency(0m);
        public static Currency operator +(Currency a, Currency b) => new Currency(a.Value + b.Value);
        public static bool operator >(Currency a, decimal b) => a.Value > b;
        public static bool operator <(Currency a, decimal b) => a.Value < b;
        public override string ToString() => Value.ToString("0.00");
    }

    /// <summary>
    /// Multi-line text, one entry a line. Empty gives a new empty text each time.
    /// </summary>
    public class MemoText
    {
        readonly List<string> linie = new List<string>();
        public static MemoText Empty => new MemoText();
        public int Count => linie.Count;
        public void Add(string line) => linie.Add(line);
        public void Clear() => linie.Clear();
        public static explicit operator string(MemoText m) => m.ToString();
        public override string ToString() => string.Join("\r\n", linie);
    }
}
