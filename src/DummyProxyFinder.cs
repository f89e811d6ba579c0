/*
 * Reads a four-byte proxy id from a reply and counts a reference to it in the shared proxy table,
 * which the endpoint releases when the socket closes.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
  public class DummyProxyFinder
  {
    public static void FindProxies(ArraySegment<byte> buffer, ref int offset, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      int stubId = BitConverter.ToInt32(buffer.Array, offset);
      // A repeated id only bumps the count at index 0, while a new id starts at 1.
      if (proxies.ContainsKey(stubId))
        proxies[stubId][0] = proxies[stubId][0] + 1;
      else
        proxies.Add(stubId, new List<int>()
        {
          1,
          endpoint.GetModuleId("licenses"),
          (int) MethodId.DUMMY__REMOVE_REF
        });
      offset += 4;
    }
  }
}
