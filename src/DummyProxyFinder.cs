using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
  public class DummyProxyFinder
  {
    public static void FindProxies(ArraySegment<byte> buffer, ref int offset, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      int int32 = BitConverter.ToInt32(buffer.Array, offset);
      if (proxies.ContainsKey(int32))
        proxies[int32][0] = proxies[int32][0] + 1;
      else
        proxies.Add(int32, new List<int>()
        {
          1,
          endpoint.GetModuleId("licenses"),
          1
        });
      offset += 4;
    }
  }
}
