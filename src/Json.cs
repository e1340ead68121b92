/*
 * A small recursive-descent JSON reader and writer used for the config, the history files and the
 * message bodies. Parse walks the text with the single cursor _i, and Value picks a branch from
 * the first character that is not white space. A bad token or leftover text raises
 * FormatException. Write walks the object graph and tests dictionaries before other enumerables,
 * so objects are not written as arrays. Str and Num read parsed values leniently, giving null or 0
 * for the wrong type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarriRo
{
    /// <summary>Objects parse to Dictionary&lt;string, object&gt;, arrays to List&lt;object&gt;, integers to long.</summary>
    public class Json
    {
        readonly string _s;
        int _i;
        Json(string s) { _s = s; }

        public static string Str(object o) { return o as string; }
        /// <summary>
        /// A double is truncated toward zero, so 1.5 gives 1; a string or null gives 0.
        /// </summary>
        public static long Num(object o) { return o is long ? (long)o : o is double ? (long)(double)o : 0; }

        public static object Parse(string s)
        {
            var p = new Json(s);
            object v = p.Value();
            p.Skip();
            if (p._i != s.Length) throw new FormatException("JSON: trailing text");
            return v;
        }

        void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
        char Peek() { Skip(); if (_i >= _s.Length) throw new FormatException("JSON: unexpected end"); return _s[_i]; }
        void Expect(char c) { if (Peek() != c) throw new FormatException("JSON: expected " + c); _i++; }
        /// <summary>
        /// Word matches at the cursor without skipping white space; Value calls it only after Peek
        /// has skipped it.
        /// </summary>
        bool Word(string w) { if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false; _i += w.Length; return true; }

        object Value()
        {
            char c = Peek();
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); _i++;
                if (Peek() == '}') { _i++; return d; }
                // Skip runs first because Text reads _s[_i] directly; a repeated key keeps its
                // last value.
                do { Skip(); string k = Text(); Expect(':'); d[k] = Value(); } while (Next('}'));
                return d;
            }
            if (c == '[')
            {
                var l = new List<object>(); _i++;
                if (Peek() == ']') { _i++; return l; }
                do l.Add(Value()); while (Next(']'));
                return l;
            }
            if (c == '"') return Text();
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;
            // A number is the longest run of sign, digit, dot and exponent characters; a run that
            // is empty or malformed, such as one left by a stray letter, makes double.Parse throw
            // FormatException.
            int start = _i;
            while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
            string n = _s.Substring(start, _i - start);
            long v;
            // "12" gives 12L and "-5" gives -5L, while "1.5" fails the long parse and comes back
            // as the double 1.5.
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v)) return v;
            return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>After an element: true at a comma, false at the closing bracket.</summary>
        bool Next(char close)
        {
            char c = Peek(); _i++;
            if (c == ',') return true;
            if (c != close) throw new FormatException("JSON: expected , or " + close);
            return false;
        }

        string Text()
        {
            if (_s[_i] != '"') throw new FormatException("JSON: expected string");
            var sb = new StringBuilder(); _i++;
            while (_s[_i] != '"')
            {
                char c = _s[_i++];
                if (c != '\\') { sb.Append(c); continue; }
                c = _s[_i++];
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(_s.Substring(_i, 4), 16)); _i += 4; break;
                    // Covers \", \\ and \/ by appending the escaped character itself.
                    default: sb.Append(c); break;
                }
            }
            _i++;
            return sb.ToString();
        }

        public static string Write(object o) { var sb = new StringBuilder(); Write(sb, o); return sb.ToString(); }

        static void Write(StringBuilder sb, object o)
        {
            if (o == null) sb.Append("null");
            else if (o is string) Quote(sb, (string)o);
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is IDictionary)
            {
                sb.Append('{'); bool first = true;
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, (string)e.Key); sb.Append(':'); Write(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (o is IEnumerable)
            {
                sb.Append('['); bool first = true;
                foreach (var v in (IEnumerable)o) { if (!first) sb.Append(','); first = false; Write(sb, v); }
                sb.Append(']');
            }
            else sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
