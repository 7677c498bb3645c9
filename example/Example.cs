/*
 * With the connection string from the first argument, creates a Fruit table, inserts two rows
 * through named parameters, reads them back as Fruit records and as dynamic rows, prints the
 * count, then drops the table.
 */
#:project ../src/DapperDataLayer.csproj
#:property PublishAot=false
using DALTATO.Dapper;

string connectionString = args[0];
DapperDataLayer.Execute(connectionString, "CREATE TABLE Fruit (Name TEXT, Quantity INTEGER)");
// Quantity is each name's length, so apple gets 5 and pear 4.
foreach (var name in new[] { "apple", "pear" })
    Console.WriteLine("Inserted: " + DapperDataLayer.Execute(connectionString, "INSERT INTO Fruit VALUES (@Name, @Quantity)",
        new Dictionary<string, object> { ["@Name"] = name, ["@Quantity"] = name.Length }));
foreach (var fruit in DapperDataLayer.Query<Fruit>(connectionString, "SELECT * FROM Fruit"))
    Console.WriteLine(fruit);
foreach (dynamic row in DapperDataLayer.Query(connectionString, "SELECT * FROM Fruit"))
    Console.WriteLine(row);
Console.WriteLine("Count: " + DapperDataLayer.ExecuteScalar(connectionString, "SELECT COUNT(*) FROM Fruit"));
DapperDataLayer.Execute(connectionString, "DROP TABLE Fruit");

record Fruit(string Name, long Quantity);
