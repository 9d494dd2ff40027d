/*
 * What the packet engine needs of a traffic meter: a counter for the owner of a packet's flow.
 */
namespace Nortavia.Core.ProcessUsage;

public interface IProcessTrafficMeter
{
    IProcessTrafficCounter Open(IpPacket packet);
}

public interface IProcessTrafficCounter
{
    void Add(long upload, long download);
}
