namespace Ixvera.IFace.Licenses
{
  /// <summary>
  /// Method Id list.
  /// Method ids are used as unique identifiers for protocol functions
  /// </summary>
  public enum MethodId : int
  {
    /// <summary>
    /// Both protocol ends must agree on these numbers, so never renumber.
    /// </summary>
    DUMMY__CONNECT = 0,
    DUMMY__REMOVE_REF = 1,
    DUMMY_DUMMY = 2,
  }
}
