namespace Galnelor.SqlEngage.Sql.Runtime.Core
{
    /// <summary>
    /// A parser's settings and the input it was last given, in native memory. Its strings are
    /// UTF-16 copies that it owns; deleting it frees them and the batch MoveNext returned last.
    /// </summary>
    internal unsafe struct _TsqlParser
    {
        public ParseMode Mode;
        public SqlVersion Version;
        public bool WrapInDocument;
        public bool Debug;
        public char* ErrorFile;
        public char* Input;
        /// <summary>
        /// Null when the input is one batch.
        /// </summary>
        public char* Terminator;
        public bool QuotedIdentifierOn;
        public uint Next;
        public _Batch* Current;
    }

    /// <summary>
    /// One parsed batch. Its strings stay valid until the batch, or the list holding it, is
    /// deleted; Database is null where no USE names one.
    /// </summary>
    internal unsafe struct _Batch
    {
        public char* Sql;
        public char* Sqml;
        public char* Database;
        public int Errors;
        public int Violations;
        public bool QuotedIdentifierOn;
    }

    /// <summary>
    /// The batches of one script, in order, in one block that the list owns.
    /// </summary>
    internal unsafe struct _BatchList
    {
        public uint Length;
        public _Batch* Items;
    }
}
