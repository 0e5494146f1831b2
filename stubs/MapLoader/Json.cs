// Stand-in for the custom-map plug-in's JSON reader: text to dictionaries, lists, numbers, strings and booleans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MiniJSON
{
    public static class Json
    {
        // Objects become Dictionary<string, object>, arrays List<object>, integers long and other
        // numbers double. Text that is not one whole JSON value gives null.
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                int at = 0;
                object value = Value(json, ref at);
                Space(json, ref at);
                return at == json.Length ? value : null;
            }
            catch (FormatException) { return null; }
        }

        static void Space(string s, ref int at) { while (at < s.Length && char.IsWhiteSpace(s[at])) at++; }

        static char Next(string s, ref int at)
        {
            Space(s, ref at);
            if (at >= s.Length) throw new FormatException("Unexpected end of JSON.");
            return s[at];
        }

        static void Expect(string s, ref int at, char c)
        {
            if (Next(s, ref at) != c) throw new FormatException("Expected '" + c + "'.");
            at++;
        }

        static object Value(string s, ref int at)
        {
            char c = Next(s, ref at);
            if (c == '{')
            {
                at++;
                Dictionary<string, object> map = new Dictionary<string, object>();
                if (Next(s, ref at) == '}') { at++; return map; }
                while (true)
                {
                    if (Next(s, ref at) != '"') throw new FormatException("Expected a key.");
                    string key = Text(s, ref at);
                    Expect(s, ref at, ':');
                    map[key] = Value(s, ref at);
                    if (Next(s, ref at) == ',') { at++; continue; }
                    Expect(s, ref at, '}');
                    return map;
                }
            }
            if (c == '[')
            {
                at++;
                List<object> list = new List<object>();
                if (Next(s, ref at) == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref at));
                    if (Next(s, ref at) == ',') { at++; continue; }
                    Expect(s, ref at, ']');
                    return list;
                }
            }
            if (c == '"') return Text(s, ref at);
            foreach (KeyValuePair<string, object> word in Words)
                if (string.CompareOrdinal(s, at, word.Key, 0, word.Key.Length) == 0) { at += word.Key.Length; return word.Value; }
            int start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            string number = s.Substring(start, at - start);
            if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long whole)) return whole;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            throw new FormatException("Invalid JSON value.");
        }

        static readonly KeyValuePair<string, object>[] Words =
        {
            new KeyValuePair<string, object>("true", true), new KeyValuePair<string, object>("false", false), new KeyValuePair<string, object>("null", null)
        };

        static string Text(string s, ref int at)
        {
            at++;
            StringBuilder text = new StringBuilder();
            while (true)
            {
                if (at >= s.Length) throw new FormatException("Unterminated string.");
                char c = s[at++];
                if (c == '"') return text.ToString();
                if (c != '\\') { text.Append(c); continue; }
                if (at >= s.Length) throw new FormatException("Unterminated string.");
                char e = s[at++];
                switch (e)
                {
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code)) throw new FormatException("Invalid escape.");
                        text.Append((char)code); at += 4; break;
                    default: text.Append(e); break;
                }
            }
        }
    }
}
