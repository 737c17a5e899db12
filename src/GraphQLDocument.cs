/*
 * Parses GraphQL query text into a header string and a tree of GraphQLSelection nodes, and renders
 * that tree back to text. WithChildren copies a node with a new child list, so a subtree can be
 * swapped without changing the parsed tree. Parser is a single forward cursor over the text.
 * Document takes everything before the first top-level brace as the header, then SelectionSet and
 * Selection recurse. Balanced, Directives and SkipString copy or skip text without interpreting
 * it. Parse errors report the cursor position.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    ///	One selection within a selection set: a field with its alias, arguments and directives,
    ///	or an inline fragment.
    /// </summary>
    internal sealed class GraphQLSelection
    {
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Arguments { get; set; }
        public string Directives { get; set; }
        public bool IsInlineFragment { get; set; }
        public string TypeCondition { get; set; }
        public List<GraphQLSelection> Children { get; set; }

        /// <summary>
        /// The name under which the field's result appears in a response: the alias when one is
        /// given.
        /// </summary>
        public string Key => Alias ?? Name;
        /// <summary>
        /// The parser never builds an empty child list, because it refuses "{}", so a non-null
        /// Children always holds selections.
        /// </summary>
        public bool IsLeaf => Children == null;

        /// <summary>
        /// Only the node is copied; the same Arguments and Directives strings are reused, and the
        /// new list is used as passed.
        /// </summary>
        public GraphQLSelection WithChildren(List<GraphQLSelection> children)
            => new GraphQLSelection
            {
                Alias = Alias, Name = Name, Arguments = Arguments,
                Directives = Directives, IsInlineFragment = IsInlineFragment,
                TypeCondition = TypeCondition, Children = children
            };
    }

    /// <summary>
    ///	The query as written, parsed well enough to be rewritten: an operation header and a tree of
    ///	selections. Arguments, directives and strings are skipped over as balanced text rather than
    ///	understood. A query that uses fragment spreads cannot be parsed and says so.
    /// </summary>
    internal sealed class GraphQLDocument
    {
        public GraphQLDocument(string header, List<GraphQLSelection> selections)
        {
            // A null header becomes empty, so Render can test its length.
            Header = header ?? string.Empty;
            Selections = selections;
        }

        public string Header { get; }
        public List<GraphQLSelection> Selections { get; }

        public static GraphQLDocument Parse(string query)
            => new Parser(query ?? string.Empty).Document();

        /// <summary>
        ///	The query again, in the same shape.
        /// </summary>
        public string Render()
        {
            StringBuilder text = new StringBuilder();
            // Output is normalised to single spaces, with no commas, comments or line breaks; for
            // example "query Q{a b{c}}" renders as "query Q { a b { c } }".
            if (Header.Length > 0)
                text.Append(Header).Append(' ');
            AppendSet(text, Selections);
            return text.ToString();
        }

        private static void AppendSet(StringBuilder text, List<GraphQLSelection> set)
        {
            text.Append('{');
            foreach (GraphQLSelection selection in set)
            {
                text.Append(' ');
                Append(text, selection);
            }
            text.Append(" }");
        }

        private static void Append(StringBuilder text, GraphQLSelection selection)
        {
            if (selection.IsInlineFragment)
            {
                text.Append("...");
                if (selection.TypeCondition != null)
                    text.Append(" on ").Append(selection.TypeCondition);
            }
            else
            {
                if (selection.Alias != null)
                    text.Append(selection.Alias).Append(": ");
                // Arguments keep their parentheses as written, so they follow the name directly.
                text.Append(selection.Name).Append(selection.Arguments);
            }

            if (selection.Directives != null)
                text.Append(' ').Append(selection.Directives);

            if (!selection.IsLeaf)
            {
                text.Append(' ');
                AppendSet(text, selection.Children);
            }
        }

        private sealed class Parser
        {
            private readonly string _text;
            private int _position;

            public Parser(string text)
            {
                _text = text;
            }

            public GraphQLDocument Document()
            {
                // Counting parentheses keeps a brace inside the variable definitions, such as an
                // object default value, from ending the header.
                int parentheses = 0;
                while (_position < _text.Length)
                {
                    char c = _text[_position];
                    // Strings and comments are skipped as units, so braces inside them are not
                    // taken as the start of the selection set.
                    if (c == '"')
                    {
                        SkipString();
                        continue;
                    }
                    if (c == '#')
                    {
                        SkipComment();
                        continue;
                    }
                    if (c == '{' && parentheses == 0)
                        break;
                    parentheses += c == '(' ? 1 : c == ')' ? -1 : 0;
                    _position++;
                }

                // For shorthand queries like "{ a }" the header is empty.
                string header = _text.Substring(0, _position).Trim();
                List<GraphQLSelection> selections = SelectionSet();
                SkipIgnored();
                // Only insignificant characters may follow the top selection set, so a second
                // operation or a fragment definition is refused.
                if (_position < _text.Length)
                    throw Error("unexpected text after the operation");
                return new GraphQLDocument(header, selections);
            }

            private List<GraphQLSelection> SelectionSet()
            {
                Expect('{');
                List<GraphQLSelection> selections = new List<GraphQLSelection>();
                while (true)
                {
                    SkipIgnored();
                    if (_position >= _text.Length)
                        throw Error("unterminated selection set");
                    if (_text[_position] == '}')
                    {
                        _position++;
                        // An empty selection set "{}" is refused.
                        if (selections.Count == 0)
                            throw Error("empty selection set");
                        return selections;
                    }
                    selections.Add(Selection());
                }
            }

            private GraphQLSelection Selection()
            {
                if (string.CompareOrdinal(_text, _position, "...", 0, 3) == 0)
                {
                    _position += 3;
                    SkipIgnored();
                    string typeCondition = null;
                    int anchor = _position;
                    // A name after "..." is either "on" before a type condition or the name of a
                    // fragment spread. The cursor is reset so the error points at that name. With
                    // no name, as in "... @include(if: $x) { a }", there is no type condition.
                    if (_position < _text.Length && IsNameStart(_text[_position]))
                    {
                        if (Name() != "on")
                        {
                            _position = anchor;
                            throw Error("fragment spreads are not supported");
                        }
                        SkipIgnored();
                        typeCondition = Name();
                        SkipIgnored();
                    }
                    string fragmentDirectives = Directives();
                    SkipIgnored();
                    return new GraphQLSelection
                    {
                        IsInlineFragment = true, TypeCondition = typeCondition, Directives = fragmentDirectives,
                        Children = SelectionSet()
                    };
                }

                string alias = null;
                string name = Name();
                SkipIgnored();
                // A colon after the first name makes it the alias: "total: count" gives Alias
                // total and Name count.
                if (Peek(':'))
                {
                    _position++;
                    SkipIgnored();
                    alias = name;
                    name = Name();
                    SkipIgnored();
                }

                // The argument list is kept verbatim, parentheses included, not parsed.
                string arguments = Peek('(') ? Balanced() : null;
                SkipIgnored();
                string directives = Directives();
                SkipIgnored();
                return new GraphQLSelection
                {
                    Alias = alias, Name = name, Arguments = arguments, Directives = directives,
                    Children = Peek('{') ? SelectionSet() : null
                };
            }

            /// <summary>
            ///	Directives as written, kept verbatim.
            /// </summary>
            private string Directives()
            {
                // Each directive is copied from its "@" through its name and any argument list, as
                // one span of the source. Directives are joined by single spaces, and null is
                // returned when there are none.
                StringBuilder text = null;
                while (Peek('@'))
                {
                    int start = _position;
                    _position++;
                    Name();
                    int end = _position;
                    SkipIgnored();
                    if (Peek('('))
                    {
                        Balanced();
                        end = _position;
                    }
                    // The separator goes only before the second and later directives.
                    text = text == null ? new StringBuilder() : text.Append(' ');
                    text.Append(_text, start, end - start);
                    SkipIgnored();
                }
                return text != null ? text.ToString() : null;
            }

            /// <summary>
            /// Starts at "(" and returns the text through its matching ")". Only parentheses are
            /// counted, and strings are skipped, so a parenthesis inside a string does not change
            /// the depth.
            /// </summary>
            private string Balanced()
            {
                int anchor = _position;
                int depth = 0;
                while (_position < _text.Length)
                {
                    char c = _text[_position];
                    if (c == '"')
                    {
                        SkipString();
                        continue;
                    }
                    _position++;
                    if (c == '(')
                        depth++;
                    else if (c == ')' && --depth == 0)
                        return _text.Substring(anchor, _position - anchor);
                }
                throw Error("unterminated argument list");
            }

            private string Name()
            {
                int anchor = _position;
                if (_position >= _text.Length || !IsNameStart(_text[_position]))
                    throw Error("a name was expected");
                // The first character must be a letter or underscore; digits are allowed after it.
                while (_position < _text.Length && (IsNameStart(_text[_position]) || char.IsDigit(_text[_position])))
                    _position++;
                return _text.Substring(anchor, _position - anchor);
            }

            private void SkipString()
            {
                // A block string delimited by three quotes ends only at the next three quotes.
                // Ordinary strings end at the next quote that is not escaped.
                bool block = string.CompareOrdinal(_text, _position, "\"\"\"", 0, 3) == 0;
                _position += block ? 3 : 1;
                while (_position < _text.Length)
                {
                    if (block && string.CompareOrdinal(_text, _position, "\"\"\"", 0, 3) == 0)
                    {
                        _position += 3;
                        return;
                    }
                    if (!block && _text[_position] == '\\')
                    {
                        // Stepping over two characters passes the escaped character, so an escaped
                        // quote does not end the string.
                        _position += 2;
                        continue;
                    }
                    if (!block && _text[_position] == '"')
                    {
                        _position++;
                        return;
                    }
                    _position++;
                }
                throw Error("unterminated string");
            }

            private void SkipComment()
            {
                while (_position < _text.Length && _text[_position] != '\n' && _text[_position] != '\r')
                    _position++;
            }

            private void SkipIgnored()
            {
                // Whitespace, commas and a byte order mark are insignificant, as in the GraphQL
                // grammar; comments run to the line end.
                while (_position < _text.Length)
                {
                    char c = _text[_position];
                    if (c == '#')
                        SkipComment();
                    else if (char.IsWhiteSpace(c) || c == ',' || c == '\uFEFF')
                        _position++;
                    else
                        break;
                }
            }

            private void Expect(char expected)
            {
                SkipIgnored();
                if (!Peek(expected))
                    throw Error("'" + expected + "' was expected");
                _position++;
            }

            private bool Peek(char expected)
                => _position < _text.Length && _text[_position] == expected;

            private static bool IsNameStart(char value)
                => value == '_' || (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z');

            /// <summary>
            /// The exception is returned rather than thrown, so callers write "throw Error(...)",
            /// and the message includes the current cursor position.
            /// </summary>
            private ShopifyException Error(string reason)
                => new ShopifyException(string.Format(ShopifyRsrc.GQL_QUERY_PARSE_ERROR, _position, reason));
        }
    }
}
