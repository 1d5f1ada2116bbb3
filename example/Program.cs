// The host's part, once: loads the builders by the provider's namespaces and sets each job going.
using System.Data;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Example;
using QWPlatform.SQLServerDataAccess.Provider;

// With no argument the usage line goes to standard error and the exit code is 1, before any
// database is touched.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: QWPlatform.SQLServerDataAccess.Example \"<SQL Server connection string>\"");
    return 1;
}

var provider = new SqlServerProvider();
// The connection string must be set before the loader is used, since Loader.Create passes
// provider.DBConnectionString to each builder's constructor.
provider.DBConnectionString = args[0];
var loader = new Loader(provider);

// A new builder is loaded for every statement, and dropping then creating the table makes each run
// start from an empty example_item.
loader.Builder<ISqlBuilder>("SqlBuilder").SqlText("drop table if exists example_item").Execute();
loader.Builder<ISqlBuilder>("SqlBuilder").SqlText("create table example_item (id int, name varchar(20))").Execute();

// Both inserts pass trans to Execute, so CommitTrans commits them together, while the later
// statements take no transaction.
ITransaction trans = loader.Transaction().BeginTrans();
loader.Builder<IInsertBuilder>("InsertBuilder").Insert("example_item").Column("id", 1).Column("name", "first").Execute(trans);
loader.Builder<IInsertBuilder>("InsertBuilder").Insert("example_item").Column("id", 2).Column("name", "second").Execute(trans);
trans.CommitTrans();

loader.Builder<IUpdateBuilder>("UpdateBuilder").Update("example_item").Column("name", "updated").Where("id", 2).Execute();
foreach (DataRow row in loader.Builder<ISelectBuilder>("SelectBuilder").Columns("id", "name").From("example_item").OrderBy("id").Select().Rows)
    Console.WriteLine(row["id"] + " " + row["name"]);

loader.Builder<IDeleteBulider>("DeleteBuilder").Delete("example_item").Where("id", 1).Execute();
// With one of the two inserted rows deleted, the count(1) read through Select<long> is 1.
Console.WriteLine("rows left: " + loader.Builder<ISelectBuilder>("SelectBuilder").Columns("count(1)").From("example_item").Select<long>());
Console.WriteLine("database time: " + loader.Builder<IDataBaseBuilder>("DataBaseBuilder").GetDateTime);
return 0;
