// Stand-in for the host platform: the host's SQL layer translates the SQL that the project writes
// (SQL Server dialect) for the database underneath. This is that translation, for PostgreSQL, in
// one place; the host database and the source database's TDS endpoint both run SQL through it.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.StandIn
{
    public static class SqlTranslator
    {
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>Helper functions and operators created once in each database.</summary>
        public const string Helpers = @"
create or replace function charindex(text, text) returns integer language sql immutable as 'select strpos($2, $1)';
create or replace function ltrim(bigint) returns text language sql immutable as 'select ltrim($1::text)';
create or replace function ltrim(integer) returns text language sql immutable as 'select ltrim($1::text)';
create or replace function ltrim(numeric) returns text language sql immutable as 'select ltrim($1::text)';
create or replace function isnull(anycompatible, anycompatible) returns anycompatible language sql immutable as 'select coalesce($1, $2)';
create or replace function isnull(integer, text) returns text language sql immutable as 'select coalesce($1::text, $2)';
create or replace function isnull(bigint, text) returns text language sql immutable as 'select coalesce($1::text, $2)';
create or replace function isnull(numeric, text) returns text language sql immutable as 'select coalesce($1::text, $2)';
create or replace function isnull(timestamp, text) returns text language sql immutable as 'select coalesce($1::text, $2)';
do $$ begin
  if not exists (select 1 from pg_operator where oprname = '+' and oprleft = 'text'::regtype and oprright = 'text'::regtype) then
    create operator + (leftarg = text, rightarg = text, function = textcat);
  end if;
end $$;";

        public static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            var literals = new List<string>();
            // T-SQL's STUFF works on any string, but in this stub it is rewritten only over for
            // xml path('') and any other use throws NotSupportedException.
            string text = Mask(sql.Replace("/*dialect*/", " "), literals);

            text = Regex.Replace(text, @"TABLE\s*\(\s*fn_StrSplit\s*\(\s*(@\w+)\s*,\s*\u0001\d+\u0001\s*,\s*\d+\s*\)\s*\)", "(select unnest($1) as FID)", I);
            // case when k is null then '' else k end: a key as text, '' when missing, whatever k's type.
            text = Regex.Replace(text, @"case\s+when\s+([\w.]+)\s+is\s+null\s+then\s+(\u0001(\d+)\u0001)\s+else\s+\1\s+end",
                m => literals[int.Parse(m.Groups[3].Value)] == "''" ? "coalesce(cast(" + m.Groups[1].Value + " as varchar), " + m.Groups[2].Value + ")" : m.Value, I);
            text = RewriteConvert(text);
            text = RewriteStuff(text);
            text = RewriteRowValueUpdate(text);
            text = Regex.Replace(text, @"\bnvarchar\b", "varchar", I);
            text = Regex.Replace(text, @"\bdatetime\b", "timestamp", I);
            text = Regex.Replace(text, @"\bntext\b", "text", I);
            text = Regex.Replace(text, @"\b(tinyint|bit)\b", "smallint", I);
            text = Regex.Replace(text, @"\bmoney\b", "numeric(19,4)", I);
            text = Regex.Replace(text, @"\b(decimal|numeric)\b(?!\s*\()", "numeric(18,0)", I);
            text = Regex.Replace(text, @"\b(image|varbinary\s*\(\s*\w+\s*\)|varbinary)\b", "bytea", I);
            text = Regex.Replace(text, @"\buniqueidentifier\b", "varchar(36)", I);
            text = Regex.Replace(text, @"(^|;)(\s*)delete\s+(?!from\b)", "$1$2delete from ", I);
            text = Regex.Replace(text, @"alter\s+table\s+(\w+)\s+alter\s+column\s+(\w+)\s+(\w+(?:\s*\(\s*\d+(?:\s*,\s*\d+)?\s*\))?)\s+null\b",
                m => string.Format("alter table {0} alter column {1} type {2} using nullif({1}::text, '')::{2}, alter column {1} drop not null", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value), I);
            text = Regex.Replace(text, @"update\s+(\w+)\s+set\s+(.+?)\s+from\s+(\w+)\s+\1\s+join\s+(\w+)\s+on\s+(.+?)\s*(;|$)",
                m => string.Format("update {0} {1} set {2} from {3} where {4}{5}", m.Groups[3].Value, m.Groups[1].Value,
                    Regex.Replace(m.Groups[2].Value, @"\b" + m.Groups[1].Value + @"\.(\w+)\s*=", "$1 =", I), m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value), I);
            // In this stub TOP becomes LIMIT only when it opens the SQL and no semicolon appears
            // anywhere, so a TOP in a subquery or in a later statement of a batch is passed on
            // unchanged.
            var top = Regex.Match(text, @"^(\s*select\s+)top\s+(\d+)\s+", I);
            if (top.Success && text.IndexOf(';') < 0)
                text = top.Groups[1].Value + text.Substring(top.Length) + " limit " + top.Groups[2].Value;

            return Unmask(text, literals);
        }

        /// <summary>convert(type, expr) becomes cast(expr as type).</summary>
        private static string RewriteConvert(string text)
        {
            var convert = new Regex(@"\bconvert\s*\(", I);
            for (var m = convert.Match(text); m.Success; m = convert.Match(text, m.Index + 1))
            {
                int open = m.Index + m.Length - 1;
                int close = MatchingParen(text, open);
                var args = SplitTopLevel(text.Substring(open + 1, close - open - 1));
                if (args.Count == 2)
                    text = text.Substring(0, m.Index) + "cast(" + args[1].Trim() + " as " + args[0].Trim() + ")" + text.Substring(close + 1);
            }
            return text;
        }

        /// <summary>
        /// stuff((select X from ... for xml path('')), 1, n, '') becomes substr((select string_agg(X, '') from ...), n + 1);
        /// a T-SQL column alias "name = stuff(...)" becomes "... as name".
        /// </summary>
        private static string RewriteStuff(string text)
        {
            var stuff = new Regex(@"(?:(?<=(?:select|,)\s*)(\w+)\s*=\s*)?\bstuff\s*\(", I);
            for (var m = stuff.Match(text); m.Success; m = stuff.Match(text))
            {
                int open = m.Index + m.Length - 1;
                int close = MatchingParen(text, open);
                var args = SplitTopLevel(text.Substring(open + 1, close - open - 1));
                var inner = args[0].Trim();
                var forXml = Regex.Match(inner, @"^\(\s*select\s+(.*)\s+for\s+xml\s+path\s*\(\s*\u0001\d+\u0001\s*\)\s*\)$", I);
                if (args.Count != 4 || !forXml.Success) throw new NotSupportedException("stuff() is translated only over for xml path(''): " + text);
                var body = forXml.Groups[1].Value;
                int from = TopLevelFrom(body);
                var replacement = "substr((select string_agg(" + body.Substring(0, from).Trim() + ", '') " + body.Substring(from) + "), " + args[2].Trim() + " + 1)";
                if (m.Groups[1].Success) replacement += " as " + m.Groups[1].Value;
                text = text.Substring(0, m.Index) + replacement + text.Substring(close + 1);
            }
            return text;
        }

        /// <summary>
        /// update T set (a, b) = (select ... from S where ...) with no WHERE of its own changes, as the host runs
        /// it on SQL Server, only the rows that the subquery finds: such rows get "where exists (select 1 from S where ...)".
        /// </summary>
        private static string RewriteRowValueUpdate(string text)
        {
            var m = Regex.Match(text, @"^\s*update\s+\w+\s+set\s*\([^()]*\)\s*=\s*\(", I);
            if (!m.Success) return text;
            int open = m.Index + m.Length - 1;
            int close = MatchingParen(text, open);
            if (text.Substring(close + 1).Trim().TrimEnd(';').Trim().Length > 0) return text;
            var select = text.Substring(open + 1, close - open - 1);
            var body = Regex.Match(select, @"^\s*select\s+(.*)$", I);
            if (!body.Success) return text;
            int from = TopLevelFrom(body.Groups[1].Value);
            return text.Substring(0, close + 1) + " where exists (select 1 " + body.Groups[1].Value.Substring(from) + ")";
        }

        /// <summary>The position of the FROM of a select list at parenthesis depth 0.</summary>
        private static int TopLevelFrom(string body)
        {
            int depth = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '(') depth++;
                else if (body[i] == ')') depth--;
                else if (depth == 0 && Regex.IsMatch(body.Substring(i), @"^\bfrom\b", I) && (i == 0 || !char.IsLetterOrDigit(body[i - 1]) && body[i - 1] != '_')) return i;
            }
            throw new NotSupportedException("no FROM in " + body);
        }

        internal static int MatchingParen(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("unbalanced parentheses in SQL: " + text);
        }

        internal static List<string> SplitTopLevel(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>Replaces each string literal by a numbered marker, so rewrites never touch literal text.</summary>
        internal static string Mask(string sql, List<string> literals)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] != '\'') { sb.Append(sql[i]); continue; }
                int j = i + 1;
                while (j < sql.Length)
                {
                    if (sql[j] == '\'' && j + 1 < sql.Length && sql[j + 1] == '\'') { j += 2; continue; }
                    if (sql[j] == '\'') break;
                    j++;
                }
                literals.Add(sql.Substring(i, Math.Min(j, sql.Length - 1) - i + 1));
                sb.Append('\u0001').Append(literals.Count - 1).Append('\u0001');
                i = j;
            }
            return sb.ToString();
        }

        internal static string Unmask(string text, List<string> literals)
        {
            return Regex.Replace(text, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }
    }
}
