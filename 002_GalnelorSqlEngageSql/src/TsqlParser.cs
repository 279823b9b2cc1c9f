using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galnelor.SqlEngage.Sql.Runtime;
using Galnelor.SqlEngage.Sql.Runtime.Core;

namespace Galnelor.SqlEngage.Sql
{
    /// <summary>
    /// The exception that is thrown when argument or input is invalid.
    /// </summary>
    [Serializable]
    public sealed class ParserException : Exception
    {
        /// <summary>
        /// Required so the [Serializable] exception can be deserialized.
        /// </summary>
        protected ParserException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
        public ParserException(String message, Exception inner)
            : base(message, inner)
        {
        }
        public ParserException(String message)
            : base(message)
        {
        }
        public ParserException()
            : base()
        {
        }
    }

    /// <summary>
    /// TSQL parser class.
    /// All members of this class is totally wrapped by unmanged code.
    /// </summary>
    public unsafe sealed class TsqlParser : IDisposable
    {
        /// <summary>
        /// Native parser owned by this instance. It is released by Dispose and is null afterwards,
        /// so no member may be used after disposal.
        /// </summary>
        _TsqlParser* _parser;

        public TsqlParser()
        {
            _parser = ATDotNetInterop.CreateParser();
        }

        ~TsqlParser()
        {
            Dispose(false);
        }

        /// <summary>
        /// Sets or gets current parser state.
        /// </summary>
        public int ParseMode
        {
            get { return (int)ATDotNetInterop.GetParseMode(_parser); }
            // The int is cast straight to the enum with no range check on the managed side.
            set { ATDotNetInterop.SetParseMode(_parser, (ParseMode)value); }
        }

        /// <summary>
        /// Wrappers batches with SQLDocument element when <code>true</code>
        /// </summary>
        public bool WrapInDocument
        {
            get { return ATDotNetInterop.GetWrapInDocument(_parser); }
            set { ATDotNetInterop.SetWrapInDocument(_parser, value); }
        }

        /// <summary>
        /// Prints diagnostic data into the console in the debug mode.
        /// </summary>
        public bool Debug
        {
            get { return ATDotNetInterop.GetDebug(_parser); }
            set { ATDotNetInterop.SetDebug(_parser, value); }
        }

        /// <summary>
        /// Sets the path of debug log file.
        /// </summary>
        public unsafe string ErrorFile
        {
            set
            {
                // The UTF-16 copy is freed as soon as SetErrorFile returns, so the pointer is
                // valid only for the duration of that call.
                IntPtr marshaled = Marshal.StringToHGlobalUni(value);
                ATDotNetInterop.SetErrorFile(_parser, (char*)marshaled.ToPointer());
                Marshal.FreeHGlobal(marshaled);
            }
        }

        /// <summary>
        /// Sets the SQL version used for parsing.
        /// </summary>
        public int Version
        {
            get { return (int)ATDotNetInterop.GetVersion(_parser); }
            // The same unchecked int-to-enum cast applies here.
            set { ATDotNetInterop.SetVersion(_parser, (SqlVersion)value); }
        }

        /// <summary>
        /// Shared by ParseBatch and ValidateBatch, which differ only in validateOnly. The whole
        /// input is treated as one batch without any terminator splitting.
        /// </summary>
        Batch ParseBatch(String input, bool quotedIdentifierOn, bool validateOnly)
        {
            _Batch* _batch = null;
            Batch batch = null;
            char* chars = null;

            // A null input is rejected before any native memory is allocated, so nothing needs to
            // be freed on this path.
            if (input == null)
                throw new ArgumentNullException("input");

            batch = new Batch();

            try
            {
                // Marshal.StringToHGlobalUni returns unallocated zero-based character array for null or empty strings.
                chars = (char*)Marshal.StringToHGlobalUni(input).ToPointer();

                _batch = ATDotNetInterop.ParseBatch(_parser, chars, quotedIdentifierOn, validateOnly);
                // Each native string is copied into a managed string here, before the finally
                // block deletes the native batch that owns it. Reading these values after that
                // deletion would touch freed memory.
                batch.Sqml = new String(ATDotNetInterop.GetSqml(_batch));
                batch.Sql = new String(ATDotNetInterop.GetSql(_batch));
                batch.Violations = ATDotNetInterop.GetListOfViolations(_batch);
                batch.Errors = ATDotNetInterop.GetErrors(_batch);
                batch.QuotedIdentifierOn = ATDotNetInterop.GetQuotedIdentifier(_batch);
                // The database context is read only when the native pointer is non-null. Otherwise
                // Database keeps whatever the new Batch was constructed with.
                if (ATDotNetInterop.GetDatabaseContext(_batch) != null)
                    batch.Database = new String(ATDotNetInterop.GetDatabaseContext(_batch));

            }
            finally
            {
                // finalize native code memory
                if (_batch != null)
                    ATDotNetInterop.DeleteNative(_batch, 1);
                // If marshalling threw before assignment, chars is still null and this frees
                // IntPtr.Zero, which FreeHGlobal ignores.
                Marshal.FreeHGlobal(new IntPtr(chars));
            }

            return batch;
        }

