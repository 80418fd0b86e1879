// Stand-in for Fasm.NET, which no registry here serves and which runs only on Windows:
// it assembles the part of the flat assembler's language that tosfstool writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Binarysharp.Assemblers.Fasm {
    /// <summary>
    /// Only labels, org, db, dq and times are read here, and any other line throws FormatException;
    /// the flat assembler behind Fasm.NET also assembles x86 instructions and dw, dd and its other
    /// directives.
    /// </summary>
    public static class FasmNet {
        public static byte[] Assemble(string[] source, int memorySize, int passLimit) {
            Dictionary<string, long> before = new Dictionary<string, long>();
            for (int pass = 0; pass < passLimit; pass++) {
                Dictionary<string, long> labels = new Dictionary<string, long>();
                List<byte> output = new List<byte>();
                long origin = 0;
                //A label met in this pass has its value from this pass, a later one from the pass before (0 in the first).
                Func<string, long> value = name => labels.TryGetValue(name, out long known) || before.TryGetValue(name, out known) || pass == 0 ? known : throw new InvalidOperationException("Undefined symbol: " + name);
                foreach (string line in source) {
                    Match match = Regex.Match(line.Trim(), @"^(?:([A-Za-z]\w*):|org\s+(.+)|(?:times\s+(.+?)\s+)?d([bq])\s+(.+)|)$");
                    long here = origin + output.Count;
                    if (!match.Success) {
                        throw new FormatException("Cannot assemble: " + line);
                    }
                    else if (match.Groups[1].Success) {
                        labels.Add(match.Groups[1].Value, here);
                    }
                    else if (match.Groups[2].Success) {
                        origin = Evaluate(match.Groups[2].Value, here, value) - output.Count;
                    }
                    else if (match.Groups[4].Success) {
                        bool bytes = match.Groups[4].Value == "b";
                        //Split at the commas outside double quotes.
                        List<string> items = Regex.Matches(match.Groups[5].Value, "(?:\"[^\"]*\"|[^,\"])+|\"").Select(item => item.Value.Trim()).ToList();
                        for (long count = match.Groups[3].Success ? Evaluate(match.Groups[3].Value, here, value) : 1; count > 0; count--) {
                            here = origin + output.Count;
                            foreach (string text in items) {
                                bool quoted = bytes && Regex.IsMatch(text, "^\".*\"$");
                                output.AddRange(quoted ? Encoding.UTF8.GetBytes(text.Substring(1, text.Length - 2)) : BitConverter.GetBytes(Evaluate(text, here, value)).Take(bytes ? 1 : 8));
                            }
                            if (output.Count > memorySize) {
                                throw new OutOfMemoryException("Out of memory.");
                            }
                        }
                    }
                }
                if (pass > 0 && labels.Count == before.Count && !labels.Except(before).Any()) {
                    return output.ToArray();
                }
                before = labels;
            }
            throw new InvalidOperationException("Labels did not settle.");
        }

        //Numbers, labels and $ with + - * / (integer division) and parentheses: level 0 adds, 1 multiplies, 2 reads a term.
        static long Evaluate(string text, long here, Func<string, long> value) {
            List<string> tokens = Regex.Matches(text, @"\w+|\S").Select(match => match.Value).Append(" ").ToList();
            int position = 0;
            long result = Binary(0);
            return position == tokens.Count - 1 ? result : throw new FormatException("Cannot read: " + text);

            long Binary(int level) {
                if (level == 2) {
                    return Term();
                }
                long left = Binary(level + 1);
                for (string op = tokens[position]; (level == 0 ? "+-" : "*/").Contains(op); op = tokens[position]) {
                    position++;
                    long right = Binary(level + 1);
                    left = op == "+" ? left + right : op == "-" ? left - right : op == "*" ? left * right : left / right;
                }
                return left;
            }

            long Term() {
                string token = tokens[position++];
                if (token == "(") {
                    long inner = Binary(0);
                    return tokens[position++] == ")" ? inner : throw new FormatException("Missing ) in: " + text);
                }
                if (token == "$") {
                    return here;
                }
                return char.IsDigit(token[0]) ? long.Parse(token) : char.IsLetter(token[0]) ? value(token) : throw new FormatException("Cannot read: " + text);
            }
        }
    }
}
