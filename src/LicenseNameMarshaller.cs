/*
 * Writes a LicenseName as its 4-byte int value and reads it back with a cast. Decode does no range
 * check, so an int with no named member, such as 45, still decodes.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
    public static class LicenseNameMarshaller
    {

        public static int SizeOf(LicenseName value)
        {
            int size = 0;
            size += sizeof(int); // enum
            return size;
        }
 
        public static void Encode(BinaryWriter toSend, LicenseName value, ConnectionHandler ch)
        {
            toSend.Write((int)value);
        }
 
        public static LicenseName Decode(BinaryReader data, ConnectionHandler ch)
        {
            LicenseName result = (LicenseName)data.ReadInt32();
            return result;
        }
    }
}
