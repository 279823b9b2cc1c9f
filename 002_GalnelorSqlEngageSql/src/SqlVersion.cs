namespace Galnelor.SqlEngage.Sql
{
    /// <summary>
    /// T-SQL version levels, valued as SQL Server's compatibility levels.
    /// </summary>
    public enum SqlVersion
    {
        Sql80 = 80,
        Sql90 = 90,
        Sql100 = 100,
        Sql110 = 110,
        Sql120 = 120,
        Sql130 = 130,
        Sql140 = 140,
        Sql150 = 150,
        Sql160 = 160,
        Sql170 = 170,
        Sql180 = 180
    }
}
