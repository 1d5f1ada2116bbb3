using System;

namespace QWPlatform.DataIntface.Database
{
    /// <summary>
    /// A data-access provider: its connection string and the namespaces in which the platform finds
    /// its builder and transaction classes.
    /// </summary>
    public interface IDataProvider
    {
        string DBConnectionString { get; set; }
        void DatabaseConnection(string connStr);
        string GetDALAssemblyNameSpace();
        string GetDALAssemblyNameTransSpace();
    }

    public delegate void OnTableChangeEventHandler(object sender, EventArgs e);
}
