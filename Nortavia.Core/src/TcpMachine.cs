/*
 * Runs the server side of one TCP connection with a device, starting from the device's SYN.
 * Receive checks each device segment against the sequence space, processes acknowledgements
 * (including duplicate-ACK fast recovery) and reassembles data. It returns Actions that carry
 * reply packets, in-order bytes for upstream, an end-of-input signal or closure. RemoteData,
 * RemoteEnd and RemoteFailure queue relayed bytes, and Flush cuts them into segments that fit the
 * smaller of the client window and cwnd. Tick drives persist probes, retransmission timeouts and
 * the failure deadline. Begin must send the SYN-ACK first, and Consumed must report bytes taken
 * upstream so the advertised window reopens.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
namespace Nortavia.Core;
public sealed class TcpMachine{
 public const int Fin=1,Syn=2,Rst=4,Psh=8,Ack=16;readonly IpPacket template;readonly int mss,clientScale;readonly bool windowScaling;
 public const int DownloadBufferLimit=262144;
 /// <summary>
 /// Packet goes to the device, Upstream is in-order device data for the relay, End marks the
 /// device's FIN and Closed marks the connection as finished.
 /// </summary>
 public sealed record Action(byte[]? Packet=null,byte[]? Upstream=null,bool End=false,bool Closed=false);
 /// <summary>
 /// One unacknowledged segment. Retries counts both fast and timeout retransmissions, and
 /// TimeoutBackoffs only sets the timeout length.
 /// </summary>
 sealed class Flight{public uint Sequence;public int Flags,Retries,TimeoutBackoffs;public byte[] Data;public long Sent;public Flight(uint sequence,int flags,byte[] data,long sent){Sequence=sequence;Flags=flags;Data=data;Sent=sent;}}
 /// <summary>
 /// deferred holds out-of-order device data keyed by starting sequence, with at most 64 entries
 /// besides the in-order piece that Receive releases at once.
 /// </summary>
 readonly Queue<Flight> flight=new();readonly Dictionary<uint,byte[]> deferred=new();int downloadBufferLimit=DownloadBufferLimit;
 public int CurrentDownloadBufferLimit=>downloadBufferLimit;
 readonly Queue<byte[]> pending=new();int pendingOffset,pendingBytes;uint receiveNext,sendNext,sendUna;int clientWindow,cwnd,upstreamBuffered,duplicateAcks,peakFlight;bool fastRecovery;uint recoveryEnd;int recoveryThreshold;long fastRetransmissions,timeoutRetransmissions,windowUpdates,downloadBytes;uint? pendingFin;long lastAckProgressAt=long.MinValue;bool localEnded,remoteEnded,finSent,established,remoteFailed;long failureDeadline;const long MaxLocalPersistInterval=5000;long probeAt,probeInterval=1000;
 /// <summary>
 /// Raises the limit once, to 524288. It returns false if the connection is closed or the limit was
 /// already raised.
 /// </summary>
 public bool ExpandDownloadBuffer(){if(Closed||downloadBufferLimit!=DownloadBufferLimit)return false;downloadBufferLimit=512*1024;return true;}
 /// <summary>
 /// Closes silently, with no RST and no Action.
 /// </summary>
 public void Discard(){Closed=true;pending.Clear();pendingOffset=pendingBytes=0;flight.Clear();deferred.Clear();}
 public sealed record TransferMetrics(long DownloadBytes,long FastRetransmissions,long TimeoutRetransmissions,long WindowUpdates,int PeakFlight);
 public TransferMetrics Metrics=>new(downloadBytes,fastRetransmissions,timeoutRetransmissions,windowUpdates,peakFlight);
 public bool Closed{get;private set;}
 /// <summary>
 /// Bytes RemoteData may still accept: the limit minus unsent queued bytes minus bytes in flight,
 /// for example 262144-100000-50000=112144.
 /// </summary>
 public int RemoteCapacity=>Math.Max(0,downloadBufferLimit-pendingBytes-(int)Distance(sendNext,sendUna));
 /// <summary>
 /// Compares sequences modulo 2^32, so Less(0xFFFFFFF0,0x10) is true because the difference reads
 /// as -32.
 /// </summary>
 static bool Less(uint a,uint b)=>(int)(a-b)<0;
 static uint Distance(uint a,uint b)=>a-b;
 /// <summary>
 /// Receive window we advertise. It is unscaled, because our SYN-ACK offers shift 0. Both
 /// undelivered upstream bytes and deferred bytes count against it.
 /// </summary>
 int Window=>Math.Max(0,65535-upstreamBuffered-deferred.Values.Sum(x=>x.Length));
 /// <summary>
 /// flags&amp;23 must be exactly Syn, so a SYN with ACK, FIN or RST fails, and the segment must
 /// carry no payload. MSS defaults to 536, and only the first window-scale option counts, capped at
 /// 14. The SYN's window is stored unshifted.
 /// </summary>
 public TcpMachine(IpPacket syn,uint initial,int maximumPayload=1200){if(maximumPayload<64||maximumPayload>65475)throw new InvalidDataException("TCP_MSS_LIMIT");var data=syn.Payload;if(syn.Protocol!=6||(data[13]&23)!=Syn||data.Length!=data[12]>>4<<2)throw new InvalidDataException("TCP_SYN");template=syn;receiveNext=IpPacket.U32(data,4)+1;sendNext=sendUna=initial;clientWindow=IpPacket.U16(data,14);int advertised=536,scale=-1;for(int i=20;i<data.Length;){byte kind=data[i];if(kind==0)break;if(kind==1){i++;continue;}if(i+1>=data.Length||data[i+1]<2||i+data[i+1]>data.Length)throw new InvalidDataException("TCP_OPTION");if(kind==2){if(data[i+1]!=4)throw new InvalidDataException("TCP_MSS");advertised=IpPacket.U16(data,i+2);}if(kind==3){if(data[i+1]!=3)throw new InvalidDataException("TCP_WINDOW_SCALE");if(scale<0)scale=Math.Min(14,(int)data[i+2]);}i+=data[i+1];}
  // For example, an advertised MSS of 1460 with maximumPayload 1200 gives mss 1200 and an initial
  // cwnd of 12000.
  windowScaling=scale>=0;clientScale=Math.Max(0,scale);mss=Math.Clamp(advertised,64,maximumPayload);cwnd=mss*10;}
 /// <summary>
 /// Swaps the template's ports and always acknowledges receiveNext. The header is 20 bytes, 24 with
 /// MSS on SYN, and 28 when a NOP and window scale 0 are added.
 /// </summary>
 byte[] Frame(uint sequence,byte[] data,int flags){bool synchronise=(flags&Syn)!=0;var packet=new byte[(synchronise?(windowScaling?28:24):20)+data.Length];IpPacket.Put16(packet,0,template.DestinationPort);IpPacket.Put16(packet,2,template.SourcePort);IpPacket.Put32(packet,4,sequence);IpPacket.Put32(packet,8,receiveNext);packet[12]=(byte)(((synchronise?(windowScaling?7:6):5)<<4));packet[13]=(byte)flags;IpPacket.Put16(packet,14,Window);
  if(synchronise){packet[20]=2;packet[21]=4;IpPacket.Put16(packet,22,mss);if(windowScaling){packet[24]=1;packet[25]=3;packet[26]=3;packet[27]=0;}}
  data.CopyTo(packet,packet[12]>>4<<2);return template.Reply(packet);}
 Action Acknowledge()=>new(Frame(sendNext,Array.Empty<byte>(),Ack));
 /// <summary>
 /// Returns nothing if a SYN-ACK is already queued or the handshake is done. The queued SYN-ACK
 /// uses one sequence number and Tick retransmits it.
 /// </summary>
 public List<Action> Begin(long now){if(flight.Count>0||established)return new();var f=new Flight(sendNext++,Syn|Ack,Array.Empty<byte>(),now);flight.Enqueue(f);return new(){new(Frame(f.Sequence,f.Data,f.Flags))};}
 public List<Action> Receive(IpPacket packet,long now){if(Closed)return new();var data=packet.Payload;int offset=data[12]>>4<<2;if(offset<20||offset>data.Length)throw new InvalidDataException("TCP_HEADER");uint sequence=IpPacket.U32(data,4),acknowledgement=IpPacket.U32(data,8);byte flags=data[13];var body=data[offset..];
  // A reset counts only at exactly receiveNext; any other RST gets an ACK back instead.
  if((flags&Rst)!=0){if(sequence==receiveNext){Closed=true;return new(){new(Closed:true)};}return new(){Acknowledge()};}
  // A repeated SYN before the handshake ends gets the queued SYN-ACK again.
  if((flags&Syn)!=0){if(established||!flight.TryPeek(out var open))return new();return new(){new(Frame(open.Sequence,open.Data,open.Flags))};}
  // FIN takes one sequence number. end is the last byte occupied, and equals sequence for empty
  // segments.
  if((flags&Ack)==0)return new();int length=body.Length+((flags&Fin)!=0?1:0);uint end=sequence+(uint)Math.Max(0,length-1);int advertised=Math.Max(1,65535-upstreamBuffered);
  // Unacceptable TCP segments are discarded after replying with an ACK.
  if((Less(sequence,receiveNext)||Distance(sequence,receiveNext)>=advertised)&&(length<=0||Less(end,receiveNext)||Distance(end,receiveNext)>=advertised)||Less(sendNext,acknowledgement))return new(){Acknowledge()};
  // The handshake ends only on an ACK of exactly our SYN-ACK at the expected sequence; other
  // segments are dropped without reply.
  if(!established){if(acknowledgement!=sendNext||sequence!=receiveNext)return new();established=true;}
  bool sameWindow=clientWindow==IpPacket.U16(data,14)<<clientScale;
  var result=new List<Action>();
  // A window is taken only from ACKs that are not older than sendUna. A zero window arms the
  // persist timer and leaves fast recovery.
  if(!Less(acknowledgement,sendUna)){if(!sameWindow)windowUpdates++;clientWindow=IpPacket.U16(data,14)<<clientScale;if(clientWindow>0){probeAt=0;probeInterval=1000;}else{if(probeAt==0)probeAt=now+1000;fastRecovery=false;duplicateAcks=0;}}
  // Drops fully acknowledged flights, with SYN and FIN counting as one. A partial ACK trims the
  // head: a flight at 1000 with 1200 bytes, acknowledged to 1500, keeps 700 bytes from 1500 and
  // resets its retry counts.
  if(Less(sendUna,acknowledgement)){uint freed=Distance(acknowledgement,sendUna);sendUna=acknowledgement;lastAckProgressAt=now;duplicateAcks=0;while(flight.TryPeek(out var done)){int transport=done.Data.Length+((done.Flags&(Syn|Fin))!=0?1:0);if(!Less(sendUna,done.Sequence+(uint)transport))flight.Dequeue();else break;}if(flight.TryPeek(out var partial)&&Less(partial.Sequence,sendUna)&&(partial.Flags&(Syn|Fin))==0){partial.Data=partial.Data[(int)Distance(sendUna,partial.Sequence)..];partial.Sequence=sendUna;partial.Retries=partial.TimeoutBackoffs=0;}
   // An ACK past recoveryEnd leaves recovery. A partial ACK deflates cwnd and resends the new
   // head. Outside recovery, cwnd grows by at most one mss per ACK.
   if(fastRecovery){if(!Less(acknowledgement,recoveryEnd)){fastRecovery=false;cwnd=Math.Min(recoveryThreshold,Math.Max((int)Distance(sendNext,sendUna),mss)+mss);}else{cwnd=Math.Clamp(cwnd-(int)freed+(freed>=mss?mss:0),mss,downloadBufferLimit);if(flight.TryPeek(out var missing)){missing.Sent=now;missing.Retries++;fastRetransmissions++;result.Add(new(Frame(missing.Sequence,missing.Data,missing.Flags)));}}} else cwnd=Math.Min(downloadBufferLimit,cwnd+(int)Math.Min(freed,(uint)mss));}
  else if(acknowledgement==sendUna&&body.Length==0&&(flags&(Syn|Fin))==0&&sameWindow&&clientWindow>0&&flight.TryPeek(out var duplicate)&&duplicate.Data.Length>0){if(fastRecovery)cwnd=Math.Min(downloadBufferLimit,cwnd+mss);else if(++duplicateAcks==3){recoveryThreshold=Math.Max(mss*2,(int)Distance(sendNext,sendUna)/2);recoveryEnd=sendNext;fastRecovery=true;cwnd=Math.Min(downloadBufferLimit,recoveryThreshold+mss*3);duplicate.Sent=now;duplicate.Retries++;fastRetransmissions++;result.Add(new(Frame(duplicate.Sequence,duplicate.Data,duplicate.Flags)));}}
  else duplicateAcks=0;
  // The earliest in-window FIN wins, and it sits just after the body.
  if((flags&Fin)!=0&&!localEnded){uint fsequence=sequence+(uint)body.Length;if(!Less(fsequence,receiveNext)&&Distance(fsequence,receiveNext)<advertised&&(pendingFin is null||Less(fsequence,pendingFin.Value)))pendingFin=fsequence;}
  // Data at or past the FIN is dropped. For example, with the FIN at 5000, a deferred 400-byte
  // piece at 4800 keeps 200 bytes.
  if(pendingFin is uint fin)foreach(var old in deferred.Keys.ToArray()){if(!Less(old,fin))deferred.Remove(old);else if(Distance(fin,old)<deferred[old].Length)deferred[old]=deferred[old][..(int)Distance(fin,old)];}
  // Contiguous deferred pieces are released in order and raise upstreamBuffered until Consumed.
  // Any data, even out of order, is acknowledged.
  if(body.Length>0&&!localEnded){Insert(body,sequence);while(deferred.Remove(receiveNext,out byte[]? next)){receiveNext+=(uint)next!.Length;upstreamBuffered+=next.Length;result.Add(new(Upstream:next));}result.Add(Acknowledge());}
  // The FIN is accepted only once all data before it is delivered. End is emitted once, and after
  // it device data is ignored.
  if(pendingFin is uint finish&&finish==receiveNext&&!localEnded){receiveNext++;localEnded=true;pendingFin=null;deferred.Clear();result.Add(Acknowledge());result.Add(new(End:true));}
  result.AddRange(Flush(now));
  // Both directions are finished: the device's FIN is consumed and our FIN is acknowledged.
  if(finSent&&flight.Count==0&&localEnded){Closed=true;result.Add(new(Closed:true));}
  return result;}
 /// <summary>
 /// Cuts off bytes already received, then limits the rest to the window or up to the FIN. Existing
 /// deferred pieces win, and only gaps are stored. For example, with receiveNext 1000 and 100 bytes
 /// deferred at 1200, a 300-byte segment at 1100 adds 1100 and 1300, 100 bytes each.
 /// </summary>
 void Insert(byte[] input,uint sequence){var data=input;if(Less(sequence,receiveNext)){int overlap=(int)Math.Min((uint)data.Length,Distance(receiveNext,sequence));data=data[overlap..];sequence+=(uint)overlap;}if(data.Length==0||Less(sequence,receiveNext))return;int relative=(int)Distance(sequence,receiveNext);int budget=65535-upstreamBuffered;if(pendingFin is uint fin)budget=Math.Min(budget,(int)Distance(fin,receiveNext));if(relative>=budget)return;data=data[..Math.Min(data.Length,budget-relative)];int end=relative+data.Length,start=relative;var segments=new Dictionary<uint,byte[]>();foreach(uint old in deferred.Keys.OrderBy(k=>Distance(k,receiveNext))){int oldStart=(int)Distance(old,receiveNext),oldEnd=oldStart+deferred[old].Length;if(oldEnd<=start)continue;if(oldStart>=end)break;if(start<oldStart)segments[receiveNext+(uint)start]=data[(start-relative)..(Math.Min(end,oldStart)-relative)];start=Math.Max(start,Math.Min(end,oldEnd));}
  if(start<end)segments[receiveNext+(uint)start]=data[(start-relative)..(end-relative)];
  // Pieces beyond the 64-entry cap are dropped and must be resent; the in-order piece is always
  // kept, since Receive releases it at once.
  foreach(var item in segments)if(deferred.Count<64||item.Key==receiveNext)deferred[item.Key]=item.Value;}
 /// <summary>
 /// Sends a window update only when the window climbs from below 32768 to at least 32768.
 /// </summary>
 public List<Action> Consumed(int bytes){if(bytes<0||bytes>upstreamBuffered)throw new InvalidDataException("TCP_BUFFER");int old=Window;upstreamBuffered-=bytes;return old>=32768||Window<32768||Closed?new():new(){Acknowledge()};}
 public List<Action> RemoteData(byte[] data,long now)=>RemoteData(data,0,data.Length,now);
 /// <summary>
 /// Callers must stay within RemoteCapacity and not send after RemoteEnd, or this throws. The bytes
 /// are copied into the queue.
 /// </summary>
 public List<Action> RemoteData(byte[] data,int offset,int length,long now){ArgumentNullException.ThrowIfNull(data);var payload=data.AsSpan(offset,length);if(remoteEnded||length>RemoteCapacity)throw new InvalidDataException("TCP_BUFFER");if(clientWindow==0&&probeAt==0)probeAt=now+1000;if(length>0){pending.Enqueue(payload.ToArray());pendingBytes+=length;downloadBytes+=length;}return Flush(now);}
 public List<Action> RemoteEnd(long now){remoteEnded=true;return Flush(now);}
 /// <summary>
 /// A failure before any bytes arrived resets at once. Otherwise buffered data keeps draining for
 /// 5000 ms, and it ends with a RST instead of a FIN.
 /// </summary>
 public List<Action> RemoteFailure(long now){if(downloadBytes==0)return Abort();remoteEnded=remoteFailed=true;failureDeadline=now+MaxLocalPersistInterval;return Flush(now);}
 /// <summary>
 /// For example, clientWindow 65535, cwnd 12000 and 4000 bytes in flight allow 8000 bytes: six
 /// 1200-byte segments plus one of 800.
 /// </summary>
 List<Action> Flush(long now){if(!established||Closed)return new();var actions=new List<Action>();while(pendingBytes>0){int allowed=Math.Min(clientWindow,cwnd)-(int)Distance(sendNext,sendUna);if(allowed<=0)break;var chunk=pending.Peek();int take=Math.Min(chunk.Length-pendingOffset,Math.Min(mss,allowed));var data=chunk.AsSpan(pendingOffset,take).ToArray();pendingOffset+=take;pendingBytes-=take;if(pendingOffset==chunk.Length){pending.Dequeue();pendingOffset=0;}var f=new Flight(sendNext,Ack|Psh,data,now);flight.Enqueue(f);actions.Add(new(Frame(sendNext,data,f.Flags)));sendNext+=(uint)take;peakFlight=Math.Max(peakFlight,(int)Distance(sendNext,sendUna));}
  if(remoteFailed){if(pendingBytes==0&&flight.Count==0)actions.AddRange(Abort());return actions;}
  // The FIN waits until the queue is empty and the window has room past the bytes in flight.
  if(pendingBytes==0&&remoteEnded&&!finSent&&Distance(sendNext,sendUna)<clientWindow){var f=new Flight(sendNext,Fin|Ack,Array.Empty<byte>(),now);flight.Enqueue(f);actions.Add(new(Frame(sendNext++,Array.Empty<byte>(),f.Flags)));finSent=true;}
  return actions;}
 public List<Action> Tick(long now){if(Closed)return new();if(remoteFailed&&now>=failureDeadline)return Abort();
  // Probes the zero window at 1000, 2000, 4000 and then 5000 ms intervals. The probe is the head's
  // first byte, the whole SYN or FIN, or, with nothing in flight, a segment at the
  // already-acknowledged sendUna-1.
  if(established&&clientWindow==0&&(pendingBytes>0||flight.Count>0||remoteEnded&&!finSent)){fastRecovery=false;duplicateAcks=0;if(probeAt==0)probeAt=now+1000;if(now<probeAt)return new();probeAt=now+probeInterval;probeInterval=Math.Min(MaxLocalPersistInterval,probeInterval*2);if(flight.TryPeek(out var head)){head.Sent=now;if(head.Data.Length>0)return new(){new(Frame(head.Sequence,new[]{head.Data[0]},Ack))};return new(){new(Frame(head.Sequence,head.Data,head.Flags))};}return new(){new(Frame(sendUna-1,pendingBytes>0?new byte[1]:Array.Empty<byte>(),Ack))};}
  // The timeout counts from the later of the last send or the last ACK progress and doubles from
  // 1000 up to 32000 ms. After six retries the connection closes without a RST. Only the head is
  // resent, and cwnd drops to two segments.
  if(!flight.TryPeek(out var f)||now-Math.Max(f.Sent,lastAckProgressAt)<Math.Min(32000,1000L<<Math.Min(6,f.TimeoutBackoffs)))return new();if(f.Retries>=6){Closed=true;return new(){new(Closed:true)};}fastRecovery=false;duplicateAcks=0;cwnd=mss*2;timeoutRetransmissions++;f.Retries++;f.TimeoutBackoffs++;f.Sent=now;return new(){new(Frame(f.Sequence,f.Data,f.Flags))};}
 /// <summary>
 /// The RST uses sendNext. Because it returns nothing once closed, at most one RST is sent.
 /// </summary>
 public List<Action> Abort(){if(Closed)return new();var packet=Frame(sendNext,Array.Empty<byte>(),Rst|Ack);Closed=true;pending.Clear();pendingBytes=pendingOffset=0;deferred.Clear();flight.Clear();return new(){new(packet),new(Closed:true)};}
}
