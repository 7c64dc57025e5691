/*
 * Parses KeyValues text into a tree of Nodes. Parse starts Block at the top level, and Block reads
 * key/value pairs through Token. A value that is an opening brace makes Block recurse into a
 * nested block, which lasts until its closing brace. All three methods move the same index i
 * forward through the text. For example, "AppState" { "installdir" "Game" } gives a root holding
 * AppState, and that Node holds installdir = "Game".
 */
using System.Collections;
using System.Text;

namespace Titanfall2VR.Core.Edit;

/// <summary>Valve's KeyValues text (libraryfolders.vdf, appmanifest_*.acf): quoted or bare words,
/// escapes, // comments and nested blocks. Keys are matched without case.</summary>
internal static class Vdf
{
    /// <summary>A block: its keys in order, each with a string or a Node.</summary>
    internal sealed class Node : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Every pair is kept in text order, duplicates included, but lookups see only the first
        /// pair whose key matches.
        /// </summary>
        internal readonly List<KeyValuePair<string, object>> Items = new();

        /// <summary>
        /// A missing key gives the default pair, whose Value is null, so Child and Str return null
        /// instead of throwing.
        /// </summary>
        private object? Get(string key) => Items.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        public Node? Child(string name) => Get(name) as Node;
        public string? Str(string key) => Get(key) as string;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The root block of the text; FormatException when it is malformed.</summary>
    public static Node Parse(string text)
    {
        int i = 0;
        var root = Block(text, ref i, topLevel: true);
        return root;
    }

    private static Node Block(string s, ref int i, bool topLevel)
    {
        var node = new Node();
        while (true)
        {
            string? key = Token(s, ref i, out bool open, out bool close);
            // A closing brace ends a nested block; the top level has no block to close, so there
            // it is an error.
            if (close)
            {
                if (topLevel) throw new FormatException("an unexpected } at " + i);
                return node;
            }
            // At the end of the text (null with no brace), only the top level may stop; a brace
            // with no key before it is rejected.
            if (key == null)
            {
                if (open) throw new FormatException("a block without a name at " + i);
                if (!topLevel) throw new FormatException("a block is not closed");
                return node;
            }
            string? value = Token(s, ref i, out open, out close);
            if (open) node.Items.Add(new(key, Block(s, ref i, topLevel: false)));
            else if (value != null) node.Items.Add(new(key, value));
            else throw new FormatException("'" + key + "' has no value");
        }
    }

    /// <summary>The next word, or null with open/close set for a brace, or null at the end.</summary>
    private static string? Token(string s, ref int i, out bool open, out bool close)
    {
        open = close = false;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            // A comment runs to the end of its line, and the loop then keeps skipping whitespace
            // and further comments.
            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; continue; }
            break;
        }
        if (i >= s.Length) return null;
        char c = s[i];
        if (c == '{') { i++; open = true; return null; }
        if (c == '}') { i++; close = true; return null; }
        // A bare word stops at whitespace, a brace or a quote, so name{ splits into the word name
        // and an opening brace.
        var sb = new StringBuilder();
        if (c == '"')
        {
            for (i++; ; i++)
            {
                if (i >= s.Length) throw new FormatException("a quoted word is not closed");
                char d = s[i];
                if (d == '"') { i++; return sb.ToString(); }
                // n and t become newline and tab, and any other escaped character is kept as
                // itself, so \" gives a quote. A backslash as the very last character is appended,
                // and then the missing quote throws.
                if (d == '\\' && i + 1 < s.Length)
                {
                    char e = s[++i];
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', _ => e });
                }
                else sb.Append(d);
            }
        }
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}' && s[i] != '"') sb.Append(s[i++]);
        return sb.ToString();
    }
}
