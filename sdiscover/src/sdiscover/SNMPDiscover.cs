/*
 * Scans IPv4 ranges over SNMP for devices that answer a page-count query, logs them, then merges
 * the results into address lists. Main reads ranges from iprange.txt, or falls back to the host's
 * own subnets, and passes each range to StartDiscover. StartDiscover keeps up to NUMTHREADS
 * ProbeThread objects running at once and polls their iFinish and iIsPrinter flags. Each
 * ProbeThread builds an SNMPPacket GetRequest, sends it through SNMPSocket over UDP and reads the
 * parsed reply's Value, with SNMPPacket encoding and decoding the BER layout by hand. After
 * scanning, MergeIplst combines the log with other result files, deduplicating through the shared
 * arrIplst, rotates iphistory.txt and writes iplst.txt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.VisualBasic;
using sdiscover.Properties;

/*
 * class SNMPPacket    
 * class Application    
 * class ProbeThread    
 * class SNMPSocket    
 */
namespace sdiscover
{
/// <summary>
/// Holds one SNMP message with a single variable binding. For a request, set PacketType, Community
/// and ObjectID, then call GetBytes. For a reply, pass the received datagram to the byte-array
/// constructor to fill the fields.
/// </summary>
public class SNMPPacket
{
        public long Version;
        public string Community;
        public SnmpType PacketType;
        /// <summary>
        /// A zero value is replaced with 1 by GetBytes before encoding.
        /// </summary>
        public long RequestID;
        /// <summary>
        /// Error status from a reply; when it is non-zero the constructor leaves Value null.
        /// </summary>
        public long Error;
        public long Index;
        public string ObjectID;
        /// <summary>
        /// BER tag of the reply value; Value holds a long, string or TimeSpan depending on it, or
        /// null when the reply carries an error or parsing stopped early.
        /// </summary>
        public SnmpType ValueType;
        public object Value;

        public SNMPPacket()
        {
        }

