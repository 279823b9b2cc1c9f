namespace Galnelor.SqlEngage.Sql
{
    /// <summary>
    /// What a parser makes of a batch: Parse builds its SQML, Validate only counts its errors.
    /// </summary>
    public enum ParseMode
    {
        Parse,
        Validate
    }
}
