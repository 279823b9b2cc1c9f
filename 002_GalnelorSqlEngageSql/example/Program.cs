/*
 * Runs the parser over the .sql file named on the command line and prints each batch it yields,
 * numbered from 1, with its database, quoted-identifier setting, error and violation counts, text
 * and SQML. Exit code 2 means wrong arguments and 0 means a finished run.
 */
using System;
using System.IO;
using Galnelor.SqlEngage.Sql;

namespace Galnelor.SqlEngage.Sql.Example
{
    /// <summary>
    /// Parses a .sql file and prints each of its batches: Example FILE [TERMINATOR]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exactly one or two arguments are accepted.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Example FILE.sql [TERMINATOR]");
                return 2;
            }

            using (TsqlParser parser = new TsqlParser())
            using (StreamReader input = File.OpenText(args[0]))
            {
                int number = 0;
                // The optional second argument replaces the default GO terminator, and terminator
                // lines match in any case.
                foreach (Batch batch in parser.Parse(input, args.Length > 1 ? args[1] : "GO"))
                {
                    Console.WriteLine("Batch {0}", ++number);
                    Console.WriteLine("Database: {0}", batch.Database);
                    Console.WriteLine("QuotedIdentifierOn: {0}", batch.QuotedIdentifierOn);
                    Console.WriteLine("Errors: {0}", batch.Errors);
                    Console.WriteLine("Violations: {0}", batch.Violations);
                    Console.WriteLine("Sql: {0}", batch.Sql);
                    Console.WriteLine("Sqml: {0}", batch.Sqml);
                    Console.WriteLine();
                }
            }
            return 0;
        }
    }
}
