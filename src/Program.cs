/*
 * Reads commands from the console and runs them until "quit" or end of input, then terminates the
 * loader. Each line is split on white space. "?" polls one data key and prints its value. Any
 * other first word names an operation, and the remaining words are converted to typed values by
 * Parse. If every remaining word has the form name=value, they are passed as a single dictionary
 * argument; otherwise they are passed in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.OperationCenter;
using Virgo_DRT.Instances;

namespace Virgo_DRT
{
    /// <summary>
    /// The host: starts the RT, then takes typed commands from standard input.
    /// "NAME arg ..." runs operation NAME; "? KEY" prints the value KEY; "quit" or end of input stops the RT.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Relative paths used during loading then resolve against the program's folder, not
            // against wherever the console was started.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            ToolLoader loader = new ToolLoader();
            loader.Initialize();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator array splits on any white space, and empty entries are dropped,
                // so extra spaces and blank lines are harmless.
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;

                if (words[0] == "?")
                {
                    if (words.Length != 2)
                    {
                        Console.WriteLine("usage: ? KEY");
                        continue;
                    }
                    object value = DATA.Poll(words[1]);
                    Console.WriteLine(value == null ? $"{words[1]}: no value" : Show(value));
                    continue;
                }

                string[] argWords = words.Skip(1).ToArray();
                object[] opArgs;
                // The named form needs an '=' after at least one character in every word. For
                // example, "a=1 b=x" gives one dictionary {a: 1, b: "x"}, while "a=1 2" falls back
                // to the two arguments "a=1" and 2.
                if (argWords.Length > 0 && argWords.All(w => w.IndexOf('=') > 0))
                {
                    // Duplicate names are reported here, because ToDictionary would throw on them.
                    if (argWords.Select(w => w.Substring(0, w.IndexOf('='))).Distinct().Count() < argWords.Length)
                    {
                        Console.WriteLine($"{words[0]}: failed, an argument name is given twice");
                        continue;
                    }
                    opArgs = new object[] { argWords.ToDictionary(w => w.Substring(0, w.IndexOf('=')), w => Parse(w.Substring(w.IndexOf('=') + 1))) };
                }
                else
                    opArgs = argWords.Select(Parse).ToArray();

                // A reason is printed after "failed" only when the operation returned a non-empty
                // one.
                if (OP.DoOperation(words[0], out string reason, 0, opArgs))
                    Console.WriteLine($"{words[0]}: ok");
                else
                    Console.WriteLine($"{words[0]}: failed{(string.IsNullOrEmpty(reason) ? "" : ", " + reason)}");
            }

            loader.Terminate();
        }

        /// <summary>int, else double, else bool, else the text; a text with commas is a string[].</summary>
        static object Parse(string word)
        {
            // The order decides the type. "5" becomes an int, "5.0" a double, and "true" or
            // "False" a bool. "1,5" fails both numeric parses, because these styles allow no
            // thousands separator, and becomes the array {"1", "5"}.
            if (int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return i;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (bool.TryParse(word, out bool b))
                return b;
            if (word.Contains(','))
                return word.Split(',');
            return word;
        }

        static string Show(object value)
        {
            // Collections other than strings print as their items in brackets; for example, the
            // array {"a", "b"} shows as "[a, b]".
            if (value is IEnumerable items && !(value is string))
                return "[" + string.Join(", ", items.Cast<object>()) + "]";
            // The invariant culture writes numbers with a '.' decimal point, the same form Parse
            // reads.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
