/*
 * Advances the read offset past four bytes and leaves the proxy table unchanged.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
  public class LicenseNameProxyFinder
  {
    public static void FindProxies(ArraySegment<byte> buffer, ref int offset, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      offset += 4;
    }
  }
}
