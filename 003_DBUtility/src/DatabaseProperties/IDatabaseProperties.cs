namespace DBUtility.DatabaseProperties
{
    /// <summary>The connection settings of one database, read from the options.</summary>
    public interface IDatabaseProperties
    {
        string ProviderName { get; }
        string UserName { get; }
        string Password { get; }
        string ServerName { get; }
        long? Port { get; }
        string InstanceName { get; }
        string ConnectionString { get; }
        long ConnectionTimeoutSeconds { get; }
        string DisplayableConnectionString { get; }
        void InitializeProperties(DBUtilityOptions pOptions);
    }
}
