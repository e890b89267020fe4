namespace DBUtility.DatabaseProperties
{
    /// <summary>The connection settings of one database, read from the options.</summary>
    public interface IDatabaseProperties
    {
        string ProviderName { get; }
        string UserName { get; }
        string ConnectionString { get; }
        string DisplayableConnectionString { get; }
        void InitializeProperties(DBUtilityOptions pOptions);
    }
}
