using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Galnelor.SqlEngage.Sql.Runtime.Core;

namespace Galnelor.SqlEngage.Sql.Runtime
{
    /// <summary>
    /// The parser runtime behind TsqlParser. It keeps its parsers, batches and lists in native
    /// memory and hands the T-SQL grammar itself to ScriptDom.
    /// </summary>
    internal static unsafe class ATDotNetInterop
    {
        public static _TsqlParser* CreateParser()
        {
            _TsqlParser* parser = (_TsqlParser*)Allocate(sizeof(_TsqlParser));
            *parser = new _TsqlParser();
            parser->Mode = ParseMode.Parse;
            parser->Version = SqlVersion.Sql180;
            return parser;
        }

        public static ParseMode GetParseMode(_TsqlParser* parser) { return parser->Mode; }
        public static void SetParseMode(_TsqlParser* parser, ParseMode mode) { parser->Mode = mode; }
        public static bool GetWrapInDocument(_TsqlParser* parser) { return parser->WrapInDocument; }
        public static void SetWrapInDocument(_TsqlParser* parser, bool wrap) { parser->WrapInDocument = wrap; }
        public static bool GetDebug(_TsqlParser* parser) { return parser->Debug; }
        public static void SetDebug(_TsqlParser* parser, bool debug) { parser->Debug = debug; }
        public static SqlVersion GetVersion(_TsqlParser* parser) { return parser->Version; }
        public static void SetVersion(_TsqlParser* parser, SqlVersion version) { parser->Version = version; }

        /// <summary>
        /// Copies the path: the caller frees its buffer as soon as this returns.
        /// </summary>
        public static void SetErrorFile(_TsqlParser* parser, char* path)
        {
            Free(parser->ErrorFile);
            parser->ErrorFile = Copy(path == null ? null : new String(path));
        }

        public static uint GetLength(_BatchList* list) { return list->Length; }
        public static _Batch* Get(_BatchList* list, uint index) { return list->Items + index; }
        public static char* GetSql(_Batch* batch) { return batch->Sql; }
        public static char* GetSqml(_Batch* batch) { return batch->Sqml; }
        public static char* GetDatabaseContext(_Batch* batch) { return batch->Database; }
        public static int GetListOfViolations(_Batch* batch) { return batch->Violations; }
        public static int GetErrors(_Batch* batch) { return batch->Errors; }
        public static bool GetQuotedIdentifier(_Batch* batch) { return batch->QuotedIdentifierOn; }

        /// <summary>
        /// Parses the whole input as one batch.
        /// </summary>
        public static _Batch* ParseBatch(_TsqlParser* parser, char* input, bool quotedIdentifierOn, bool validateOnly)
        {
            Remember(parser, input, null, quotedIdentifierOn);
            _Batch* batch = (_Batch*)Allocate(sizeof(_Batch));
            *batch = ToNative(Run(parser, new String(input), null, quotedIdentifierOn, validateOnly)[0]);
            return batch;
        }

        /// <summary>
        /// Splits the input at its terminator lines and parses each batch in order.
        /// </summary>
        public static _BatchList* Parse(_TsqlParser* parser, char* input, char* terminator, bool quotedIdentifierOn, bool validateOnly)
        {
            Remember(parser, input, terminator, quotedIdentifierOn);
            List<Batch> batches = Run(parser, new String(input), new String(terminator), quotedIdentifierOn, validateOnly);
            _BatchList* list = (_BatchList*)Allocate(sizeof(_BatchList));
            list->Length = (uint)batches.Count;
            list->Items = (_Batch*)Allocate(sizeof(_Batch) * batches.Count);
            for (int i = 0; i < batches.Count; i++)
                list->Items[i] = ToNative(batches[i]);
            return list;
        }

