using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Classification of one column defined by a <see cref="DatabricksShowCreateTableParser"/>
    /// result. Objects are created only by the app-owned DDL parser.
    /// </summary>
    public sealed class DatabricksShowCreateColumnClassification
    {
        internal DatabricksShowCreateColumnClassification(
            string name,
            DatabricksGeneratedColumnKind kind,
            string generationExpression,
            string defaultExpression)
        {
            Name = name;
            Kind = kind;
            GenerationExpression = generationExpression;
            DefaultExpression = defaultExpression;
        }

        public string Name { get; private set; }

        public DatabricksGeneratedColumnKind Kind { get; private set; }

        /// <summary>Generated expression text for a <see cref="DatabricksGeneratedColumnKind.GeneratedExpression"/> kind; otherwise null.</summary>
        public string GenerationExpression { get; private set; }

        /// <summary>
        /// `DEFAULT expression` text when such a clause was present, otherwise null.
        /// For identity or generated columns, this is the verified expression from that
        /// authoritative clause, isolated independently of any other column constraint.
        /// DESCRIBE TABLE can also return `default=null` and `CURRENT_DEFAULT=null`
        /// as a literal `null`; SHOW CREATE TABLE has no default clause for those columns.
        /// </summary>
        public string DefaultExpression { get; private set; }

        public bool HasDefault
        {
            get { return DefaultExpression != null; }
        }

        public bool IsGeneratedExpression
        {
            get { return Kind == DatabricksGeneratedColumnKind.GeneratedExpression; }
        }

        /// <summary>Alias for <see cref="IsGeneratedExpression"/> (driver-contract vocabulary).</summary>
        public bool IsGenerated
        {
            get { return IsGeneratedExpression; }
        }

        public bool IsIdentity
        {
            get
            {
                return Kind == DatabricksGeneratedColumnKind.IdentityAlways
                    || Kind == DatabricksGeneratedColumnKind.IdentityByDefault;
            }
        }

        /// <summary>ALWAYS or BY DEFAULT for identity columns; otherwise null.</summary>
        public string IdentityGeneration
        {
            get
            {
                if (Kind == DatabricksGeneratedColumnKind.IdentityAlways)
                {
                    return "ALWAYS";
                }
                if (Kind == DatabricksGeneratedColumnKind.IdentityByDefault)
                {
                    return "BY DEFAULT";
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Data-only result of attempting to classify a table's SHOW CREATE TABLE DDL.
    /// Carries no SDK type; built solely by
    /// <see cref="DatabricksShowCreateTableParser"/> so no mapping/value/write
    /// layer can forge "Success" over an unclassified table (design §8.2 T6).
    /// </summary>
    public sealed class DatabricksShowCreateTableParseResult
    {
        internal DatabricksShowCreateTableParseResult(
            DatabricksShowCreateTableParseStatus status,
            string message,
            IDictionary<string, DatabricksShowCreateColumnClassification> columns)
        {
            Status = status;
            Message = message;
            // The input is copied into a case-insensitive dictionary; for keys that differ only in
            // case, the last one wins.
            var copy = new Dictionary<string, DatabricksShowCreateColumnClassification>(
                StringComparer.OrdinalIgnoreCase);
            if (columns != null)
            {
                foreach (var pair in columns)
                {
                    copy[pair.Key] = pair.Value;
                }
            }
            Columns = new ReadOnlyDictionary<string, DatabricksShowCreateColumnClassification>(copy);
        }

        public DatabricksShowCreateTableParseStatus Status { get; private set; }

        /// <summary>Safe presenter text; null when <see cref="IsSuccess"/> is true.</summary>
        public string Message { get; private set; }

        /// <summary>Column classifications by parser name; empty when not successful.</summary>
        public IReadOnlyDictionary<string, DatabricksShowCreateColumnClassification> Columns { get; private set; }

        /// <summary>True only for a fully-classified table built by the app-owned parser.</summary>
        public bool IsSuccess
        {
            get { return Status == DatabricksShowCreateTableParseStatus.Success; }
        }

        /// <summary>
        /// Name lookup. The DDL is unquoted/lower-case, and the host sends
        /// lower-case target names, so the comparison is ordinal case-insensitive.
        /// </summary>
        public bool TryGetColumn(
            string columnName,
            out DatabricksShowCreateColumnClassification classification)
        {
            classification = null;
            // Blank names return false without a lookup, and the out value is then null.
            return !string.IsNullOrWhiteSpace(columnName) && Columns.TryGetValue(columnName, out classification);
        }
    }

    /// <summary>
    /// Strict, tokenizer-based reader for Databricks' SHOW CREATE TABLE output. It
    /// classifies every column of the CREATE TABLE column list as IDENTITY, GENERATED
    /// ALWAYS AS or plain, and keeps any DEFAULT expression text. It never throws:
    /// unreadable DDL yields a non-success result whose message echoes no DDL text
    /// other than a column name.
    /// </summary>
    internal static class DatabricksShowCreateTableParser
    {
        // Skipped whitespace and comments, `quoted` identifiers (`` escapes a backtick), raw and
        // backslash-escaped string literals, words and single symbols. A quote, backtick or "/*"
        // that reaches the open group was never closed.
        private static readonly Regex TokenPattern = new Regex(
            @"(?<skip>\s+|--[^\n]*|/\*.*?\*/)|(?<name>`(?:[^`]|``)*`)"
            + @"|(?<literal>[rR](?:'[^']*'|""[^""]*"")|'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*"")"
            + @"|(?<word>\w+)|(?<open>/\*|['""`])|.",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        // Words that open a column clause (NOT counts only as NOT NULL).
        private static readonly string[] ClauseKeywords =
        {
            "NOT", "DEFAULT", "GENERATED", "COMMENT", "COLLATE", "CONSTRAINT", "PRIMARY", "FOREIGN", "REFERENCES", "MASK"
        };

        private enum TokenKind
        {
            Word,
            Name,
            Literal,
            Symbol
        }

        private struct Token
        {
            public TokenKind Kind;
            public string Text;
            public int Start;
            public int End;
        }

        // Carries a failure status back to Parse; it never escapes this class.
        private sealed class ParseFailure : Exception
        {
            public ParseFailure(DatabricksShowCreateTableParseStatus status, string message)
                : base(message)
            {
                Status = status;
            }

            public DatabricksShowCreateTableParseStatus Status { get; private set; }
        }

        /// <summary>
        /// Parses SHOW CREATE TABLE output; only a Success result carries columns.
        /// </summary>
        public static DatabricksShowCreateTableParseResult Parse(string ddl)
        {
            if (string.IsNullOrWhiteSpace(ddl))
            {
                return new DatabricksShowCreateTableParseResult(
                    DatabricksShowCreateTableParseStatus.EmptyInput, "SHOW CREATE TABLE returned no DDL text.", null);
            }
            try
            {
                ParseFailure tokenError;
                var tokens = Tokenize(ddl, out tokenError);
                var open = ReadHeader(tokens, tokenError);
                return new DatabricksShowCreateTableParseResult(
                    DatabricksShowCreateTableParseStatus.Success, null, ReadColumnList(ddl, tokens, open));
            }
            catch (ParseFailure failure)
            {
                return new DatabricksShowCreateTableParseResult(failure.Status, failure.Message, null);
            }
        }

        // Reads CREATE [OR REPLACE] [EXTERNAL|STREAMING] TABLE [IF NOT EXISTS] a.b.c and returns
        // the index of the "(" that opens the column list.
        private static int ReadHeader(List<Token> tokens, ParseFailure tokenError)
        {
            var notCreateTable = new ParseFailure(DatabricksShowCreateTableParseStatus.NotCreateTableStatement,
                "The SHOW CREATE TABLE output is not a CREATE TABLE statement.");
            var i = IsWord(tokens, 0, "CREATE") ? 1 : throw notCreateTable;
            i += IsWord(tokens, i, "OR") && IsWord(tokens, i + 1, "REPLACE") ? 2 : 0;
            i += IsWord(tokens, i, "EXTERNAL") || IsWord(tokens, i, "STREAMING") ? 1 : 0;
            i = IsWord(tokens, i, "TABLE") ? i + 1 : throw notCreateTable;
            // Unterminated text and unbalanced parentheses are reported only once the text is a CREATE TABLE.
            if (tokenError != null)
            {
                throw tokenError;
            }
            i += IsWord(tokens, i, "IF") && IsWord(tokens, i + 1, "NOT") && IsWord(tokens, i + 2, "EXISTS") ? 3 : 0;
            while (IsName(tokens, i) && IsSymbol(tokens, i + 1, '.'))
            {
                i += 2;
            }
            i = IsName(tokens, i) ? i + 1 : throw notCreateTable;
            return IsSymbol(tokens, i, '(') ? i : throw new ParseFailure(
                DatabricksShowCreateTableParseStatus.ColumnListNotFound, "The SHOW CREATE TABLE output has no column list.");
        }

        private static Dictionary<string, DatabricksShowCreateColumnClassification> ReadColumnList(
            string ddl, List<Token> tokens, int open)
        {
            var columns = new Dictionary<string, DatabricksShowCreateColumnClassification>(StringComparer.OrdinalIgnoreCase);
            var end = SkipGroup(tokens, open) - 1;
            // Each pass reads one entry; i++ steps over the comma that ended the previous one.
            for (var i = open + 1; ; i++)
            {
                if (i >= end || IsSymbol(tokens, i, ','))
                {
                    throw new ParseFailure(DatabricksShowCreateTableParseStatus.MalformedColumnList,
                        "The SHOW CREATE TABLE column list has an empty entry.");
                }
                var constraint = IsWord(tokens, i, "CONSTRAINT") && IsName(tokens, i + 1) ? i + 2 : i;
                if ((IsWord(tokens, constraint, "PRIMARY") || IsWord(tokens, constraint, "FOREIGN")) && IsWord(tokens, constraint + 1, "KEY")
                    || (IsWord(tokens, constraint, "CHECK") || IsWord(tokens, constraint, "UNIQUE")) && IsSymbol(tokens, constraint + 1, '('))
                {
                    // A table constraint is not a column.
                    i = SkipExpression(tokens, i, end, false);
                }
                else
                {
                    var column = ReadColumn(ddl, tokens, ref i, end);
                    if (columns.ContainsKey(column.Name))
                    {
                        throw new ParseFailure(DatabricksShowCreateTableParseStatus.AmbiguousColumnDefinition,
                            "Column " + column.Name + " is defined more than once.");
                    }
                    columns.Add(column.Name, column);
                }
                if (i >= end)
                {
                    return columns.Count > 0 ? columns : throw new ParseFailure(
                        DatabricksShowCreateTableParseStatus.MalformedColumnList, "The SHOW CREATE TABLE column list defines no columns.");
                }
            }
        }

        // Reads "name type [clauses]" up to the next top-level comma or the end of the list.
        private static DatabricksShowCreateColumnClassification ReadColumn(
            string ddl, List<Token> tokens, ref int i, int end)
        {
            var name = IsName(tokens, i) ? tokens[i++].Text : throw new ParseFailure(
                DatabricksShowCreateTableParseStatus.MalformedColumnDefinition, "A SHOW CREATE TABLE column definition has no column name.");
            ParseFailure Malformed() => new ParseFailure(DatabricksShowCreateTableParseStatus.MalformedColumnDefinition,
                "Column " + name + " has a definition that could not be read.");

            // The type is one word (several only for INTERVAL) with (...) and <...> groups; anything,
            // commas included, goes inside STRUCT<...>, ARRAY<...> and MAP<...>.
            var typeStart = i;
            var angles = 0;
            if (i >= end || tokens[i].Kind != TokenKind.Word || IsClauseStart(tokens, i, end))
            {
                throw Malformed();
            }
            while (i < end && (angles > 0 || !IsSymbol(tokens, i, ',') && !IsClauseStart(tokens, i, end)))
            {
                if (angles == 0 && i > typeStart && !IsSymbol(tokens, i, '(') && !IsSymbol(tokens, i, '<')
                    && !(tokens[i].Kind == TokenKind.Word && IsWord(tokens, typeStart, "INTERVAL")))
                {
                    throw Malformed();
                }
                angles += IsSymbol(tokens, i, '<') ? 1 : IsSymbol(tokens, i, '>') ? -1 : 0;
                i = IsSymbol(tokens, i, '(') ? SkipGroup(tokens, i) : i + 1;
            }
            if (angles != 0)
            {
                throw Malformed();
            }

            var kind = DatabricksGeneratedColumnKind.None;
            string generation = null;
            string defaultExpression = null;
            var seen = new HashSet<string>();
            while (i < end && !IsSymbol(tokens, i, ','))
            {
                var keyword = IsClauseStart(tokens, i, end) ? tokens[i++].Text.ToUpperInvariant() : throw Malformed();
                if ((keyword == "DEFAULT" || keyword == "GENERATED" || keyword == "COMMENT") && !seen.Add(keyword))
                {
                    throw new ParseFailure(DatabricksShowCreateTableParseStatus.AmbiguousColumnDefinition,
                        "Column " + name + " has more than one " + keyword + " clause.");
                }
                var first = i;
                if (keyword == "NOT" || keyword == "COLLATE")
                {
                    // NOT NULL (IsClauseStart saw the NULL) or COLLATE collation_name.
                    i = IsName(tokens, i) ? i + 1 : throw Malformed();
                }
                else if (keyword == "DEFAULT")
                {
                    i = SkipExpression(tokens, i, end, true);
                    defaultExpression = i > first ? Slice(ddl, tokens[first], tokens[i - 1]) : throw Malformed();
                }
                else if (keyword == "GENERATED" && IsWord(tokens, i, "ALWAYS") && IsWord(tokens, i + 1, "AS") && IsSymbol(tokens, i + 2, '('))
                {
                    // GENERATED ALWAYS AS (expression): keep the text inside the parentheses.
                    i = SkipGroup(tokens, i + 2);
                    kind = DatabricksGeneratedColumnKind.GeneratedExpression;
                    generation = i - first > 4 ? Slice(ddl, tokens[first + 3], tokens[i - 2]) : throw Malformed();
                }
                else if (keyword == "GENERATED")
                {
                    // GENERATED { ALWAYS | BY DEFAULT } AS IDENTITY [ ( START WITH ... INCREMENT BY ... ) ]
                    var always = IsWord(tokens, i, "ALWAYS");
                    i += always ? 1 : IsWord(tokens, i, "BY") && IsWord(tokens, i + 1, "DEFAULT") ? 2 : throw Malformed();
                    i = IsWord(tokens, i, "AS") && IsWord(tokens, i + 1, "IDENTITY") ? i + 2 : throw Malformed();
                    i = IsSymbol(tokens, i, '(') ? SkipGroup(tokens, i) : i;
                    kind = always ? DatabricksGeneratedColumnKind.IdentityAlways : DatabricksGeneratedColumnKind.IdentityByDefault;
                }
                else if (keyword == "COMMENT")
                {
                    // Adjacent literals ('a' 'b') concatenate in Databricks SQL.
                    while (i < end && tokens[i].Kind == TokenKind.Literal)
                    {
                        i++;
                    }
                    i = i > first ? i : throw Malformed();
                }
                else
                {
                    // Column constraints and MASK clauses carry no classification.
                    i = SkipExpression(tokens, i, end, true);
                }
            }
            return new DatabricksShowCreateColumnClassification(name, kind, generation, defaultExpression);
        }

        // True for a clause keyword, except NOT without NULL, IS NOT NULL inside an expression,
        // and a mask(...) function call.
        private static bool IsClauseStart(List<Token> tokens, int i, int end)
        {
            return i < end && ClauseKeywords.Any(keyword => IsWord(tokens, i, keyword))
                && (!IsWord(tokens, i, "NOT") || i + 1 < end && IsWord(tokens, i + 1, "NULL") && !IsWord(tokens, i - 1, "IS"))
                && !(IsWord(tokens, i, "MASK") && IsSymbol(tokens, i + 1, '('));
        }

        // Skips to the next top-level comma, the end of the list or, optionally, the next clause.
        private static int SkipExpression(List<Token> tokens, int i, int end, bool stopAtClause)
        {
            while (i < end && !IsSymbol(tokens, i, ',') && !(stopAtClause && IsClauseStart(tokens, i, end)))
            {
                i = IsSymbol(tokens, i, '(') ? SkipGroup(tokens, i) : i + 1;
            }
            return i;
        }

        // Returns the index after the ")" matching the "(" at i; Tokenize has checked the balance.
        private static int SkipGroup(List<Token> tokens, int i)
        {
            var depth = 0;
            do
            {
                depth += IsSymbol(tokens, i, '(') ? 1 : IsSymbol(tokens, i, ')') ? -1 : 0;
                i++;
            }
            while (depth > 0);
            return i;
        }

        private static string Slice(string ddl, Token first, Token last)
        {
            return ddl.Substring(first.Start, last.End - first.Start).Trim();
        }

        private static bool IsWord(List<Token> tokens, int i, string word)
        {
            return i >= 0 && i < tokens.Count && tokens[i].Kind == TokenKind.Word
                && string.Equals(tokens[i].Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsName(List<Token> tokens, int i)
        {
            return i >= 0 && i < tokens.Count && (tokens[i].Kind == TokenKind.Word || tokens[i].Kind == TokenKind.Name);
        }

        private static bool IsSymbol(List<Token> tokens, int i, char symbol)
        {
            return i >= 0 && i < tokens.Count && tokens[i].Kind == TokenKind.Symbol && tokens[i].Text[0] == symbol;
        }

        // Splits the DDL into tokens, stopping at the first unterminated literal, identifier or
        // comment or unmatched ")"; that problem, or an unclosed "(", comes back through error.
        private static List<Token> Tokenize(string ddl, out ParseFailure error)
        {
            var tokens = new List<Token>();
            var depth = 0;
            string problem = null;
            for (var match = TokenPattern.Match(ddl); match.Success && problem == null; match = match.NextMatch())
            {
                var kind = match.Groups["word"].Success ? TokenKind.Word
                    : match.Groups["name"].Success ? TokenKind.Name
                    : match.Groups["literal"].Success ? TokenKind.Literal
                    : TokenKind.Symbol;
                depth += match.Value == "(" ? 1 : match.Value == ")" ? -1 : 0;
                if (match.Groups["open"].Success || depth < 0)
                {
                    problem = depth < 0 ? "unbalanced parentheses" : "an unterminated quoted identifier, string or comment";
                }
                else if (!match.Groups["skip"].Success)
                {
                    // A quoted name keeps only its content, with `` unescaped.
                    var text = kind == TokenKind.Name ? match.Value.Substring(1, match.Length - 2).Replace("``", "`") : match.Value;
                    tokens.Add(new Token { Kind = kind, Text = text, Start = match.Index, End = match.Index + match.Length });
                }
            }
            problem = problem ?? (depth != 0 ? "unbalanced parentheses" : null);
            error = problem == null ? null : new ParseFailure(
                DatabricksShowCreateTableParseStatus.MalformedColumnList, "The SHOW CREATE TABLE output has " + problem + ".");
            return tokens;
        }
    }
}
