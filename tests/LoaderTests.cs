using QWPlatform.DataIntface.Builders;
using QWPlatform.SQLServerDataAccess.Builders;
using QWPlatform.SQLServerDataAccess.Example;
using QWPlatform.SQLServerDataAccess.Provider;
using Xunit;

namespace QWPlatform.SQLServerDataAccess.Tests;

public class LoaderTests
{
    [Fact]
    public void Builders_loaded_from_the_providers_namespaces_are_the_librarys_classes()
    {
        var provider = new SqlServerProvider();
        provider.DBConnectionString = StandIn.ConnectionString;
        // Each name is looked up in the provider's namespaces and must yield the library's own
        // class behind the interface.
        var loader = new Loader(provider);
        Assert.IsType<SelectBuilder>(loader.Builder<ISelectBuilder>("SelectBuilder"));
        Assert.IsType<InsertBuilder>(loader.Builder<IInsertBuilder>("InsertBuilder"));
        Assert.IsType<UpdateBuilder>(loader.Builder<IUpdateBuilder>("UpdateBuilder"));
        Assert.IsType<DeleteBuilder>(loader.Builder<IDeleteBulider>("DeleteBuilder"));
        Assert.IsType<SqlBuilder>(loader.Builder<ISqlBuilder>("SqlBuilder"));
        Assert.IsType<DataBaseBuilder>(loader.Builder<IDataBaseBuilder>("DataBaseBuilder"));
        Assert.IsType<Database.Transaction>(loader.Transaction());
    }
}
