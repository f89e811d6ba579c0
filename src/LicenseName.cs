/*
 * Names the licenses that can be sent over this interface. No explicit values are set, so each
 * name takes its position counting from 0, as the trailing comments record; for example, DpXps is
 * 5. Inserting or reordering names shifts the value of every name after them, and so the ints
 * LicenseNameMarshaller writes, so both ends of a connection must use the same order.
 */
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
    public enum LicenseName
    {
        Base //= 0
        ,DpPs //= 1
        ,DpAppePdf //= 2
        ,DpPpml //= 3
        ,DpPcl //= 4
        ,DpXps //= 5
        ,TpPcl //= 6
        ,TpIpds //= 7
        ,TpIpdspdf //= 8
        ,Scan2file //= 9
        ,Eshredding //= 10
        ,Streaming //= 11
        ,Dplink //= 12
        ,FontJapanese //= 13
        ,FontSimplifiedChinese //= 14
        ,FontTraditionalChinese //= 15
        ,FontKorean //= 16
        ,KodakTicket //= 17
        ,MultipleQueues //= 18
        ,Docbox //= 19
        ,PageProgramming //= 20
        ,Accounting //= 21
        ,Schedule //= 22
        ,RemoteServices //= 23
        ,RemoteManager //= 24
        ,RemoteMeterReading //= 25
        ,ResetBillingCounters //= 26
        ,BlackSheets //= 27
        ,Micr //= 28
        ,ColorScanning //= 29
        ,ConfigurablePoc //= 30
        ,CanonServiceInteroperability //= 31
        ,AdvancedColorManagement //= 32
        ,AppeTrapping //= 33
        ,ExtendedKom //= 34
        ,RegionCn //= 35
        ,RegionKr //= 36
        ,IntegrityCheck //= 37
        ,VolumePac //= 38
        ,TunableProcessJetxx0 //= 39
        ,Mo7Ink //= 40
        ,RollPlanner //= 41
        ,EncryptedDisk //= 42
        ,PinCuring //= 43
        ,EcoMode //= 44
    }
}
