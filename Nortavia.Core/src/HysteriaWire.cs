/*
 * Validates host:port text, builds Hysteria2 TCP request headers, and splits, parses and
 * reassembles UDP datagram fragments. Every path checks addresses through Address, so anything
 * Fragment emits also passes Parse. Assembler keeps fragment state between calls, measured against
 * a clock value the caller supplies.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Nortavia.Core;

public static class HysteriaWire {
  /// <summary>
  /// Requires 1 to 2048 printable ASCII characters with no spaces, and a port from 1 to 65535 after
  /// the last colon; that colon cannot be the first character.
  /// </summary>
  static byte[] Address(string value) {
    if (value.Length > 2048 || value.Length == 0 || value.Any(c => c<33 || c>126))
      throw new InvalidDataException("HY2_ADDRESS");
    int i=value.LastIndexOf(':');
    if (i<1 || !int.TryParse(value[(i+1)..],out int port) || port<1 || port>65535)
      throw new InvalidDataException("HY2_PORT");
    return Encoding.UTF8.GetBytes(value);
  }
  public static byte[] Tcp(string address,byte[] padding) {
    byte[] a=Address(address);
    if (padding.Length>4096) throw new InvalidDataException("HY2_PADDING");
    return Tls13.Join(Http3Wire.Values(0x401,(ulong)a.Length),a,Http3Wire.Integer((ulong)padding.Length),padding);
  }
  public static List<byte[]> Fragment(uint session,ushort packet,string address,byte[] data,int maximum) {
    byte[] a=Address(address);
    if (data.Length>65507) throw new InvalidDataException("HY2_UDP_SIZE");
    // Payload room is maximum minus the 8-byte header, the length prefix and the address. With
    // maximum 1200, a 10-byte address and a one-byte prefix, room is 1181, so 3000 bytes split
    // into 1181, 1181 and 638.
    int room=maximum-8-Http3Wire.Integer((ulong)a.Length).Length-a.Length;
    if (room<=0) throw new InvalidDataException("HY2_DATAGRAM_SIZE");
    // Empty data still yields one frame with no payload; index and count are single header bytes,
    // which is why the cap is 255.
    int count=Math.Max(1,(data.Length+room-1)/room);
    if (count>255) throw new InvalidDataException("HY2_FRAGMENT_LIMIT");
    List<byte[]> frames=[];
    for (int i=0;i<count;i++) {
      byte[] header=new byte[8];
      IpPacket.Put32(header,0,session);
      IpPacket.Put16(header,4,packet);
      header[6]=(byte)i;header[7]=(byte)count;
      frames.Add(Tls13.Join(header,Http3Wire.Integer((ulong)a.Length),a,data[(i*room)..Math.Min(data.Length,(i+1)*room)]));
    }
    return frames;
  }
  public static Datagram Parse(byte[] bytes) {
    var c=new Http3Wire.Cursor(bytes);
    uint session=IpPacket.U32(c.Take(4));
    ushort packet=(ushort)IpPacket.U16(c.Take(2));
    int index=c.Octet(),count=c.Octet();
    ulong addressLength=c.Integer();
    if (addressLength>2048 || addressLength==0 || count==0 || index>=count) throw new InvalidDataException("HY2_FRAGMENT");
    // The strict decoder throws on invalid UTF-8, and then Address applies the same rules used
    // when sending.
    string address=new UTF8Encoding(false,true).GetString(c.Take((int)addressLength));Address(address);
    if (c.Remaining>65507) throw new InvalidDataException("HY2_UDP_SIZE");
    return new(session,packet,index,count,address,c.Take(c.Remaining));
  }
  public sealed class Assembler(){const int maxDatagram=65507,budget=1048576;sealed class Group(Datagram d,long now){public long Created=now;public string Address=d.Address;public byte[][] Parts=new byte[d.Count][];public int Size,Received;}readonly Dictionary<ulong,Group> groups=new();int buffered;
    public byte[]? Accept(Datagram d,long now){
      // On every call, groups older than 2000 clock units are pruned and their bytes are freed
      // from the 1 MiB buffered total.
      foreach (var stale in groups.Where(p=>now-p.Value.Created>2000).ToArray()) {buffered-=stale.Value.Size;groups.Remove(stale.Key);}
      if (d.Count==1) return d.Data;
      // Session 1 with packet 2 gives key 0x10002.
      ulong key=((ulong)d.Session<<16)|d.Packet;
      if (!groups.TryGetValue(key,out Group? g)) {
        if (groups.Count>=64) throw new InvalidDataException("HY2_ASSEMBLY_LIMIT");
        g=new(d,now);groups.Add(key,g);
      }
      if (g.Parts.Length!=d.Count || g.Address!=d.Address){groups.Remove(key);buffered-=g.Size;throw new InvalidDataException("HY2_FRAGMENT_CONFLICT");}
      // An identical repeat is ignored, while different bytes at an index that is already filled
      // are a conflict.
      var existing=g.Parts[d.Index];if (existing!=null) return existing.SequenceEqual(d.Data)?null:throw new InvalidDataException("HY2_FRAGMENT_CONFLICT");
      if (g.Size+d.Data.Length>maxDatagram || buffered+d.Data.Length>budget) throw new InvalidDataException("HY2_ASSEMBLY_LIMIT");
      g.Parts[d.Index]=d.Data;g.Size+=d.Data.Length;g.Received++;buffered+=d.Data.Length;
      if (g.Received!=g.Parts.Length) return null;
      groups.Remove(key);buffered-=g.Size;return g.Parts.SelectMany(x=>x).ToArray();
    }
  }
  /// <summary>
  /// Ports must match as text and the hosts must parse as equal IPs, so "[::1]:53" equals
  /// "[0:0:0:0:0:0:0:1]:53"; host names match only when exactly equal.
  /// </summary>
  public static bool SameAddress(string expected,string actual) {
    if (expected==actual) return true;
    int e=expected.LastIndexOf(':'),a=actual.LastIndexOf(':');
    return e>=1 && a>=1 && expected[(e+1)..]==actual[(a+1)..] && IPAddress.TryParse(expected[..e].Trim('[',']'),out IPAddress? ea) && IPAddress.TryParse(actual[..a].Trim('[',']'),out IPAddress? aa) && ea.Equals(aa);
  }
  public sealed record Datagram(uint Session,ushort Packet,int Index,int Count,string Address,byte[] Data);
}
