// Stand-in for SQL Server (not SQL Server): runs the T-SQL that the project's schema and DAL use on SQLite,
// with the few rewrites SQLite needs and the control flow the schema's procedures use. No procedure logic
// lives here: procedures come from the schema file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One outcome of a statement: a result set (Names set) or a row count (Command set).</summary>
    public class StatementResult
    {
        public string[] Names;
        public char[] Kinds; // 'i' int, 'd' datetime, 's' nvarchar
        public List<object[]> Rows;
        public byte Command; // 0xC3 insert, 0xC4 delete, 0xC5 update; 0 for no count
        public int Count;
    }

    public class Statement
    {
        public string Text;           // a simple statement
        public string Condition;      // IF
        public Statement Then, Else;  // IF
        public List<Statement> Block; // BEGIN ... END
    }

    public class Procedure
    {
        public List<string> Parameters = new List<string>();
        public List<Statement> Body;
    }

    public class TSqlEngine
    {
        static readonly Regex TokenPattern = new Regex(@"--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+|\w+|[<>!]=|<>|\S", RegexOptions.Singleline);
        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "BEGIN", "SET", "SELECT", "INSERT", "UPDATE", "DELETE", "RETURN", "DECLARE", "IF" };

        readonly SqliteConnection db;
        readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

        public TSqlEngine(string dataSource)
        {
            db = new SqliteConnection("Data Source=" + dataSource);
            db.Open();
            // GETDATE here returns the local time as text in yyyy-MM-dd HH:mm:ss form with up to
            // seven fraction digits, unlike SQL Server, which gives a datetime value.
            db.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
        }

        /// <summary>Runs a script of batches separated by GO lines; CREATE PROCEDURE batches are kept.</summary>
        public void RunScript(string path)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match proc = Regex.Match(batch, @"^(?:\s|--[^\n]*)*CREATE\s+PROC(?:EDURE)?\s+([\w\[\].]+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (proc.Success)
                {
                    var procedure = new Procedure { Body = Parse(proc.Groups[3].Value) };
                    foreach (Match p in Regex.Matches(proc.Groups[2].Value, @"@\w+"))
                        procedure.Parameters.Add(p.Value.ToLowerInvariant());
                    procedures[ProcedureName(proc.Groups[1].Value)] = procedure;
                }
                else if (batch.Trim().Length > 0)
                    Execute(Parse(batch), new Dictionary<string, object>(), new List<StatementResult>());
            }
        }

        public static string ProcedureName(string name) => Regex.Replace(name, @"^\[?dbo\]?\.|[\[\]]", "", RegexOptions.IgnoreCase);

        /// <summary>Calls a stored procedure; missing arguments are NULL. Returns its variables.</summary>
        public Dictionary<string, object> Call(string name, Dictionary<string, object> arguments, List<StatementResult> results)
        {
            if (!procedures.TryGetValue(ProcedureName(name), out Procedure procedure))
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            var variables = new Dictionary<string, object>();
            // A parameter the caller leaves out becomes NULL here and any declared default is
            // ignored, whereas SQL Server applies the default or raises an error when there is
            // none.
            foreach (string p in procedure.Parameters)
                variables[p] = arguments.TryGetValue(p, out object v) ? v : null;
            Execute(procedure.Body, variables, results);
            return variables;
        }

        /// <summary>Runs a SQL text (a batch or sp_executesql's statement) with the given variables.</summary>
        public void Run(string sql, Dictionary<string, object> variables, List<StatementResult> results)
        {
            Execute(Parse(sql), variables, results);
        }

        static List<Statement> Parse(string sql)
        {
            List<Match> tokens = TokenPattern.Matches(sql).Cast<Match>().Where(t => !t.Value.StartsWith("--") && !t.Value.StartsWith("/*")).ToList();
            int i = 0;
            var statements = new List<Statement>();
            while (i < tokens.Count)
                statements.Add(ParseStatement(sql, tokens, ref i));
            return statements;
        }

        static bool Is(List<Match> tokens, int i, string word) => i < tokens.Count && tokens[i].Value.Equals(word, StringComparison.OrdinalIgnoreCase);

        static string Span(string sql, List<Match> tokens, int from, int to) =>
            sql.Substring(tokens[from].Index, tokens[to - 1].Index + tokens[to - 1].Length - tokens[from].Index);

        static Statement ParseStatement(string sql, List<Match> tokens, ref int i)
        {
            var statement = new Statement();
            if (Is(tokens, i, "BEGIN"))
            {
                statement.Block = new List<Statement>();
                for (i++; i < tokens.Count && !Is(tokens, i, "END"); )
                    statement.Block.Add(ParseStatement(sql, tokens, ref i));
                i++;
            }
            else if (Is(tokens, i, "IF"))
            {
                int start = ++i;
                // The IF condition ends at the first statement keyword outside parentheses, not by
                // full T-SQL parsing, so a bare SELECT or SET inside the condition ends it early.
                for (int depth = 0; i < tokens.Count && (depth > 0 || i == start || !StatementStarts.Contains(tokens[i].Value)); i++)
                    depth += tokens[i].Value == "(" ? 1 : tokens[i].Value == ")" ? -1 : 0;
                statement.Condition = Span(sql, tokens, start, i);
                statement.Then = ParseStatement(sql, tokens, ref i);
                if (Is(tokens, i, "ELSE"))
                {
                    i++;
                    statement.Else = ParseStatement(sql, tokens, ref i);
                }
                return statement;
            }
            else
            {
                int start = i;
                while (i < tokens.Count && tokens[i].Value != ";")
                    i++;
                statement.Text = Span(sql, tokens, start, i);
            }
            if (i < tokens.Count && tokens[i].Value == ";")
                i++;
            return statement;
        }

        /// <summary>Returns true when a RETURN ended the run.</summary>
        bool Execute(List<Statement> statements, Dictionary<string, object> variables, List<StatementResult> results)
        {
            foreach (Statement statement in statements)
            {
                if (statement.Block != null)
                {
                    if (Execute(statement.Block, variables, results))
                        return true;
                }
                else if (statement.Condition != null)
                {
                    // SQLite evaluates the condition inside SELECT CASE WHEN; a NULL result takes
                    // the ELSE branch, as in T-SQL.
                    Statement branch = Convert.ToInt64(Query("SELECT CASE WHEN " + statement.Condition + " THEN 1 ELSE 0 END", variables).Rows[0][0]) == 1 ? statement.Then : statement.Else;
                    if (branch != null && Execute(new List<Statement> { branch }, variables, results))
                        return true;
                }
                else if (Regex.IsMatch(statement.Text, @"^RETURN\b", RegexOptions.IgnoreCase))
                    return true;
                else if (Regex.Match(statement.Text, @"^DECLARE\s+(@\w+)", RegexOptions.IgnoreCase) is Match declare && declare.Success)
                    variables[declare.Groups[1].Value.ToLowerInvariant()] = null;
                else if (Regex.Match(statement.Text, @"^(SET|SELECT)\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline) is Match assign && assign.Success)
                {
                    // SELECT @v = ... FROM ... keeps the old value when no row comes back, as T-SQL does
                    StatementResult value = Query("SELECT " + assign.Groups[3].Value, variables);
                    if (value.Rows.Count > 0)
                        variables[assign.Groups[2].Value.ToLowerInvariant()] = value.Rows[value.Rows.Count - 1][0];
                }
                else
                    results.Add(Query(statement.Text, variables));
            }
            return false;
        }

        StatementResult Query(string sql, Dictionary<string, object> variables)
        {
            sql = Regex.Replace(sql, @"\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\([^)]*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var variable in variables)
                    if (sql.Contains(variable.Key))
                        command.Parameters.AddWithValue(variable.Key, variable.Value ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    var result = new StatementResult();
                    if (reader.FieldCount == 0)
                    {
                        string verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                        result.Command = verb == "INSERT" ? (byte)0xC3 : verb == "DELETE" ? (byte)0xC4 : verb == "UPDATE" ? (byte)0xC5 : (byte)0;
                        result.Count = reader.RecordsAffected;
                        return result;
                    }
                    result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    result.Rows = new List<object[]>();
                    // declared types (INT, DATETIME, NVARCHAR); expressions are typed by their values below
                    string[] declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                    // Each column is sent as int when its declared type contains INT or any of its
                    // values is an integer, as datetime when the type contains DATE, and as
                    // nvarchar otherwise, unlike SQL Server, which describes each column by its
                    // own type.
                    result.Kinds = declared.Select((type, column) =>
                        type.ToUpperInvariant().Contains("INT") || result.Rows.Any(r => r[column] is long) ? 'i'
                        : type.ToUpperInvariant().Contains("DATE") ? 'd' : 's').ToArray();
                    return result;
                }
            }
        }
    }
}
