/*
 * Works out what a DB tracker reports for one statement. The constructor trims the text and judges
 * its length. It then builds the shown text, replacing literals with ReplaceLiterals when asked
 * and cutting the result to the limit. Last it finds operation and table from the trimmed
 * original. A stored procedure's name is the whole text. Any other statement goes through
 * Tokenize, which drops comments and string literals so words inside them never look like
 * keywords, and then Parse. Parse picks the operation from the first word and finds the table with
 * NameAfter and NameAt, which clean it through CleanName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using DotNetAgent.BasicTypes.Trackers.db;

namespace DotNetAgent.Trackers.db
{
    /// <summary>
    /// What a DB tracker knows of one SQL statement: the operation (select, insert, update,
    /// delete, exec, create...) and the table it works on, read from the statement text, and the
    /// text itself, with its literals replaced by '?' when the statement is to be parameterised.
    /// Operation and table are lower case. A statement whose operation or table cannot be read is
    /// not normal; one longer than MaxQueryLength is cut to that length and is not normal either.
    /// </summary>
    public class QueryInfo : IQueryInfo
    {
        /// <summary>
        /// Applied twice: IsLengthNormal is judged on the trimmed statement before literal
        /// replacement, but Sql is cut after it, so a 4100-character statement that replacement
        /// shrinks to 3900 keeps all of Sql yet is still not normal.
        /// </summary>
        public const int MaxQueryLength = 4000;

        /// <summary>
        /// Null sql or database become empty; Operation and Table start empty and stay so when
        /// nothing is found, which later makes IsQueryNormal false.
        /// </summary>
        public QueryInfo(string sql, string database, CommandType commandType, bool parameterise)
        {
            Database = database ?? string.Empty;
            IsExternal = true;
            // -1 stands until SetRecordsAffected gives a count.
            RecordsAffected = -1;
            Table = string.Empty;
            Operation = string.Empty;

            // Parsing below reads this trimmed original rather than the replaced text; Tokenize
            // skips literals on its own.
            string text = (sql ?? string.Empty).Trim();
            IsLengthNormal = text.Length <= MaxQueryLength;
            string shown = parameterise ? ReplaceLiterals(text) : text;
            Sql = shown.Length > MaxQueryLength ? shown.Substring(0, MaxQueryLength) : shown;

            // For a stored procedure the whole text is the name, e.g. "[dbo].[GetUser]" gives
            // table "dbo.getuser" after CleanName drops the brackets and lower-cases it.
            if (commandType == CommandType.StoredProcedure)
            {
                Operation = "exec";
                Table = CleanName(text);
            }
            else
            {
                Parse(Tokenize(text));
            }
            // E.g. "SELECT 1" gets operation "select" but no FROM, so Table is empty and the
            // statement is not normal.
            IsQueryNormal = IsLengthNormal && Operation.Length > 0 && Table.Length > 0;
        }

        public string Database { get; private set; }

        public string Sql { get; private set; }

        public string Table { get; private set; }

        public string Operation { get; private set; }

        public bool IsQueryNormal { get; private set; }

        public bool IsLengthNormal { get; private set; }

        public int RecordsAffected { get; private set; }

        public bool IsExternal { get; set; }

        public void SetRecordsAffected(int count)
        {
            RecordsAffected = count;
        }

        public override string ToString()
        {
            // E.g. "select/users"; either side may be empty.
            return Operation + "/" + Table;
        }

        /// <summary>
        /// Reads operation and table from the statement's words. Parentheses are tokens of their
        /// own so that a FROM inside a sub-query is not taken for the statement's own.
        /// </summary>
        private void Parse(List<string> tokens)
        {
            // Leading parentheses are skipped so "(SELECT ...)" reads as a select; with no tokens
            // or only parentheses the operation stays empty.
            int start = 0;
            while (start < tokens.Count && tokens[start] == "(")
                start++;
            if (start >= tokens.Count)
                return;

            // Lower-casing makes keyword matching case-insensitive; parenthesis tokens have no
            // case.
            string op = tokens[start].ToLowerInvariant();
            if (op == "with")
            {
                // A common table expression: the statement proper is the first DML word outside
                // the WITH's parentheses.
                int depth = 0;
                // E.g. "WITH t AS (SELECT a FROM x) SELECT * FROM t": the inner SELECT sits at
                // depth 1 and is passed over, the outer one becomes the start, and the table found
                // after it is "t".
                for (int i = start + 1; i < tokens.Count; i++)
                {
                    string t = tokens[i].ToLowerInvariant();
                    if (t == "(") depth++;
                    else if (t == ")") depth--;
                    else if (depth == 0 && (t == "select" || t == "insert" || t == "update" || t == "delete" || t == "merge"))
                    {
                        start = i;
                        op = t;
                        break;
                    }
                }
                // No DML word at the outer level, so operation and table stay empty.
                if (op == "with")
                    return;
            }

            switch (op)
            {
                case "select":
                    Operation = op;
                    // Searching starts after the SELECT word itself, and only a FROM at the
                    // statement's own level counts.
                    Table = NameAfter(tokens, start + 1, "from");
                    break;
                case "delete":
                    Operation = op;
                    Table = NameAfter(tokens, start + 1, "from");
                    // Handles "DELETE users WHERE ..." with no FROM: the word after DELETE is
                    // taken.
                    if (Table.Length == 0)
                        Table = NameAt(tokens, start + 1);
                    break;
                case "insert":
                case "merge":
                    Operation = op;
                    // NameAt returns a cleaned, lower-case name, so the compare with "into"
                    // matches "INTO" too.
                    Table = NameAt(tokens, start + 1) == "into" ? NameAt(tokens, start + 2) : NameAt(tokens, start + 1);
                    break;
                case "update":
                    Operation = op;
                    Table = NameAt(tokens, start + 1);
                    break;
                case "exec":
                case "execute":
                case "call":
                    Operation = "exec";
                    Table = NameAt(tokens, start + 1);
                    // "EXEC @rc = dbo.proc" tokenises as EXEC, @rc, =, dbo.proc; the return
                    // variable is passed over and the table is "dbo.proc".
                    if (tokens.Count > start + 2 && tokens[start + 2] == "=")
                        Table = NameAt(tokens, start + 3);
                    break;
                case "create":
                case "drop":
                case "alter":
                case "truncate":
                    Operation = op;
                    // start + 2 passes the object kind word (TABLE, VIEW...); then qualifier words
                    // are skipped, e.g. "DROP TABLE IF EXISTS dbo.t" goes past IF and EXISTS and
                    // takes "dbo.t".
                    int nameIndex = start + 2;
                    while (nameIndex < tokens.Count && IsDdlWord(tokens[nameIndex].ToLowerInvariant()))
                        nameIndex++;
                    Table = NameAt(tokens, nameIndex);
                    break;
                default:
                    // Other statements, such as "SET NOCOUNT ON", keep their first word as
                    // operation when it starts with a letter, but the table stays empty, so they
                    // are not normal.
                    Operation = op.Length > 0 && char.IsLetter(op[0]) ? op : string.Empty;
                    break;
            }
        }

        private static bool IsDdlWord(string word)
        {
            return word == "if" || word == "not" || word == "exists" || word == "table" || word == "unique" || word == "clustered" || word == "nonclustered";
        }

        /// <summary>
        /// Name following the first <paramref name="keyword"/> at the statement's own level.
        /// </summary>
        private static string NameAfter(List<string> tokens, int from, string keyword)
        {
            // A ")" that drops below the starting level ends the search, so the keyword is never
            // taken from past the end of an enclosing group; not found gives empty.
            int depth = 0;
            for (int i = from; i < tokens.Count; i++)
            {
                string t = tokens[i];
                if (t == "(") depth++;
                else if (t == ")") { if (--depth < 0) break; }
                else if (depth == 0 && string.Equals(t, keyword, StringComparison.OrdinalIgnoreCase))
                    return NameAt(tokens, i + 1);
            }
            return string.Empty;
        }

        private static string NameAt(List<string> tokens, int index)
        {
            // E.g. "SELECT * FROM (SELECT ...)" finds FROM but then a "(", so a derived table
            // yields an empty name.
            if (index >= tokens.Count || tokens[index] == "(" || tokens[index] == ")")
                return string.Empty;
            return CleanName(tokens[index]);
        }

        /// <summary>
        /// Drops identifier quotes ([x], "x", `x`) and a trailing ';', lower case.
        /// </summary>
        private static string CleanName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                // Quote characters are removed wherever they appear, not only at the ends; dots of
                // schema-qualified names stay.
                if (c == '[' || c == ']' || c == '"' || c == '`' || c == ';')
                    continue;
                sb.Append(c);
            }
            return sb.ToString().Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Splits on white space, commas, ';' and '=' and makes parentheses separate tokens.
        /// Quoted identifiers stay whole; string literals and comments are skipped.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // A line comment runs to the newline, which is left for the next pass to act as a
                // separator.
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    Flush(tokens, current);
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    Flush(tokens, current);
                    // An unclosed block comment swallows the rest of the text.
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                    continue;
                }
                // String literals are dropped entirely and end the current token, so their words
                // never reach Parse.
                if (c == '\'')
                {
                    Flush(tokens, current);
                    i = SkipQuoted(text, i, '\'');
                    continue;
                }
                if (c == '[' || c == '"' || c == '`')
                {
                    int end = SkipQuoted(text, i, c == '[' ? ']' : c);
                    // The quoted identifier is appended with its quotes, so "[order details]"
                    // stays one token despite the space; CleanName removes the quotes later.
                    current.Append(text, i, end - i);
                    i = end;
                    continue;
                }
                if (char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '=')
                {
                    Flush(tokens, current);
                    // "=" is kept as its own token for the EXEC return-variable form; commas and
                    // ';' only separate.
                    if (c == '=') tokens.Add("=");
                }
                else if (c == '(' || c == ')')
                {
                    Flush(tokens, current);
                    tokens.Add(c.ToString());
                }
                else
                {
                    current.Append(c);
                }
                i++;
            }
            // Emits the last word when the text ends without a separator.
            Flush(tokens, current);
            return tokens;
        }

        private static void Flush(List<string> tokens, StringBuilder current)
        {
            // Empty builders add nothing, so runs of separators yield no empty tokens.
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Length = 0;
            }
        }

        /// <summary>
        /// Index just past the quoted part starting at <paramref name="start"/>; a doubled closing
        /// quote is part of the text.
        /// </summary>
        private static int SkipQuoted(string text, int start, char close)
        {
            int i = start + 1;
            while (i < text.Length)
            {
                if (text[i] == close)
                {
                    // A doubled closing quote is an escape, e.g. 'it''s' is one literal and "]]"
                    // inside a bracketed name does not end it.
                    if (i + 1 < text.Length && text[i + 1] == close)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            // An unclosed quote runs to the end of the text.
            return text.Length;
        }

        /// <summary>
        /// Replaces string literals (with an N prefix too), numbers and hex literals by '?' and
        /// drops comments; identifiers, parameters (@id, :id) and quoted names stay.
        /// </summary>
        public static string ReplaceLiterals(string sql)
        {
            // Null gives empty.
            if (string.IsNullOrEmpty(sql))
                return sql ?? string.Empty;
            StringBuilder sb = new StringBuilder(sql.Length);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                // prev is the last character already written to the output, not the input, so
                // decisions see earlier replacements.
                char prev = sb.Length > 0 ? sb[sb.Length - 1] : ' ';
                // A digit after a word character belongs to an identifier or parameter, so "t1"
                // and "@p2" are kept.
                bool wordBefore = char.IsLetterOrDigit(prev) || prev == '_' || prev == '@' || prev == '#' || prev == '$' || prev == ':';
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '\'')
                {
                    // Removes a standalone N prefix, e.g. "name=N'x'" becomes "name=?"; the N is
                    // dropped only when the character before it is not a letter or digit.
                    if ((prev == 'N' || prev == 'n') && (sb.Length < 2 || !char.IsLetterOrDigit(sb[sb.Length - 2])))
                        sb.Length--;
                    sb.Append('?');
                    i = SkipQuoted(sql, i, '\'');
                }
                else if (c == '[' || c == '"' || c == '`')
                {
                    int end = SkipQuoted(sql, i, c == '[' ? ']' : c);
                    sb.Append(sql, i, end - i);
                    i = end;
                }
                else if (char.IsDigit(c) && !wordBefore)
                {
                    // The number absorbs letters, dots and an exponent sign, so "0x1F" and
                    // "1.5e-3" each become one "?"; a leading minus stays, giving "-?".
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'
                        || ((sql[i] == '+' || sql[i] == '-') && (sql[i - 1] == 'e' || sql[i - 1] == 'E'))))
                        i++;
                    sb.Append('?');
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            // Trimmed because dropped comments at the ends can leave white space behind.
            return sb.ToString().Trim();
        }
    }
}
