/*
 * Checks the data layer's query, execute and scalar calls against SqlServerStub, which starts on a
 * port the system picks when the static fields first initialize. Each test builds its own table
 * through Table, holding a "pen" row and a null-named row, both priced 2.5, so tests share the
 * connection string but not their data.
 */
using DALTATO.Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

public class DapperDataLayerTests
{
    static readonly string ConnectionString = "Server=127.0.0.1," + SqlServerStub.Start(0) + ";User ID=sa";
    static readonly Dictionary<string, object> Parameters = new() { ["@Name"] = "pen", ["@Other"] = null, ["@Price"] = 2.5 };

    public record Product(string Name, double Price);

    static string Table(string table)
    {
        DapperDataLayer.Execute(ConnectionString, "CREATE TABLE " + table + " (Name TEXT, Price REAL)");
        DapperDataLayer.Execute(ConnectionString, "INSERT INTO " + table + " VALUES (@Name, @Price), (@Other, @Price)", Parameters);
        return table;
    }

    [Fact]
    public void QueryMapsRowsToType()
    {
        var products = DapperDataLayer.Query<Product>(ConnectionString, "SELECT * FROM " + Table("Typed") + " WHERE Name = @Name", Parameters);
        Assert.Equal(new Product("pen", 2.5), Assert.Single(products));
    }

    [Fact]
    public void QueryGivesColumnsAsMembers()
    {
        dynamic row = DapperDataLayer.Query(ConnectionString, "SELECT * FROM " + Table("Untyped") + " ORDER BY Name DESC").First();
        Assert.Equal(("pen", 2.5), ((string)row.Name, (double)row.Price));
    }

    [Fact]
    public void ExecuteSumsRowsAffected()
    {
        string table = Table("Written");
        Assert.Equal(1, DapperDataLayer.Execute(ConnectionString, "UPDATE " + table + " SET Price = @Price WHERE Name = @Name", Parameters));
        // The first update touches both rows and the delete removes the null-named one, so the
        // summed count is 2 + 1 = 3.
        Assert.Equal(3, DapperDataLayer.Execute(ConnectionString, "UPDATE " + table + " SET Price = Price * 2; DELETE FROM " + table + " WHERE Name IS NULL"));
    }

    [Fact]
    public void ExecuteScalarGivesFirstColumnOfFirstRowOrNull()
    {
        string table = Table("Counted");
        // COUNT(*) is the first column, so MAX(Price) is ignored and the two inserted rows give
        // 2L.
        Assert.Equal(2L, DapperDataLayer.ExecuteScalar(ConnectionString, "SELECT COUNT(*), MAX(Price) FROM " + table));
        // @Other is null and Name = NULL matches no row, so there is no first row and the result
        // is null.
        Assert.Null(DapperDataLayer.ExecuteScalar(ConnectionString, "SELECT Price FROM " + table + " WHERE Name = @Other", Parameters));
    }

    [Fact]
    public void FailingScriptThrowsSqlException()
    {
        var exception = Assert.Throws<SqlException>(() => DapperDataLayer.Query(ConnectionString, "SELECT * FROM Missing"));
        Assert.Contains("no such table", exception.Message);
    }
}