        /// <summary>
        /// Parses or validates TSQL statement.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public Batch ParseBatch(String input, bool quotedIdentifierOn)
        {
            return ParseBatch(input, quotedIdentifierOn, false);
        }

        /// <summary>
        /// Parses or validates TSQL statement.
        /// Note: quoted identifier is 'off' by default.
        /// </summary>
        /// <param name="input">TSQL statement to be parsed.</param>
        public Batch ParseBatch(String input)
        {
            return ParseBatch(input, false);
        }

        /// <summary>
        /// Parses or validates TSQL statement.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public Batch ParseBatch(TextReader input, bool quotedIdentifierOn)
        {
            if (input == null)
                throw new ArgumentNullException("input");

            // The reader is consumed to its end before parsing, so the full text is held in
            // memory.
            return ParseBatch(input.ReadToEnd(), quotedIdentifierOn);
        }

        #region " Internal implementation members "

        /// <summary>
        /// Shared by every Parse and Validate overload. The input is split at batchTerminator, and
        /// the result holds one Batch per native batch, in native order.
        /// </summary>
        List<Batch> Parse(String input, String batchTerminator, bool quotedIdentifierOn, bool validateOnly)
        {
            _BatchList* _batchList = null;
            _Batch* _batch;
            char* iBuffer = null;
            char* bTerminator = null;

            if (input == null)
                throw new ArgumentNullException("input");

            if (batchTerminator == null)
                throw new ArgumentNullException("batchTerminator");

            List<Batch> batches = new List<Batch>();
            Batch batch = null;
            try
            {
                // Marshal.StringToHGlobalUni returns unallocated zero-based character array for null or empty strings.
                iBuffer = (char*)Marshal.StringToHGlobalUni(input).ToPointer();

                bTerminator = (char*)Marshal.StringToHGlobalUni(batchTerminator).ToPointer();

                // Both buffers must stay allocated until every batch has been copied out, so they
                // are freed only in the finally block.
                _batchList = ATDotNetInterop.Parse(_parser, iBuffer, bTerminator, quotedIdentifierOn, validateOnly);
                // The native length is cast to int, and each index is cast back to uint. A list of
                // zero batches gives an empty result list rather than null.
                int batchCount = (int)ATDotNetInterop.GetLength(_batchList);

                for (int i = 0; i < batchCount; i++)
                {
                    // Each entry is read through the list and is never deleted on its own; the
                    // list deletion in the finally block releases the list.
                    _batch = ATDotNetInterop.Get(_batchList, (uint)i);
                    batch = new Batch();
                    batch.Violations = ATDotNetInterop.GetListOfViolations(_batch);
                    batch.Errors = ATDotNetInterop.GetErrors(_batch);
                    batch.Sqml = new String(ATDotNetInterop.GetSqml(_batch));
                    batch.Sql = new String(ATDotNetInterop.GetSql(_batch));
                    batch.QuotedIdentifierOn = ATDotNetInterop.GetQuotedIdentifier(_batch);
                    if (ATDotNetInterop.GetDatabaseContext(_batch) != null)
                        batch.Database = new String(ATDotNetInterop.GetDatabaseContext(_batch));

                    batches.Add(batch);
                }
            }
            finally
            {
                // finalize native code memory
                if (_batchList != null)
                    ATDotNetInterop.DeleteNative(_batchList, 1);
                // Either buffer may still be null if an earlier marshalling call threw; freeing
                // IntPtr.Zero has no effect.
                Marshal.FreeHGlobal(new IntPtr(iBuffer));
                Marshal.FreeHGlobal(new IntPtr(bTerminator));
            }

            return batches;
        }
        #endregion

        /// <summary>
        /// Parses or validates TSQL statements.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Parse(String input, String batchTerminator, bool quotedIdentifierOn)
        {
            return Parse(input, batchTerminator, quotedIdentifierOn, false);
        }

        /// <summary>
        /// Parses or validates TSQL statements.
        /// </summary>
        public List<Batch> Parse(TextReader input, String batchTerminator, bool quotedIdentifierOn)
        {
            if (input == null)
                throw new ArgumentNullException("input");

            if (batchTerminator == null)
                throw new ArgumentNullException("batchTerminator");

            // The null checks here come before ReadToEnd, so a null terminator is rejected without
            // the reader being consumed.
            return Parse(input.ReadToEnd(), batchTerminator, quotedIdentifierOn, false);
        }

        /// <summary>
        /// Parses or validates TSQL statements.
        /// Note: quoted identifier is 'off' by default.
        /// </summary>
        public List<Batch> Parse(String input, String batchTerminator)
        {
            return Parse(input, batchTerminator, false);
        }

