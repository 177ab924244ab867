// Stand-in for the host platform: the session context, localised text, database kinds and the
// host's business exception.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server, Oracle, Oracle11, Oracle18, DM, KDB }

    public class Locale
    {
        public int LCID { get; set; }
    }

    /// <summary>The session: user, locale, database id and the kind of database the host runs on.</summary>
    public class Context
    {
        public string DBId { get; set; } = "HOST";
        public long UserId { get; set; } = 1;
        public Locale DefaultLocale { get; set; } = new Locale { LCID = 2052 };
        public Locale UserLocale { get; set; } = new Locale { LCID = 2052 };
        public DatabaseType DatabaseType { get; set; } = DatabaseType.MS_SQL_Server;
    }

    /// <summary>Text in several languages, keyed by LCID.</summary>
    public class LocaleValue : Dictionary<int, string>
    {
        public LocaleValue() { }
        public LocaleValue(string value, int lcid = 2052) { this[lcid] = value; }
        public new string this[int lcid]
        {
            get { return TryGetValue(lcid, out var v) ? v : null; }
            set { base[lcid] = value; }
        }
        public static implicit operator string(LocaleValue value)
        {
            if (value == null) return null;
            foreach (var v in value.Values) if (!string.IsNullOrEmpty(v)) return v;
            return string.Empty;
        }
        public override string ToString() { return (string)this; }
    }

    public class KDBusinessException : Exception
    {
        public KDBusinessException(string code, string message) : base(message) { }
    }
}
