/*
 * Checks the texts of the StringTable resource class against every C# file the project compiles.
 * BuiltSources finds those files, starting from the folder Src locates and applying the project's
 * Compile Include and Remove globs. A regex picks out each parameterless StringTable call, and
 * Text invokes the member by reflection to load its text. Arguments splits a call's top-level
 * arguments so that string.Format calls can be checked for placeholder counts, and argument
 * exceptions for their parameter-name text. Failures are gathered and reported together in one
 * assert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>
    /// The texts of App.Resources.StringTable against their callers in the built sources of src/.
    /// </summary>
    public class StringTableTests
    {
        /// <summary>
        /// Allows an optional global:: and namespace prefix and an @-escaped name, captures the
        /// member name, and matches only calls with empty parentheses.
        /// </summary>
        private const string Member = @"(?:global::)?(?:App\.Resources\.)?StringTable\.@?(\w+)\(\)";

        /// <summary>
        /// Passing true makes a missing type throw here rather than return null.
        /// </summary>
        private static readonly Type Table = Assembly.Load("GalneVio").GetType("App.Resources.StringTable", true);

        /// <summary>
        /// Public and non-public static members are both searched.
        /// </summary>
        private static string Text(string member) =>
            (string)Table.GetMethod(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);

        [Fact]
        public void EveryCalledTextLoadsAndEveryFormatFitsItsArguments()
        {
            var failures = new List<string>();
            foreach (var (file, code) in BuiltSources())
            {
                foreach (Match call in Regex.Matches(code, Member))
                    if (Text(call.Groups[1].Value) == null) failures.Add(file + ": " + call.Value + " is null");
                foreach (Match call in Regex.Matches(code, @"string\.Format\(\s*" + Member))
                {
                    // The regex allows no space between Format and '(', so adding the length of
                    // "string.Format" lands on the opening parenthesis.
                    List<string> args = Arguments(code, call.Index + "string.Format".Length);
                    // For a format plus a new object[n] array, n is the count; otherwise every
                    // argument after the format counts, so Format(text, a, b) gives 2.
                    Match array = args.Count == 2 ? Regex.Match(args[1], @"^new object\[(\d+)\]") : Match.Empty;
                    int count = array.Success ? int.Parse(array.Groups[1].Value) : args.Count - 1;
                    string text = Text(call.Groups[1].Value);
                    try
                    {
                        // Numeric values formatted with the invariant culture exercise format
                        // specifiers such as {0:F2}, and any index at or above count throws
                        // FormatException.
                        string.Format(CultureInfo.InvariantCulture, text, Enumerable.Range(0, count).Select(i => (object)(i + 0.5)).ToArray());
                        string marked = string.Format(text, Enumerable.Range(0, count).Select(i => (object)("<" + i + ">")).ToArray());
                        // Example: the text "{0}" with count 2 lacks "<1>", so it is reported as
                        // leaving an argument unused.
                        if (Enumerable.Range(0, count).Any(i => !marked.Contains("<" + i + ">")))
                            failures.Add(file + ": " + call.Groups[1].Value + " leaves an argument of " + count + " unused: " + text);
                    }
                    catch (FormatException)
                    {
                        failures.Add(file + ": " + call.Groups[1].Value + " does not take " + count + " argument(s): " + text);
                    }
                }
            }
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        [Fact]
        public void EveryParameterNameTextNamesAParameterOfTheThrowingMethod()
        {
            var failures = new List<string>();
            foreach (var (file, code) in BuiltSources())
            {
                foreach (Match thrown in Regex.Matches(code, @"new (?:System\.)?Argument(Null|OutOfRange)?Exception\("))
                {
                    List<string> args = Arguments(code, thrown.Index + thrown.Length - 1);
                    // ArgumentNullException and ArgumentOutOfRangeException take the parameter
                    // name first, while plain ArgumentException takes it second.
                    string paramArg = thrown.Groups[1].Success ? args.FirstOrDefault() : args.ElementAtOrDefault(1);
                    Match member = Regex.Match(paramArg ?? "", "^" + Member + "$");
                    if (!member.Success) continue;
                    // The last modifier-led declaration with parentheses before the throw is taken
                    // as the enclosing method; excluding ;, {, } and = keeps the match from
                    // running across statements.
                    Match declaration = Regex.Matches(code.Substring(0, thrown.Index), @"\b(?:public|private|protected|internal)\b[^;{}=]*?\(([^)]*)\)")
                        .Cast<Match>().Last();
                    string parameters = declaration.Groups[1].Value;
                    while (Regex.IsMatch(parameters, "<[^<>]*>")) parameters = Regex.Replace(parameters, "<[^<>]*>", "");
                    // Default values are cut at '=', and the last word left is the parameter name.
                    IEnumerable<string> names = parameters.Split(',').Select(p => Regex.Match(p.Split('=')[0], @"(\w+)\s*$").Groups[1].Value);
                    string text = Text(member.Groups[1].Value);
                    if (!names.Contains(text))
                        failures.Add(file + ": " + member.Value + " = \"" + text + "\" is no parameter of (" + declaration.Groups[1].Value + ")");
                }
            }
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        /// <summary>The top-level arguments of the call whose '(' is at <paramref name="open"/>.</summary>
        private static List<string> Arguments(string code, int open)
        {
            var args = new List<string>();
            int depth = 0, from = open + 1;
            // The scan stops when depth falls below zero or when the break ends it.
            for (int i = open; i < code.Length && depth >= 0; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'')
                    for (i++; i < code.Length && code[i] != c; i++) i += code[i] == '\\' ? 1 : 0;
                else if ("([{".IndexOf(c) >= 0) depth++;
                else if (")]}".IndexOf(c) >= 0 && --depth == 0 || c == ',' && depth == 1)
                {
                    args.Add(code.Substring(from, i - from).Trim());
                    from = i + 1;
                    if (depth == 0) break;
                }
            }
            return args;
        }

        /// <summary>The .cs files that src/GalneVio.csproj compiles: all of src/, then its Compile items in order.</summary>
        private static IEnumerable<(string File, string Code)> BuiltSources()
        {
            string src = Src();
            List<string> files = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Select(f => f.Substring(src.Length + 1).Replace('\\', '/')).ToList();
            // Every .cs file under src starts out built, and then each Compile item adds or
            // removes its matches in document order.
            var built = new HashSet<string>(files);
            foreach (XElement item in XDocument.Load(Path.Combine(src, "GalneVio.csproj")).Descendants("Compile"))
            {
                string include = (string)item.Attribute("Include");
                // Include takes precedence over Remove; an item with neither gives an empty
                // pattern, which matches no file.
                List<Regex> globs = (include ?? (string)item.Attribute("Remove") ?? "").Split(';').Select(Glob).ToList();
                foreach (string file in files.Where(f => globs.Any(g => g.IsMatch(f))))
                    if (include != null) built.Add(file); else built.Remove(file);
            }
            return built.OrderBy(f => f).Select(f => (f, File.ReadAllText(Path.Combine(src, f))));
        }

        private static Regex Glob(string pattern) => new Regex("^" + Regex.Escape(pattern.Trim().Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", ".") + "$");

        /// <summary>src/ of the checkout this test was compiled from (the build output may sit elsewhere).</summary>
        private static string Src([CallerFilePath] string here = "")
        {
            // The folder of this source file at compile time is tried first, then the run folder,
            // and each is walked up to its root looking for src/GalneVio.csproj.
            foreach (string start in new[] { Path.GetDirectoryName(here), AppDomain.CurrentDomain.BaseDirectory })
                for (string dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                    if (File.Exists(Path.Combine(dir, "src", "GalneVio.csproj")))
                        return Path.Combine(dir, "src");
            throw new DirectoryNotFoundException("src/GalneVio.csproj");
        }
    }
}