        /// <summary>
        /// Parses or validates TSQL statements.
        /// Note: quoted identifier is 'off' by default.
        /// </summary>
        public List<Batch> Parse(TextReader input, String batchTerminator)
        {
            return Parse(input, batchTerminator, false);
        }

        /// <summary>
        /// Parses or validates TSQL statement.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        /// <param name="quotedIdentifierOn">'Quoted Identifier' setting</param>
        public List<Batch> Parse(String input, bool quotedIdentifierOn)
        {
            // "GO" is the default terminator for every overload that takes none.
            return Parse(input, "GO", quotedIdentifierOn);
        }

        /// <summary>
        /// Parses or validates TSQL statement.
        /// </summary>
        /// <param name="input">TSQL statement to be parsed.</param>
        public List<Batch> Parse(TextReader input, bool quotedIdentifierOn)
        {
            return Parse(input, "GO", quotedIdentifierOn);
        }

        /// <summary>
        /// Parses or validates TSQL statements.
        /// </summary>
        public List<Batch> Parse(String input)
        {
            return Parse(input, "GO", false);
        }

        /// <summary>
        /// Parses or validates TSQL statements.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Parse(TextReader input)
        {
            return Parse(input, "GO", false);
        }

        /// <summary>
        /// Validates TSQL statements.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Validate(String input, String batchTerminator, bool quotedIdentifierOn)
        {
            // The same path as Parse, with validateOnly set to true.
            return Parse(input, batchTerminator, quotedIdentifierOn, true);
        }

        /// <summary>
        /// Validates TSQL statements.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Validate(String input, bool quotedIdentifierOn)
        {
            return Validate(input, "GO", quotedIdentifierOn);
        }

        /// <summary>
        /// Validates TSQL statements.
        ///  Note: quoted identifier is 'off' by default.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Validate(String input, String batchTerminator)
        {
            return Validate(input, batchTerminator, false);
        }

        /// <summary>
        /// Validates TSQL statements.
        /// Note: quoted identifier is 'off' by default.
        /// </summary>
        /// <param name="input">TSQL statements to be parsed.</param>
        public List<Batch> Validate(String input)
        {
            return Validate(input, "GO");
        }

        /// <summary>
        /// Validates TSQL statement.
        /// </summary>
        /// <param name="input">TSQL statement to be validated.</param>
        /// <returns></returns>
        public Batch ValidateBatch(String input, bool quotedIdentifierOn)
        {
            // The same single-batch path as ParseBatch, with validateOnly set to true.
            return ParseBatch(input, quotedIdentifierOn, true);
        }

        void ReleaseDataMembers()
        {
            ReleaseDataMembers_internal();
        }

        void ReleaseDataMembers_internal()
        {
            // Nulling the pointer after deletion makes a second Dispose a no-op instead of a
            // second native delete.
            if (_parser != null)
                ATDotNetInterop.DeleteNative(_parser, 1);
            _parser = null;
        }
        
        class enumerator : IEnumerator, IDisposable
        {
            TsqlParser _inst;
            _Batch* _ubatch;
            int _currentIndex;
            bool _validateOnly;

            public enumerator(TsqlParser parserInstance, bool validateOnly)
            {
                _inst = parserInstance;
                _currentIndex = -1;
                _ubatch = null;
            }

            #region IEnumerator メンバ

            public virtual bool MoveNext()
            {
                // Advances the parser's own native cursor, so all enumerators over one parser
                // instance share a single position.
                _ubatch = ATDotNetInterop.MoveNext(_inst._parser, false);
                return _ubatch != null;
            }

            public virtual unsafe object Current
            {
                // Builds a new Batch on every access from the batch returned by the last MoveNext.
                // It is meaningful only after MoveNext has returned true.
                get
                {
                    Batch batch = new Batch();
                    batch.Violations = ATDotNetInterop.GetListOfViolations(_ubatch);
                    batch.Errors = ATDotNetInterop.GetErrors(_ubatch);
                    batch.Sqml = new String(ATDotNetInterop.GetSqml(_ubatch));
                    batch.Sql = new String(ATDotNetInterop.GetSql(_ubatch));
                    batch.QuotedIdentifierOn = ATDotNetInterop.GetQuotedIdentifier(_ubatch);

                    return batch;
                }
            }

            public virtual void Reset()
            {
            }

            #endregion
            void ReleaseDataMembers()
            {
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                    ReleaseDataMembers();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

        }

        #region IDisposable メンバ

        /// <summary>
        /// Both branches release the native parser, so the native memory is freed the same way
        /// whatever the value of disposing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseDataMembers();
            }
            else
            {
                ReleaseDataMembers_internal();
            }
        }

        public void Dispose()
        {
            // The native memory has already been released here, so finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
