using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Database;

namespace QWPlatform.SQLServerDataAccess.Example;

/// <summary>
/// The platform's part: creates the provider's builders and transaction from the namespaces that
/// the provider names and the class names, with the connection-string constructor.
/// </summary>
public class Loader
{
    readonly IDataProvider provider;

    public Loader(IDataProvider provider)
    {
        this.provider = provider;
    }

    public T Builder<T>(string className) => Create<T>(provider.GetDALAssemblyNameSpace(), className);

    public ITransaction Transaction() => Create<ITransaction>(provider.GetDALAssemblyNameTransSpace(), "Transaction");

    T Create<T>(string nameSpace, string className)
    {
        Type type = provider.GetType().Assembly.GetType(nameSpace + "." + className, throwOnError: true);
        return (T)Activator.CreateInstance(type, provider.DBConnectionString);
    }
}
