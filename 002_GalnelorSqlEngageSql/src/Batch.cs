/*
 * Holds one batch's Sqml and Sql text, its target database, its error and violation counts and its
 * quoted_identifier flag as plain settable properties.
 */
namespace Galnelor.SqlEngage.Sql
{
    /// <summary>
    /// Nothing here keeps Sql and Sqml in step or checks any value, so callers must set them
    /// together.
    /// </summary>
    public sealed class Batch
    {
        private string _sqml;
        private string _sql;
        /// <summary>
        /// The database this batch applies to.
        /// </summary>
        private string _database;
        /// <summary>
        /// Starts at zero, and the setter accepts any int, including negatives.
        /// </summary>
        private int _errors;
        private int _violations;
        /// <summary>
        /// Indicates whether quoted_identifier is on or off for this batch
        /// </summary>
        private bool _quotedIdentifierOn;

        public string Sqml
        {
            get { return _sqml; }
            set { _sqml = value; }
        }
        public string Sql
        {
            get { return _sql; }
            set { _sql = value; }
        }
        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }
        public int Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }
        public int Violations
        {
            get { return _violations; }
            set { _violations = value; }
        }
        /// <summary>
        /// Reads false (off) until a caller sets it.
        /// </summary>
        public bool QuotedIdentifierOn
        {
            get { return _quotedIdentifierOn; }
            set { _quotedIdentifierOn = value; }
        }
    }
}
