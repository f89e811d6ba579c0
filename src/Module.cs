///<summary>Name for this module.</summary>
internal struct Defines
{
    /// <summary>
    /// This must equal the "LICENSES" literal that RegisterServerImpl and ConnectImpl receive.
    /// </summary>
    public const string ModuleName = "LICENSES";
}