        /// <summary>
        /// The next batch of the input the parser was last given, or null after the last one. The
        /// parser owns it until the next call.
        /// </summary>
        public static _Batch* MoveNext(_TsqlParser* parser, bool validateOnly)
        {
            if (parser->Current != null)
                DeleteNative(parser->Current, 1);
            parser->Current = null;
            List<Batch> batches = parser->Input == null ? new List<Batch>() : Run(parser, new String(parser->Input), parser->Terminator == null ? null : new String(parser->Terminator), parser->QuotedIdentifierOn, validateOnly);
            if (parser->Next < batches.Count)
            {
                parser->Current = (_Batch*)Allocate(sizeof(_Batch));
                *parser->Current = ToNative(batches[(int)parser->Next++]);
            }
            return parser->Current;
        }

        /// <summary>
        /// Frees what the structure holds and, when bit 1 of flags is set, the structure itself.
        /// </summary>
        public static void DeleteNative(_TsqlParser* parser, int flags)
        {
            Remember(parser, null, null, false);
            Free(parser->ErrorFile);
            if (parser->Current != null)
                DeleteNative(parser->Current, 1);
            if ((flags & 1) != 0)
                Free(parser);
        }

        public static void DeleteNative(_BatchList* list, int flags)
        {
            for (uint i = 0; i < list->Length; i++)
                DeleteNative(list->Items + i, 0);
            Free(list->Items);
            if ((flags & 1) != 0)
                Free(list);
        }

        public static void DeleteNative(_Batch* batch, int flags)
        {
            Free(batch->Sql);
            Free(batch->Sqml);
            Free(batch->Database);
            if ((flags & 1) != 0)
                Free(batch);
        }

        /// <summary>
        /// Keeps a copy of the input for MoveNext, which starts again from its first batch.
        /// </summary>
        static void Remember(_TsqlParser* parser, char* input, char* terminator, bool quotedIdentifierOn)
        {
            Free(parser->Input);
            Free(parser->Terminator);
            parser->Input = Copy(input == null ? null : new String(input));
            parser->Terminator = Copy(terminator == null ? null : new String(terminator));
            parser->QuotedIdentifierOn = quotedIdentifierOn;
            parser->Next = 0;
        }

        /// <summary>
        /// Parses the batches of input, split at the lines that hold only the terminator (all of it
        /// as one batch when the terminator is null). Errors come from the newest grammar;
        /// violations, when there are no errors, from the grammar of the parser's Version.
        /// </summary>
        static List<Batch> Run(_TsqlParser* parser, String input, String terminator, bool quotedIdentifierOn, bool validateOnly)
        {
            validateOnly |= parser->Mode == ParseMode.Validate;
            String[] texts = terminator == null ? new String[] { input }
                : Regex.Split(input, @"^[ \t]*" + Regex.Escape(terminator) + @"[ \t]*\r?(?:\n|$)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            Context context = new Context();
            context.QuotedIdentifierOn = quotedIdentifierOn;
            List<Batch> batches = new List<Batch>();

            foreach (String text in texts)
            {
                if (terminator != null && text.Trim().Length == 0)
                    continue;

                Batch batch = new Batch();
                batch.Sql = text;
                batch.QuotedIdentifierOn = context.QuotedIdentifierOn;
                IList<ParseError> errors, violations = new ParseError[0];
                TSqlFragment tree = Grammar(SqlVersion.Sql180, batch.QuotedIdentifierOn).Parse(new StringReader(text), out errors);
                // The grammar takes GO for a batch separator; inside a batch the server rejects it.
                // A text that fails to split into tokens has no token stream.
                errors = errors.Concat((tree.ScriptTokenStream ?? new TSqlParserToken[0]).Where(t => t.TokenType == TSqlTokenType.Go)
                    .Select(t => new ParseError(46010, t.Offset, t.Line, t.Column, "Incorrect syntax near '" + t.Text + "'."))).ToList();
                if (errors.Count == 0)
                    Grammar(parser->Version, batch.QuotedIdentifierOn).Parse(new StringReader(text), out violations);
                batch.Errors = errors.Count;
                batch.Violations = violations.Count;
                batch.Sqml = "";
                if (errors.Count == 0 && !validateOnly)
                {
                    XElement sqml = ToSqml(tree);
                    batch.Sqml = (parser->WrapInDocument ? new XElement("SQLDocument", sqml) : sqml).ToString(SaveOptions.DisableFormatting);
                }
                // A USE names the database of this batch on; a SET QUOTED_IDENTIFIER takes effect
                // from the next batch on, as on the server.
                tree.Accept(context);
                batch.Database = context.Database;
                batches.Add(batch);
                Report(parser, batches.Count, errors, violations);
            }
            return batches;
        }

        static TSqlParser Grammar(SqlVersion version, bool quotedIdentifierOn)
        {
            return TSqlParser.CreateParser((Microsoft.SqlServer.TransactSql.ScriptDom.SqlVersion)Enum.Parse(
                typeof(Microsoft.SqlServer.TransactSql.ScriptDom.SqlVersion), version.ToString()), quotedIdentifierOn);
        }

        /// <summary>
        /// One element per node, named after its type: its plain values as attributes, its child
        /// nodes, each once, as child elements in the order they stand in the text.
        /// </summary>
        static XElement ToSqml(TSqlFragment node)
        {
            XElement element = new XElement(node.GetType().Name);
            List<TSqlFragment> children = new List<TSqlFragment>();
            foreach (var property in node.GetType().GetProperties())
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;
                object value = property.GetValue(node, null);
                if (value is TSqlFragment)
                    children.Add((TSqlFragment)value);
                else if (value is IEnumerable<TSqlFragment>)
                    children.AddRange((IEnumerable<TSqlFragment>)value);
                else if (value is String || value is Enum || (value != null && value.GetType().IsPrimitive))
                    element.SetAttributeValue(property.Name, value);
            }
            foreach (TSqlFragment child in children.Distinct().OrderBy(c => c.StartOffset))
                element.Add(ToSqml(child));
            return element;
        }

