/*
 * How far the capture check could verify the line: an application's reply, the proxy's own reply,
 * no reply, part of the requests, or nothing.
 */
namespace Nortavia.Core;

public enum LineCheck { ApplicationReply, TransportReply, NoReply, Partial, Unverified }