        /// <summary>
        /// Walks the reply in the fixed order of a single-varbind response: outer sequence,
        /// version, community, response PDU, request ID, error status, error index, varbind list,
        /// varbind, OID, value. Pos is shared by every GetSNMP helper, and each helper checks its
        /// tag and advances Pos past what it read, so these calls must stay in this order.
        /// </summary>
        public SNMPPacket(ref byte[] Packet)
        {
            // Any exception, such as an unexpected tag or a short buffer, is swallowed. Fields
            // parsed before the failure keep their values and the rest stay at defaults, so
            // callers then see Value as null.
            try
            {
                int Pos = 0;

                GetSNMPSequence(ref Packet, ref Pos, (int )SnmpType.Sequence);
                Version = GetSNMPInteger(ref Packet, ref Pos);
                Community = GetSNMPString(ref Packet, ref Pos);
                // Only a GetResponse PDU tag is accepted here; any other PDU type throws and ends
                // parsing.
                GetSNMPSequence(ref Packet, ref Pos, (int )SnmpType.GetResponsePDU);
                RequestID = GetSNMPInteger(ref Packet, ref Pos);
                Error = GetSNMPInteger(ref Packet, ref Pos);
                Index = GetSNMPInteger(ref Packet, ref Pos);
                // The varbind list and the single varbind are entered rather than skipped: only
                // their headers are consumed, so Pos lands on the OID.
                GetSNMPSequence(ref Packet, ref Pos, (int )SnmpType.Sequence);
                GetSNMPSequence(ref Packet, ref Pos, (int )SnmpType.Sequence);
                ObjectID = GetSNMPObjectID(ref Packet, ref Pos);
                ValueType = 0;
                Value = null;
                if (Error == 0L)
                {
                    // Peeks at the tag without advancing; each reader below checks it again and
                    // moves Pos itself.
                    ValueType = (SnmpType )Packet[Pos];
                    switch ( ValueType)
                    {
                        case SnmpType.Boolean:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.Integer:
                            Value = GetSNMPInteger(ref Packet, ref Pos);
                            break;
                        case SnmpType.OctetString:
                            Value = GetSNMPString(ref Packet, ref Pos);
                            break;
                        case SnmpType.Null:
                            Value = GetSNMPNull(ref Packet, ref Pos);
                            break;
                        case SnmpType.ObjectIdentifier:
                            Value = GetSNMPObjectID(ref Packet, ref Pos);
                            break;
                        case SnmpType.IPAddress:
                            Value = GetSNMPIPAddress(ref Packet, ref Pos);
                            break;
                        case SnmpType.Counter32:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.Gauge:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.TimeTicks:
                            // TimeTicks count hundredths of a second and a TimeSpan tick is 100
                            // ns, so each unit is 100000 ticks. For example, 250 TimeTicks become
                            // 25,000,000 ticks, which is 2.5 seconds.
                            Value = new TimeSpan(GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType) * 100000);
                            break;
                        case SnmpType.Opaque:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.NetAddress:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.Counter64:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        case SnmpType.UInt32:
                            Value = GetSNMPInteger(ref Packet, ref Pos, (byte )ValueType);
                            break;
                        // Tags not listed, such as BitString, are returned as a hyphenated hex
                        // string of their contents.
                        default:
                            Value = GetSNMPBinary(ref Packet, ref Pos);
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Encodes the packet as a request with one varbind whose value is Null. Each field is
        /// encoded first so its length is known. The sequence headers are then built from those
        /// lengths, and everything is copied into one array in wire order.
        /// </summary>
        public byte[] GetBytes()
        {
            if (RequestID == 0L)
            {
                RequestID = 1L;
            }

            byte[] vbtVersion = SNMPInteger(Version);
            byte[] vbtCommunity = SNMPString(Community);
            byte[] vbtRequestID = SNMPInteger(RequestID);
            byte[] vbtError = SNMPInteger(Error);
            byte[] vbtIndex = SNMPInteger(Index);

            byte[] vbtObjectID = SNMPObjectID(ObjectID);
            // Requests always carry a Null value; the Value field is not encoded.
            byte[] vbtValue =SNMPNull();

            // The extra 8 bytes are the four sequence headers (message, PDU, varbind list,
            // varbind) at two bytes each, a tag plus a one-byte length. The fixed counts below
            // hold only while each of those headers is that short.
            byte[] vbtPacket = new byte[ 8 + vbtVersion.Length + vbtCommunity.Length + vbtRequestID.Length + vbtError.Length + vbtIndex.Length + vbtObjectID.Length + vbtValue.Length ];

            // The message header's length excludes its own two bytes.
            byte[] vbtDatagram = SNMPSequence(( long )SnmpType.Sequence, vbtPacket.Length - 2);
            // PDU contents are the three integers, the varbind list and varbind headers (2 + 2),
            // the OID and the 2-byte Null, hence 6 plus the variable parts.
            int DatagramLen = 6 + vbtRequestID.Length + vbtError.Length + vbtIndex.Length + vbtObjectID.Length;
            byte[] vbtPacketType = SNMPSequence((long)PacketType, DatagramLen);
            // A varbind is the OID plus the 2-byte Null; the list adds the varbind's own 2-byte
            // header, giving 4 plus the OID.
            int VarbindLen = 2 + vbtObjectID.Length;
            byte[] vbtVarbind = SNMPSequence(( long )SnmpType.Sequence, VarbindLen);
            int VarbindListLen = 4 + vbtObjectID.Length;
            byte[] vbtVarbindList = SNMPSequence(( long )SnmpType.Sequence, VarbindListLen);


            // Copy order must match the BER nesting: each header comes before the contents it
            // encloses, and the varbind list and varbind headers sit directly before the OID.
            int Pos = 0;
            Buffer.BlockCopy(vbtDatagram, 0, vbtPacket, Pos, vbtDatagram.Length);
            Pos = Pos + vbtDatagram.Length;
            Buffer.BlockCopy(vbtVersion, 0, vbtPacket, Pos, vbtVersion.Length);
            Pos = Pos + vbtVersion.Length;
            Buffer.BlockCopy(vbtCommunity, 0, vbtPacket, Pos, vbtCommunity.Length);
            Pos = Pos + vbtCommunity.Length;
            Buffer.BlockCopy(vbtPacketType, 0, vbtPacket, Pos, vbtPacketType.Length);
            Pos = Pos + vbtPacketType.Length;
            Buffer.BlockCopy(vbtRequestID, 0, vbtPacket, Pos, vbtRequestID.Length);
            Pos = Pos + vbtRequestID.Length;
            Buffer.BlockCopy(vbtError, 0, vbtPacket, Pos, vbtError.Length);
            Pos = Pos + vbtError.Length;
            Buffer.BlockCopy(vbtIndex, 0, vbtPacket, Pos, vbtIndex.Length);
            Pos = Pos + vbtIndex.Length;
            Buffer.BlockCopy(vbtVarbindList, 0, vbtPacket, Pos, vbtVarbindList.Length);
            Pos = Pos + vbtVarbindList.Length;
            Buffer.BlockCopy(vbtVarbind, 0, vbtPacket, Pos, vbtVarbind.Length);
            Pos = Pos + vbtVarbind.Length;
            Buffer.BlockCopy(vbtObjectID, 0, vbtPacket, Pos, vbtObjectID.Length);
            Pos = Pos + vbtObjectID.Length;
            Buffer.BlockCopy(vbtValue, 0, vbtPacket, Pos, vbtValue.Length);
            Pos = Pos + vbtValue.Length;

            return vbtPacket;
        }

        /// <summary>
        /// Prepends a BER length to B, keeping B's existing contents after it. For Len = 5 a single
        /// byte 0x05 is inserted at the front. When more than one byte is needed to hold Len,
        /// further bytes follow it, and a byte with the high bit set is inserted first.
        /// </summary>
        private void AddSNMPLength(ref ArrayList B, int Len)
        {
            int Pos = 0;

            B.Insert(Pos++, ( byte )(Len & 0xff));
            Len = Len >> 8;

            for (;  Len != 0; Len = Len >> 8)
            {
                B.Insert(Pos++, ( byte )(Len & 0xff));
            }

            if (Pos > 1)
            {
                B.Insert(0, ( byte )(B.Count | 0x80));
            }
        }

        /// <summary>
        /// Emits the tag, the length and the big-endian value bytes with no leading zero bytes. For
        /// example, 300 gives 0x01 0x2C, so the result is 02 02 01 2C. The do-while ensures that 0
        /// still yields one content byte: 02 01 00.
        /// </summary>
        private byte[] SNMPInteger(long Val)
        {
            ArrayList bytes = new ArrayList();

            do
            {
                bytes.Insert(0, ( byte )(Val & 0xff));
                Val = Val >> 8;
            }
            while (! (Val == 0));

            AddSNMPLength(ref bytes, bytes.Count);

            byte[] vbtSNMPInteger = new byte[1 + bytes.Count];
            int Pos = 0;

            vbtSNMPInteger[Pos++] = (byte )SnmpType.Integer;
            for (int i = 0; i <= bytes.Count - 1; i++)
            {
                vbtSNMPInteger[Pos++] = ( byte )bytes[i];
            }

            return vbtSNMPInteger;
        }

        /// <summary>
        /// Encodes Val as ASCII after the OctetString tag and length; the length is the character
        /// count, which equals the byte count for ASCII text.
        /// </summary>
        private byte[] SNMPString(string  Val)
        {
            ArrayList B = new ArrayList();

            AddSNMPLength(ref B, Val.Length);

            byte[] S = new byte[1 + B.Count + Val.Length];

            int Pos = 0;

            S[Pos++] = (byte )SnmpType.OctetString;
            for (int i = 0; i <= B.Count - 1; i++)
            {
                 S[Pos++] = ( byte )B[i];
            }


            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(Val), 0, S, Pos, Val.Length);

            return S;
        }

        /// <summary>
        /// BER Null is its tag followed by a zero length, two bytes in all.
        /// </summary>
        private byte[] SNMPNull()
        {
            byte[] N = new byte[2];
            N[0] = (byte )SnmpType.Null;
            N[1] = 0;
            return N;
        }

        /// <summary>
        /// The first two arcs 1.3 are packed into one number, 40 * 1 + 3 = 43, as BER requires.
        /// Only the 1.3 prefix is handled; both OIDs in ProbeThread start with it.
        /// </summary>
        private byte[] SNMPObjectID(string Val)
        {
            if (Val.StartsWith("1.3"))
            {
                Val = "43" + Val.Substring(3);
            }

            ArrayList B = new ArrayList();

            string[] Parts = Val.Split('.');
            int Pos = 0;
            // Each arc becomes base-128 digits, most significant first, with the high bit set on
            // every byte but the last. For 300: 300 & 0x7f = 44 goes in as 0x2C, then 300 >> 7 = 2
            // is inserted before it as 0x82, giving 82 2C. Inserting at Pos keeps the higher
            // digits ahead of the lower ones within this arc only.
            for (int i = 0; i <= Parts.Length - 1; i++)
            {
                int Part = Convert.ToInt32(Parts[i]);

                B.Insert(Pos, ( byte )(Part & 0x7f));
                Part = Part >> 7;

                for (; Part != 0; Part = Part >> 7)
                {
                    B.Insert(Pos, ( byte )((Part & 0x7f) | 0x80));
                }

                // Pos moves to the end so the next arc's digits start after this one.
                Pos = B.Count;
            }

            AddSNMPLength(ref B, B.Count);

            byte[] OID = new byte[1 + B.Count];

            Pos = 0;
            OID[Pos++] = (byte )SnmpType.ObjectIdentifier;
            for (int i = 0; i <= B.Count - 1; i++)
            {
                OID[Pos++] = ( byte )B[i];
            }
            return OID;
        }

        /// <summary>
        /// Builds only a header, the tag plus the length; the caller copies the contents after it.
        /// Tag may be Sequence or a PDU tag.
        /// </summary>
        private byte[] SNMPSequence(long Tag, int Len)
        {
            ArrayList B = new ArrayList();
            AddSNMPLength(ref B, Len);

            byte[] Sequence = new byte[1 + B.Count];

            int Pos = 0;

            Sequence[Pos++] = ( byte )Tag;
            for (int i = 0; i <= B.Count - 1; i++)
            {
                Sequence[Pos++] = ( byte )B[i];
            }

            return Sequence;
        }

        /// <summary>
        /// Reads a BER length at Pos and leaves Pos on the first content byte. A first byte above
        /// 0x80 gives, in its low seven bits, the count of big-endian length bytes that follow, so
        /// 82 01 2C reads as 300. A smaller first byte is the length itself.
        /// </summary>
        private int GetSNMPLength(ref byte[] Packet, ref int Pos)
        {
            int Len;

            Len = Packet[Pos++];
            if (Len > 0x80)
            {
                int Count = Len & 0x7f;
                Len = 0;
                for (int i = 0; i <= Count - 1; i++)
                {
                    Len = (Len << 8) + Packet[Pos++];
                }
            }

            return Len;
        }

        /// <summary>
        /// Reads tag 0x02, a length and that many big-endian bytes. No sign extension is applied,
        /// so a single byte FF reads as 255. A different tag throws, which ends the constructor's
        /// parse.
        /// </summary>
        private long GetSNMPInteger(ref byte[] Packet, ref int Pos)
        {
            int Len;
            long Val = 0L;

            if (Packet[Pos++] != (byte )SnmpType.Integer)
            {
                throw( new Exception("ASN.1 Integer expected."));
            }

            Len = GetSNMPLength(ref Packet, ref Pos);

            for (int i = 0; i <= Len - 1; i++)
            {
                Val = (Val << 8) + Packet[Pos++];
            }

            return Val;
        }

        /// <summary>
        /// Works like the other overload but checks the caller's tag; the constructor uses it for
        /// Boolean, Counter32, Gauge, TimeTicks and the other integer-like application types.
        /// </summary>
        private long GetSNMPInteger(ref byte[] Packet, ref int Pos, int Tag)
        {
            int Len;
            long Val = 0L;

            if (Packet[Pos++] != Tag)
            {
                throw( new Exception("ASN.1 Integer " + string.Format("0x{0:x}", Tag) + " expected."));
            }

            Len = GetSNMPLength(ref Packet, ref Pos);

            for (int i = 0; i <= Len - 1; i++)
            {
                Val = (Val << 8) + Packet[Pos++];
            }

            return Val;
        }

        /// <summary>
        /// Decodes an OctetString in one of three ways, tried in order: as a packed date and time,
        /// as hyphenated hex for short binary values, or as ASCII text. In every returned case Pos
        /// ends just past the contents.
        /// </summary>
        private string GetSNMPString(ref byte[] Packet, ref int Pos)
        {
            int Len;
            string Str;
            if (Packet[Pos++] != (byte )SnmpType.OctetString)
            {
                throw( new Exception("ASN.1 String expected."));
            }

            Len = GetSNMPLength(ref Packet, ref Pos);
            try
            {
                // The first eight content bytes are read as a two-byte big-endian year, then
                // month, day, hour, minute, second and a final byte. These indexes are read
                // regardless of Len; an index past the buffer end throws, and the catch falls
                // through to the other decodings.
                int iYear = Packet[Pos + 0] * 256 + Packet[Pos + 1];
                int iMonth = Packet[Pos + 2];
                int iDay = Packet[Pos + 3];
                if (iYear < 2020 && iYear > 1990 && iMonth < 13 && iDay < 32)
                {
                    int iHour = Packet[Pos + 4];
                    int iMinute = Packet[Pos + 5];
                    int iSecond = Packet[Pos + 6];
                    int iMillisecond = Packet[Pos + 7];
                    // Every part but the last is zero-padded to two digits. For example, month 3,
                    // day 9, hour 8, minute 5, second 7 and final byte 4 give -03-09 08:05:07.4
                    // after the year.
                    Str = iYear + "-" + (iMonth < 10 ?  "0" : "") + iMonth + "-" + (iDay < 10 ?  "0" : "") + iDay + " " + (iHour < 10 ?  "0" : "") + iHour + ":" + (iMinute < 10 ?  "0" : "") + iMinute + ":" + (iSecond < 10 ?  "0" : "") + iSecond + "." + iMillisecond;
                    Pos = Pos + Len;
                    return Str;
                }
            }
            catch
            {
            }

            Str = "";

            // Short values with a byte below 32 among all but their last byte are treated as
            // binary; BitConverter turns bytes 01 2C into "01-2C". The last byte is left out of
            // the test, so a text value ending in one control byte still reads as text.
            if (Len <= 8)
            {
                for (int i = Pos; i <= Pos + Len - 2; i++)
                {
                    if (Packet[i] < 32)
                    {
                        Str = BitConverter.ToString(Packet, Pos, Len);
                        break; 
                    }
                }
            }
            // Str is still empty when no control byte was found, when Len is over 8, or when the
            // value is empty; in those cases ASCII decoding is used.
            if (Str  == "")
            {
                Str = Encoding.ASCII.GetString(Packet, Pos, Len);
            }
            Pos = Pos + Len;
            return Str;
        }

        /// <summary>
        /// Checks the Null tag and skips one more byte, the zero length, then returns an empty
        /// string.
        /// </summary>
        private string GetSNMPNull(ref byte[] Packet, ref int Pos)
        {
            if (Packet[ Pos++ ] != ( byte )SnmpType.Null)
            {
                throw( new Exception("ASN.1 Null expected."));
            }

            Pos = Pos + 1;
            return "";
        }

        /// <summary>
        /// Decodes base-128 arcs: a byte with the high bit set continues the current arc, and a
        /// byte of 127 or less ends it. For example, 2B 06 01 decodes to 43.6.1, and the leading 43
        /// is turned back into 1.3, giving 1.3.6.1.
        /// </summary>
        private string GetSNMPObjectID(ref byte[] Packet, ref int Pos)
        {
            if (Packet[Pos++] != ( byte )
           SnmpType.ObjectIdentifier)
            {
                throw( new Exception("ASN.1 ObjectID expected."));
            }

            int Len = GetSNMPLength(ref Packet, ref Pos);

            string Str = "";
            for (int i = Pos; i <= Pos + Len - 1; i++)
            {
                int Val = 0;
                int Part;
                do
                {
                    Part = Packet[i];
                    Val = (Val << 7) + (Part & 0x7f);
                    if (Part <= 127)
                    {
                        break; 
                    }
                    // Advancing i here consumes the continuation bytes; the for loop's own
                    // increment then moves past the arc's final byte.
                    i++;
                }
                while (true);

                if (Str != "")
                {
                    Str = Str + ".";
                }
                Str = Str + Val;
            }

            if (Str.StartsWith("43"))
            {
                Str = "1.3" + Str.Substring(2);
            }

            // Pos is moved by Len once, after decoding, because the loop used only the local index
            // i.
            Pos = Pos + Len;
            return Str;
        }

        /// <summary>
        /// Consumes only the tag and length, leaving Pos at the first inner element so the caller
        /// parses the contents next. The constructor ignores the returned length.
        /// </summary>
        private int GetSNMPSequence(ref byte[] Packet, ref int Pos, int Tag)
        {
            int Len;

            if (Packet[Pos++] != ( byte )Tag)
            {
                throw( new Exception("ASN.1 " + string.Format("0x{0:x}", Tag) + " expected."));
            }

            Len = GetSNMPLength(ref Packet, ref Pos);
            return Len;
        }

        /// <summary>
        /// Joins each content byte as a decimal number, so four bytes give dotted-quad form.
        /// </summary>
        private string GetSNMPIPAddress(ref byte[] Packet, ref int Pos)
        {
            if (Packet[Pos++] != ( byte )SnmpType.IPAddress)
            {
                throw( new Exception("ASN.1 IPAddress expected."));
            }

            int Len = GetSNMPLength(ref Packet, ref Pos);
            string Str = "";
            for (int i = 0; i <= Len - 1; i++)
            {
                if (Str != "")
                {
                    Str = Str + ".";
                }
                Str = Str + Packet[Pos++];
            }
            return Str;
        }

        /// <summary>
        /// Skips the tag without checking it and returns the contents as hyphenated hex.
        /// </summary>
        private string GetSNMPBinary(ref byte[] Packet, ref int Pos)
        {
            Pos = Pos + 1;
            int Len = GetSNMPLength(ref Packet, ref Pos);
            string Str = BitConverter.ToString(Packet, Pos, Len);
            Pos = Pos + Len;
            return Str;
        }
    }
    /// <summary>
    /// The values are BER tag bytes: 1 to 6 are universal types, 48 (0x30) is the constructed
    /// Sequence, 64 to 71 are application types and 160 to 167 are context-specific PDU tags.
    /// </summary>
    public enum SnmpType
    {
        Boolean = 1,
        Integer = 2,
        BitString = 3,
        OctetString = 4,
        Null = 5,
        ObjectIdentifier = 6,
        Sequence = 48,
        IPAddress = 64,
        Counter32 = 65,
        Gauge = 66,
        TimeTicks = 67,
        Opaque = 68,
    NetAddress = 69,
        Counter64 = 70,
        UInt32 = 71,
        GetRequestPDU = 160,
        GetNextRequestPDU = 161,
        GetResponsePDU = 162,
        SetRequestPDU = 163,
        TrapPDUv1 = 164,
        GetBulkRequest = 165,
        InformRequest = 166,
        TrapPDUv2 = 167
    }

/// <summary>
/// Runs the scan and the merge as static methods that share its static fields; Main sets AppPath,
/// logfilepath and ini before any other method uses them.
/// </summary>
public class Application
{

        /// <summary>
        /// Size of the probe array for each subnet, which is the most probes StartDiscover keeps
        /// running at once.
        /// </summary>
        public const int  NUMTHREADS = 50;
        /// <summary>
        /// Milliseconds slept between probe launches and poll steps; Main replaces it with
        /// Settings.Default.WaitTime when that string is numeric.
        /// </summary>
        public static int waitTime  = 100;

        public static string logfilepath;
        public static string localSubnet;
        public static string AppPath;
        /// <summary>
        /// Deduplicated addresses collected by MergeIplst. CheckDuplicate searches this list, so it
        /// must be created before the first CheckDuplicate call.
        /// </summary>
        public static ArrayList arrIplst; 
        public static IniFile  ini; 

        private static void Main(string[] args)
        {

            //process current application path
            AppPath = AppDomain.CurrentDomain.BaseDirectory;

            
            // RunningInstance and the process-count test below both end the run before any file is
            // touched.
            Process thisProc = RunningInstance();  
            if ( thisProc != null)  
            {  
                System.Console.WriteLine("Previous instance running! End program");
                return;
            }
             
            // A second guard: it counts processes named after the entry assembly's file, and more
            // than one means another copy is running.
            int myProcessCount=Process.GetProcessesByName(Path.GetFileNameWithoutExtension( Assembly.GetEntryAssembly().Location)).Length;  
              
            if (myProcessCount > 1)  
            {  
                return;  
            }  

            //output log file
            logfilepath = AppPath + "discoverip.txt";

            try
            {
                //read sims.ini配置文件
                ini = new IniFile(  AppPath + "sims.ini"  );

                if (Information.IsNumeric(Settings.Default.WaitTime.Trim()))
                {
                    waitTime = Convert.ToInt32(Settings.Default.WaitTime.Trim());
                }


                if (File.Exists( logfilepath))
                {
                    // The log is recreated on each run; StartDiscover appends one line per device
                    // found.
                    File.Delete(logfilepath);
                }

                if ( File.Exists(AppPath + "iprange.txt") == true)
                {
                    FileStream iprangeFile = new FileStream(AppPath + "iprange.txt", FileMode.Open, FileAccess.Read);
                    StreamReader iprangeReader = new StreamReader(iprangeFile);

                    string iprange;

                    ArrayList arr = new ArrayList();

                    while ((iprange = iprangeReader.ReadLine()) != null)
                    {
                        arr.Add(iprange);
                    }
                    iprangeReader.Close();
                    iprangeFile.Close();

                    string[] arrRange ;
                    // Each line is expected as start,end. Lines with fewer than two comma fields
                    // are skipped, and any extra fields are ignored.
                    foreach (string istr in arr)
                    {
                        arrRange = istr.Split(',');
                        if (arrRange.Length > 1)
                        {
                            StartDiscover(arrRange[0].Trim(),arrRange[1].Trim());
                        }
                    }

                }
                else
                {
                   // With no range file, the subnets of this host's own IPv4 addresses are
                   // scanned.
                   LocalDiscover();
                }

                //merge record and backup every one block
                MergeIplst();

                // Written only when the scan and the merge reach this point without an exception.
                ini.IniWriteValue("Discover", "Last Discover", DateTime.Now.ToString());

            }
            catch (Exception e_error)
            {
                Console.WriteLine(e_error.Message);
                try
                {
                    string tmpError = DateTime.Now.ToString() + " " + e_error.Message;
                    // Messages over 251 characters are cut to their first 250 before being stored
                    // in sims.ini under Discover/Error.
                    if (tmpError.Length > 251)
                    {
                        tmpError = tmpError.Substring(0, 250);
                    }
                    ini.IniWriteValue("Discover", "Error", tmpError);
                }
                catch { }
            }

            System.Console.WriteLine("Main thread ending.");

        }
        //---------------------------------------------------------------------------
        private static void MergeIplst()
        {
            // Builds arrIplst from several files and writes it to iplst.txt. Sources are read in
            // this order: field 0 of discoverip.txt (this run's log), field 1 of simsresult.txt,
            // every line of the old iphistory.txt, then static.txt. Order matters because
            // CheckDuplicate drops any address already in the list, so earlier sources win and the
            // list keeps first-seen order.
            try
            {
                arrIplst = new ArrayList();

                FileStream myFile;
                string myText;
                string backText;

                //read last result file
                if (File.Exists(AppPath + "discoverip.txt"))
                {
                    myFile = new FileStream(AppPath + "discoverip.txt", FileMode.Open, FileAccess.Read);
                    StreamReader myF = new StreamReader(myFile);
                    while ((myText = myF.ReadLine()) != null)
                    {
                        backText = CheckDuplicate(myText, 0);
                        if (backText != "")
                        {
                            arrIplst.Add(backText);
                        }
                    }
                    myF.Close();
                    myFile.Close();
                }
                if (File.Exists(AppPath + "simsresult.txt"))
                {
                    myFile = new FileStream(AppPath + "simsresult.txt", FileMode.Open, FileAccess.Read);
                    StreamReader myF = new StreamReader(myFile);
                    while ((myText = myF.ReadLine()) != null)
                    {
                        backText = CheckDuplicate(myText, 1);
                        if (backText != "")
                        {
                            arrIplst.Add(backText);
                        }
                    }
                    myF.Close();
                    myFile.Close();
                }

                try
                {
                    // An empty history file is created when missing, so the rotation below has a
                    // file to move.
                    if ( ! File.Exists(AppPath +  "iphistory.txt"))
                    {
                        StreamWriter strmwr = new StreamWriter( File.Open(AppPath +  "iphistory.txt", FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite));
                        strmwr.Close();
                    }
                }
                catch { }


                //backup result file when more enough 
                if (File.Exists(AppPath + "iphistory.txt"))
                {
                    string p_iphistory = AppPath + "iphistory.txt";
                    string p_tmpfile = AppPath + "4oatmp.txt";
                    int rows = 0;
                    // irows is the count taken before old history lines are added; it sets the
                    // history size cap below.
                    int irows = arrIplst.Count;

                    if (File.Exists(p_tmpfile))
                    {
                        File.Delete(p_tmpfile);
                    }

                    // The old history is moved aside so the new file can be written under the same
                    // name, with this run's addresses at the top.
                    File.Move(p_iphistory, p_tmpfile);

                    StreamReader rTmpStream = new StreamReader(File.Open(p_tmpfile, FileMode.Open, FileAccess.Read));

                    StreamWriter wHistoryStream = new StreamWriter(File.Open(p_iphistory, FileMode.Create));

                    foreach (string arrString in arrIplst)
                    {
                        wHistoryStream.WriteLine(arrString);
                        rows = rows + 1;
                    }

                    // Every old line is checked for new addresses, but it is copied back only
                    // while rows is below 200 or below ten times irows; rows includes the new
                    // lines written above. With 30 current addresses the history is kept to 300
                    // lines, and with 5 to 200.
                    while ((myText = rTmpStream.ReadLine()) != null)
                    {
                        backText = CheckDuplicate(myText, 0);
                        if (backText != "")
                        {
                            arrIplst.Add(backText);
                        }
                        if (rows < 200 || rows < irows*10)
                        {
                            wHistoryStream.WriteLine(myText);
                        }
                        rows = rows + 1;
                    }
                    rTmpStream.Close();
                    wHistoryStream.Close();
                }

                if (File.Exists(AppPath + "static.txt"))
                {
                    myFile = new FileStream(AppPath + "static.txt", FileMode.Open, FileAccess.Read);
                    StreamReader myF = new StreamReader(myFile);
                    while ((myText = myF.ReadLine()) != null)
                    {
                        backText = CheckDuplicate(myText, 0);
                        if (backText != "")
                        {
                            // When the first field is a valid address not yet listed, the whole
                            // static.txt line is added, not just that trimmed field.
                            arrIplst.Add(myText);
                        }
                    }
                    myF.Close();
                    myFile.Close();

                }

                if (File.Exists(AppPath + "iplst.txt"))
                {
                    FileInfo fileInfo = new FileInfo(AppPath + "iplst.txt");
                    fileInfo.Delete();
                }

                // CreateNew requires that no file exists, hence the delete above.
                myFile = new FileStream(AppPath + "iplst.txt", FileMode.CreateNew);
                StreamWriter myStream = new StreamWriter(myFile);
                foreach (string arrString in arrIplst)
                {
                    myStream.WriteLine(arrString);
                }
                myStream.Close();
                myFile.Close();
            }
            catch (Exception e_error)
            {
                // Errors are reported as in Main: printed, then stored truncated in sims.ini.
                Console.WriteLine(e_error.Message);
                try
                {
                    string tmpError = DateTime.Now.ToString() + " " + e_error.Message;
                    if (tmpError.Length > 251)
                    {
                        tmpError = tmpError.Substring(0, 250);
                    }
                    ini.IniWriteValue("Discover", "Error", tmpError);
                }
                catch { }

            }

        }
        //---------------------------------------------------------------------------
        private static string CheckDuplicate(string iptext, int position)
        {
            // Returns the trimmed comma field at position when IPCompare.IsValidIp accepts it and
            // arrIplst holds no equal string; otherwise it returns an empty string. When the line
            // has too few fields, ip stays empty and the result is empty. Any exception also
            // yields an empty string.
            string ip = "";
            string[] fields;
            try
            {
                fields = iptext.Split(',');

                if (fields.Length > position)
                {
                    ip = fields[position].Trim();
                    if (!IPCompare.IsValidIp(ip))
                    {
                        return "";
                    }
                }
                foreach (string arrString in arrIplst)
                {
                    if (arrString == ip)
                    {
                        return "";
                    }
                }
            }
            catch
            {
                ip = "";
            }
            return ip;
        }
        //---------------------------------------------------------------------------
        private static void StartDiscover(string startAddress, string endAddress)
        {

            // Scans every address from startAddress to endAddress, letting only the third and
            // fourth octets vary; the first two octets of startAddress are used for all of them.
            // For a.b.1.10 to a.b.2.5 it probes a.b.1.10 through a.b.1.254, then a.b.2.1 through
            // a.b.2.5. When IPCompare.IsGreater reports the start after the end, nothing is
            // scanned.
            try
            {
                if (IPCompare.IsGreater(startAddress, endAddress))
                {
                    return;
                }

                string iip = endAddress.Substring(0, endAddress.LastIndexOf("."));
                int lastHost = Convert.ToInt32(endAddress.Substring(endAddress.LastIndexOf(".") + 1));
                int lastSubnet = Convert.ToInt32(iip.Substring(iip.LastIndexOf(".") + 1));

                iip = startAddress.Substring(0, startAddress.LastIndexOf("."));
                int firstHost = Convert.ToInt32(startAddress.Substring(startAddress.LastIndexOf(".") + 1));
                int firstSubnet = Convert.ToInt32(iip.Substring(iip.LastIndexOf(".") + 1));

                iip = iip.Substring(0, iip.LastIndexOf("."));

                for (int i = firstSubnet; i <= lastSubnet; i++)
                {
                    int j;

                    // Subnets between the first and the last run from .1 to .254.
                    j = (i == firstSubnet) ? firstHost : 1;
                    int jLast = (i == lastSubnet) ? lastHost : 254;

                    // Each third-octet value gets a fresh probe array. Slots left null when the
                    // range is shorter than NUMTHREADS are skipped by the null checks below.
                    ProbeThread[] probes = new ProbeThread[NUMTHREADS];

                    // Fill phase: starts up to NUMTHREADS probes, pausing waitTime between each; j
                    // ends one past the last address started.
                    for (int loopindex = 0; loopindex < probes.Length; loopindex++)
                    {
                        probes[loopindex] = new ProbeThread(iip + "." + i.ToString() + "." + j.ToString() );
                        Thread.Sleep(waitTime);
                        j++;
                        if (j > jLast|| j > 254)
                        {
                            break;
                        }
                    }

                    // Refill phase: each finished probe is logged if it found a printer, then
                    // replaced by a probe for the next address. This continues until every address
                    // up to jLast has been started, and the pass over the slots stops early once
                    // the range is used up.
                    while (j <= jLast && j < 255)
                    {
                        Console.Write(".");
                        for (int loopindex = 0; loopindex < probes.Length; loopindex++)
                        {
                            if (probes[loopindex] != null)
                            {
                                    if ( probes[loopindex].iFinish == 1)
                                    {
                                        if (probes[loopindex].iIsPrinter == 1)
                                        {
                                            StreamWriter dataFill = File.AppendText(logfilepath);
                                            // The log line is the address (the thread name), the
                                            // description and the page count, separated by commas;
                                            // MergeIplst later reads field 0 of this file.
                                            dataFill.WriteLine(probes[loopindex].thrd.Name + "," + probes[loopindex].DeviceDescr + "," + probes[loopindex].sPageCount);
                                            dataFill.Close();
                                        }
                                        probes[loopindex] = new ProbeThread(iip + "." + i.ToString() + "." + j.ToString() );
                                        j = j + 1;
                                        if (j > jLast || j > 254)
                                        {
                                            break;
                                        }
                                    }
                                    Thread.Sleep(waitTime);
                            }
                        }
                        Thread.Sleep(waitTime);
                    }

                    // Drain phase: after a pause of ten wait periods, each finished printer probe
                    // still in the array is logged. Probes replaced during refill were already
                    // logged there, and probes not finished by now are not logged.
                    Thread.Sleep(waitTime * 10);

                    for (int loopindex = 0; loopindex < probes.Length; loopindex++)
                    {
                        if (probes[loopindex] != null)
                        {
                            if ( probes[loopindex].iFinish == 1 && probes[loopindex].iIsPrinter == 1)
                            {
                                StreamWriter dataFill = File.AppendText(logfilepath);
                                dataFill.WriteLine(probes[loopindex].thrd.Name + "," + probes[loopindex].DeviceDescr + "," + probes[loopindex].sPageCount );
                                dataFill.Close();
                            }
                        }
                        Thread.Sleep(waitTime);
                    }


                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        //---------------------------------------------------------------------------
        private static void LocalDiscover()
        {
            // For each IPv4 address of this host, keeps its first three octets and scans .1 to
            // .254 under them. A host with several IPv4 addresses scans each one, and localSubnet
            // ends up holding the last.
            string iip = "";

            try
            {
                IPAddress[] ips;
                ips = Dns.GetHostAddresses(Dns.GetHostName());
                for (int i = 0; i < ips.Length; i++)
                {
                    if (ips[i].AddressFamily.ToString() == "InterNetwork")
                    {
                        iip = ips[i].ToString();
                        localSubnet = iip.Substring(0, iip.LastIndexOf("."));
                        StartDiscover(localSubnet + ".1",  localSubnet + ".254");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }
        //---------------------------------------------------------------------------
        public static Process RunningInstance()
        {
            // Looks for a process with this one's name and a different Id. A match is returned
            // only when this assembly's location, with forward slashes turned into backslashes,
            // equals the current process's main module file name.
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processes)
            {
                if ((process.Id != current.Id) && (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == current.MainModule.FileName))
                { 
                    return process;
                }
            }
            return null;
        }

    }
//---------------------------------------------------------------------------
class ProbeThread
{
        /// <summary>
        /// Probes one address on its own thread and reports through public fields that
        /// StartDiscover polls. iFinish becomes 1 when run ends, and iIsPrinter becomes 1 when the
        /// query for MIBPAGECOUNT returns a number.
        /// </summary>
        public const string MIBPAGECOUNT = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        public const string MIBDEVICE = "1.3.6.1.2.1.25.3.2.1.3.1";

        /// <summary>
        /// Its Name is the target address, which also serves as the address in the log line.
        /// </summary>
        public Thread thrd;
        /// <summary>
        /// Both flags are -1 until run sets them; run only ever sets them to 1.
        /// </summary>
        public int iIsPrinter = -1;
        public int iFinish = -1;
        public string DeviceDescr = "";
        public string sPageCount = "";


        /// <summary>
        /// The thread starts immediately, so the probe is already running when the constructor
        /// returns.
        /// </summary>
        public ProbeThread(string ip)
        {
            thrd = new Thread(new ThreadStart(this.run));
            thrd.Name = ip;
            thrd.Start();
        }
        /// <summary>
        /// Chooses a community, sends a Get for MIBPAGECOUNT and, if the reply's Value reads as
        /// numeric, records it and asks for MIBDEVICE. A timeout or any other exception is printed
        /// and still marks the probe finished, so StartDiscover can reuse the slot.
        /// </summary>
        private void run()
        {

            System.Console.WriteLine(thrd.Name + " starting.");
            // Community precedence: this default first, then sims.ini SNMP/community if its
            // trimmed value is longer than two characters, then Settings.Default.CommunityName if
            // non-empty, which overrides both.
            string ComName = "public";
            //read settings from ini.file
            string BaseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                if (File.Exists(BaseDirectory + "sims.ini"))
                {
                    try
                    {
                        //read sims.ini配置文件
                        IniFile ini = new IniFile(BaseDirectory + "sims.ini");

                        if (ini.IniReadValue("SNMP", "community").Trim().Length > 2)
                        {
                            ComName = ini.IniReadValue("SNMP", "community").Trim();
                        }
                    }
                    catch { }
                }

                SNMPSocket Socket = new SNMPSocket();
                // Must be set before the first Send, because SNMPSocket applies it only when it
                // creates its socket; a silent host then makes the receive fail after 2 seconds.
                Socket.SocketTimeout = 2000;

                if (Settings.Default.CommunityName.Trim() != "")
                {
                    ComName = Settings.Default.CommunityName.Trim();
                }

 
                SNMPPacket SNMP = new SNMPPacket();
                SNMP.PacketType = SnmpType.GetRequestPDU;
                SNMP.Community = ComName;
                SNMP.ObjectID = MIBPAGECOUNT;
                SNMP = Socket.Send(thrd.Name, SNMP);

                // A failed parse leaves Value null, which converts to an empty string that is not
                // numeric, so only hosts that answer with a number count as printers.
                if (Information.IsNumeric(Convert.ToString(SNMP.Value)))
                { 
                    iIsPrinter = 1;
                    System.Console.WriteLine(">>>> Found Device: {0}", thrd.Name);

                    sPageCount = Convert.ToString(SNMP.Value);

                    SNMP = new SNMPPacket();
                    SNMP.PacketType = SnmpType.GetRequestPDU;
                    SNMP.Community = ComName;
                    SNMP.ObjectID = MIBDEVICE;
                    SNMP = Socket.Send(thrd.Name, SNMP);
 
                    // Commas are replaced because the log line is comma-separated and MergeIplst
                    // splits it on commas.
                    DeviceDescr = Convert.ToString(SNMP.Value).Replace(",", "-");
                }
                iFinish = 1;

            }
            catch (Exception e)
            {
                System.Console.WriteLine("! " + thrd.Name + " " + e.Message);
                iFinish = 1;
            }

        }
    }
//---------------------------------------------------------------------------
    public class SNMPSocket
    {
        /// <summary>
        /// Sends one request over UDP to port 161 and waits for one reply, reusing its socket and
        /// resolved endpoint across calls. SocketTimeout, in milliseconds, is applied only when the
        /// socket is first created.
        /// </summary>
        public int SocketTimeout  = 3000;
        public EndPoint EndPoint;
        private Socket Socket;
        private IPEndPoint IPEndPoint;
        private string HostAddress;
        ~SNMPSocket()
        {
            if (Socket != null)
            {
                Socket.Close();
            }
        }
        public SNMPPacket Send(string Host, SNMPPacket SNMP)
        {
            // Name resolution runs only when Host changes, and the first address Dns returns is
            // used.
            if (HostAddress != Host)
            {
                IPEndPoint = new IPEndPoint(Dns.GetHostAddresses(Host)[0], 161);
                EndPoint = IPEndPoint;
                HostAddress = Host;
            }

            if (Socket == null)
            {
                // The socket is created on first use with send and receive timeouts, so a host
                // that never answers makes ReceiveFrom throw rather than block.
                Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, SocketTimeout);
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, SocketTimeout);
            }

            Socket.SendTo(SNMP.GetBytes(), IPEndPoint);

            // The reply goes into a 10 KB buffer and is parsed from its start; the parser takes
            // lengths from the data itself, not from the number of bytes received.
            byte[] Packet = new byte[10 * 1024];
            // EndPoint is passed by ref and receives the sender's address.
            Socket.ReceiveFrom(Packet, ref EndPoint);
            return new SNMPPacket(ref Packet);
        }
    }
}
