/*
 * Skips a string stored as a four-byte length then its bytes; a length of 6 advances the offset by
 * 10.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
  public class StringProxyFinder
  {
    public static void FindProxies(ArraySegment<byte> buffer, ref int offset, Dictionary<int, List<int>> proxies, IModuleEndpoint endpoint)
    {
      int length = BitConverter.ToInt32(buffer.Array, offset);
      offset += 4 + length;
    }
  }
}