        static void Report(_TsqlParser* parser, int number, IList<ParseError> errors, IList<ParseError> violations)
        {
            if (parser->Debug)
                Console.WriteLine("Batch {0}: {1} error(s), {2} violation(s)", number, errors.Count, violations.Count);
            // Violations are counted only where there are no errors, so one of the two is empty.
            String kind = errors.Count > 0 ? "error" : "violation";
            foreach (ParseError error in errors.Count > 0 ? errors : violations)
            {
                String line = String.Format("{0} ({1},{2}): {3}", kind, error.Line, error.Column, error.Message);
                if (parser->Debug)
                    Console.WriteLine(line);
                if (parser->ErrorFile != null)
                    File.AppendAllText(new String(parser->ErrorFile), line + Environment.NewLine);
            }
        }

        static _Batch ToNative(Batch batch)
        {
            _Batch native = new _Batch();
            native.Sql = Copy(batch.Sql);
            native.Sqml = Copy(batch.Sqml);
            native.Database = Copy(batch.Database);
            native.Errors = batch.Errors;
            native.Violations = batch.Violations;
            native.QuotedIdentifierOn = batch.QuotedIdentifierOn;
            return native;
        }

        /// <summary>
        /// The database of the last USE and the QUOTED_IDENTIFIER setting of the last SET seen.
        /// </summary>
        sealed class Context : TSqlFragmentVisitor
        {
            public String Database;
            public bool QuotedIdentifierOn;

            public override void Visit(UseStatement node) { Database = node.DatabaseName.Value; }

            public override void Visit(PredicateSetStatement node)
            {
                if ((node.Options & SetOptions.QuotedIdentifier) != 0)
                    QuotedIdentifierOn = node.IsOn;
            }
        }

        static void* Allocate(int size) { return Marshal.AllocHGlobal(size).ToPointer(); }
        static char* Copy(String s) { return (char*)Marshal.StringToHGlobalUni(s).ToPointer(); }
        static void Free(void* memory) { Marshal.FreeHGlobal(new IntPtr(memory)); }
    }
}
