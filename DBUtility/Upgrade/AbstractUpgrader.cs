namespace DBUtility.Upgrade
{
  using System;
  using log4net;

  using Chillitom;

  /// <summary>Base class for upgraders that move the database from one version to another.</summary>
  internal abstract class AbstractUpgrader : IUpgrader
  {
    /// <summary>The database version this implementation will upgrade from via UpgradesFrom</summary>
    protected DatabaseVersion upgradesFrom;

    /// <summary>The database version this implementation will upgrade to via UpgradesTo</summary>
    protected DatabaseVersion upgradesTo;

    /// <summary>The upgrade description</summary>
    protected string description;

    /// <summary>The upgrade environment</summary>
    protected IUpgradeEnvironment upgradeEnvironment;

    /// <summary>Creates an instance of an abstract upgrader</summary>
    public AbstractUpgrader(string pUpgradesFrom, string pUpgradesTo, string pDescription)
    {
      // Both versions are parsed here, so a malformed version string makes construction throw.
      upgradesFrom = new DatabaseVersion(pUpgradesFrom);
      upgradesTo   = new DatabaseVersion(pUpgradesTo);
      description  = pDescription;
    }

    #region IUpgrader Members

    /// <summary>Fetch the database version that this implementation will upgrade from.</summary>
    public DatabaseVersion UpgradesFrom
    {
      get { return upgradesFrom; }
    }

    /// <summary>Fetch the database version that this implementation will upgrade to.</summary>
    public DatabaseVersion UpgradesTo
    {
      get { return upgradesTo; }
    }

    /// <summary>Get the upgrade description.</summary>
    public string Description
    {
      get { return description; }
    }

    /// <summary>Get or set the upgrade environment.</summary>
    public IUpgradeEnvironment UpgradeEnvironment
    {
      get { return upgradeEnvironment; }
      set { upgradeEnvironment = value; }
    }

    /// <summary>Execute the upgrade.</summary>
    ///
    /// <param name="pUpgradeEnvironment">Upgrade parameters</param>
    public abstract void Upgrade(IUpgradeEnvironment pUpgradeEnvironment);

    /// <summary>Check to see if database is in a valid state (if required) and if upgrade is needed</summary>
    ///
    /// <param name="pUpgradeEnvironment">Upgrade parameters</param>
    /// <returns>TRUE if the database should be modified during the upgrade.</returns>
    public abstract bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment);

    #endregion

    #region Object Override

    /// <inheritdoc/>
    public override string ToString()
    {
      return upgradesFrom + " -> " + upgradesTo + " - " + description;
    }

    #endregion
  }
}
