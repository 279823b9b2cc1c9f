/*
 * Tests the public parser end to end: splitting at terminator lines, carrying USE and
 * QUOTED_IDENTIFIER across batches, parsing without a split, validating without SQML, violations
 * that depend on Version, document wrapping, debug and error-file reports, and rejecting null.
 * Each test creates and disposes its own parser, so settings such as Version or Debug stay within
 * one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galnelor.SqlEngage.Sql;
using Xunit;

namespace Galnelor.SqlEngage.Sql.Tests
{
    public class TsqlParserTests
    {
        const string TryCatch = "BEGIN TRY SELECT 1 END TRY BEGIN CATCH SELECT 2 END CATCH";

        [Fact]
        public void ParseSplitsAtGoAndCarriesUseAndQuotedIdentifierOn()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                // The splits give USE Sales, SET QUOTED_IDENTIFIER ON, the SELECT and two blank
                // pieces. The indented " go " and the lower-case "go" still match, and the blank
                // pieces are dropped, which leaves 3 batches.
                List<Batch> batches = parser.Parse("USE Sales\nGO\nSET QUOTED_IDENTIFIER ON\n go \nSELECT \"Name\" FROM t\ngo\n  \nGO");

                Assert.Equal(3, batches.Count);
                Assert.Equal("USE Sales\n", batches[0].Sql);
                Assert.Equal("SELECT \"Name\" FROM t\n", batches[2].Sql);
                Assert.Contains("<SelectStatement", batches[2].Sqml);
                // The USE in batch 1 carries to every later batch of the same call.
                Assert.All(batches, b => Assert.Equal("Sales", b.Database));
                Assert.All(batches, b => Assert.Equal(0, b.Errors));
                // Each batch records the setting in force when it starts, so the SET in batch 2
                // first shows in batch 3.
                Assert.Equal(new[] { false, false, true }, batches.ConvertAll(b => b.QuotedIdentifierOn));
                Assert.Null(parser.Parse("SELECT 1")[0].Database);
            }
        }

        [Fact]
        public void ParseReaderTakesAnotherTerminatorInAnyCase()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                // The lower-case end_batch line still matches END_BATCH, since terminator matching
                // ignores case.
                List<Batch> batches = parser.Parse(new StringReader("SELECT 1\nend_batch\nSELECT 2"), "END_BATCH", true);

                Assert.Equal(new[] { "SELECT 1\n", "SELECT 2" }, batches.ConvertAll(b => b.Sql));
                // The true argument is expected to stay in force for the second batch, which has
                // no SET of its own.
                Assert.True(batches[1].QuotedIdentifierOn);
            }
        }

        [Fact]
        public void ParseBatchDoesNotSplit()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                // Without a split, the GO token stays inside the batch and counts as an
                // incorrect-syntax error, and any error leaves Sqml empty.
                Batch batch = parser.ParseBatch("SELECT 1\nGO\nSELECT 2");

                Assert.True(batch.Errors > 0);
                Assert.Equal("", batch.Sqml);
                Assert.Contains("<SelectStatement", parser.ParseBatch("SELECT 1").Sqml);
            }
        }

        [Fact]
        public void ValidateCountsErrorsAndBuildsNoSqml()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                List<Batch> batches = parser.Validate("SELECT 1\nGO\nSELECT FROM WHERE\nGO\nSELECT 'unclosed");
                Batch batch = parser.ValidateBatch("SELECT 1", false);

                Assert.Equal(new[] { 0, 1, 1 }, batches.ConvertAll(b => b.Errors));
                Assert.All(batches, b => Assert.Equal("", b.Sqml));
                Assert.Equal(0, batch.Errors);
                Assert.Equal("", batch.Sqml);
            }
        }

        [Fact]
        public void ParseModeValidateBuildsNoSqml()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                // Validate mode stops SQML from being built even on Parse calls, without changing
                // how errors are counted.
                parser.ParseMode = (int)Galnelor.SqlEngage.Sql.ParseMode.Validate;

                Assert.Equal("", parser.Parse("SELECT 1")[0].Sqml);
            }
        }

        [Fact]
        public void VersionCountsWhatOnlyALaterVersionAccepts()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                Assert.Equal(180, parser.Version);
                // The newest grammar is also the default Version, so nothing counts as a
                // violation.
                Assert.Equal(0, parser.ParseBatch(TryCatch).Violations);

                parser.Version = 80;
                Batch batch = parser.ParseBatch(TryCatch);

                Assert.Equal(0, batch.Errors);
                // Errors still come from the newest grammar, so SQML is built. Only the Version 80
                // grammar rejects TRY/CATCH, which gives one violation.
                Assert.Equal(1, batch.Violations);
                Assert.Contains("<TryCatchStatement", batch.Sqml);
            }
        }

        [Fact]
        public void WrapInDocumentWrapsSqml()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                parser.WrapInDocument = true;

                // SQML is written without formatting, so the root element of the script follows
                // the wrapper directly.
                Assert.StartsWith("<SQLDocument><TSqlScript", parser.ParseBatch("SELECT 1").Sqml);
            }
        }

        [Fact]
        public void DebugAndErrorFileReportEachErrorAndViolation()
        {
            string path = Path.GetTempFileName();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // Console output is captured to check the debug lines, and it is restored in
                // finally even if parsing throws.
                Console.SetOut(output);
                using (TsqlParser parser = new TsqlParser())
                {
                    parser.Debug = true;
                    parser.ErrorFile = path;
                    parser.Parse("SELECT FROM WHERE\nGO\nSELECT 1");
                    parser.Version = 80;
                    parser.ParseBatch(TryCatch);
                }
            }
            finally
            {
                Console.SetOut(console);
            }

            // Each report line is appended to the file. The test expects two lines: one error from
            // batch 1 of the first call, and one violation from TRY/CATCH under Version 80.
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("error (1,", lines[0]);
            Assert.StartsWith("violation (1,1): ", lines[1]);
            // Debug prints a summary line for each batch, so batch 2 appears even though it
            // reports nothing.
            Assert.Contains("Batch 2", output.ToString());
            Assert.Contains(lines[0], output.ToString());
            Assert.Contains(lines[1], output.ToString());
        }

        [Fact]
        public void NullInputOrTerminatorIsRejected()
        {
            using (TsqlParser parser = new TsqlParser())
            {
                // Each of these calls is expected to throw ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => parser.Parse((string)null));
                Assert.Throws<ArgumentNullException>(() => parser.Parse("SELECT 1", (string)null));
                Assert.Throws<ArgumentNullException>(() => parser.Parse(new StringReader("SELECT 1"), null));
                Assert.Throws<ArgumentNullException>(() => parser.ParseBatch((string)null));
                Assert.Throws<ArgumentNullException>(() => parser.ParseBatch((TextReader)null, false));
            }
        }
    }
}
