/*
 * Forwards tunnel status updates to the window, adding the local proxy's byte counters and
 * per-process traffic, and settles pending node switches as switch outcomes arrive. A manual
 * switch (SwitchManually) and the fault loop (FaultLoop) each register one pending node, path and transport under the
 * gate lock. OnStatus later clears that registration and either hands the transport to the proxy on a
 * matching NODE_SWITCHED or disposes it. OnStatus also cancels any running candidate selection and
 * queues NODE_FAULT reports for FaultLoop.
 */
using System;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Nortavia.Core;
using SystemIcon = System.Drawing.SystemIcons;
using WpfApplication = System.Windows.Application;

namespace Nortavia.Windows;
public partial class MainWindow : Window
  {
    sealed partial class ProxyConnectionRun
      {
        // owned-transport disposal outside status lock; faults cancel active candidate selection.
        internal void OnStatus(TunnelStatus value){
          // PROCESS_USAGE updates never replace lastStatus, never touch switch state and get no
          // proxy counters; they go straight to the status callback.
          if(!value.Code.StartsWith("PROCESS_USAGE",StringComparison.Ordinal)){var previous=Interlocked.Exchange(ref this.lastStatus,value);
            // A status for which IsUsable is false, or whose fault epoch differs from the previous
            // status, cancels the selection FaultLoop is running.
            if(!(IsUsable(value)&&previous?.FaultEpoch==value.FaultEpoch))lock(gate)selecting?.CancelAsync();
            if(value.Code=="NODE_FAULT")faultReports.Writer.TryWrite(value);
            // While a manual request is outstanding, CONNECTED leaves the pending switch alone.
            // The manual task completes true only if the switched-to id equals the pending node's
            // id. The transport is taken under the lock but released after it.
            if(value.Code is "NODE_SWITCHED"or"SWITCH_REJECTED"or"CONNECTED"){(Node Node,PhysicalPath Path,IProxyTransport? Transport)? owned=null;lock(this.gate){var done=this.manualResult is not null&&value.Code=="CONNECTED"?null:this.pending;if(done is not null){this.pending=null;this.manualResult?.TrySetResult(value.Code=="NODE_SWITCHED"&&done.Value.Node.Id==value.ActiveNodeId);this.manualResult=null;}if(value.Code=="NODE_SWITCHED"&&done is{}finished&&finished.Node.Id==value.ActiveNodeId)this.active=finished.Node;owned=done;}if(owned?.Transport is{}transport){var disposal=value.Code=="NODE_SWITCHED"&&value.ActiveNodeId==owned.Value.Node.Id?this.connection.proxy.Replace(owned.Value.Node,owned.Value.Path,transport):transport.DisposeAsync().AsTask();
                disposal.ContinueWith(task=>this.connection.trace.Record("RECOVERY_TRANSPORT_DISPOSE","FAIL",task.Exception),CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);}}}
          // Example: a status with Received 100 and a proxy with Received 40 reports 140. A null
          // ProcessTraffic counts as empty, and the proxy's drained deltas follow the tunnel's
          // own.
          if(this.connection.proxy is{}live&&!value.Code.StartsWith("PROCESS_USAGE",StringComparison.Ordinal)){value=value with{Received=value.Received+live.Received,Sent=value.Sent+live.Sent};var tunnelDeltas=value.ProcessTraffic??Array.Empty<ProcessUsage.ProcessTrafficDelta>();var drained=live.Drain();
            int count=0;var merged=new ProcessUsage.ProcessTrafficDelta[tunnelDeltas.Length+drained.Length];Span<ProcessUsage.ProcessTrafficDelta> destination=merged;
            ReadOnlySpan<ProcessUsage.ProcessTrafficDelta>source=tunnelDeltas;source.CopyTo(destination[count..(count+source.Length)]);count+=source.Length;
            source=drained;source.CopyTo(destination[count..(count+source.Length)]);count+=source.Length;value=value with{ProcessTraffic=merged};}
          this.connection.status(value);
        }
        // locked candidate snapshot, manual route disposition, registration, then no-refresh SwitchNode.
        // One switch task owns the registration. both is the only cancellation input from Closing.
        public async Task SwitchManually(Node next){var status=Volatile.Read(ref this.lastStatus);if(status?.Phase is not ConnectionPhase.Connected||status.ActiveNodeId is null)throw new IOException("GUARD_NOT_READY");
          // The transport is dialed before the busy check, so a call that loses to a concurrent
          // one disposes it before throwing.
          var manual=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);var transport=this.connection.proxy is not null
            ?await TunnelWorker.VerifiedTransport(next,PhysicalPath.OnDemand,this.both.Token,this.connection.trace):null;
          lock(this.gate){if(this.pending is not null||this.manualResult is not null){if(transport is not null)_=transport.DisposeAsync();throw new IOException("GUARD_BUSY");}this.pending=(next,PhysicalPath.OnDemand,transport);this.manualResult=manual;}Exception? failure=null;
          // The worker gets an 18-second deadline while the wait below allows 23 seconds; a
          // timeout there throws TimeoutException, and a false result throws SWITCH_REJECTED.
          try{await this.connection.window.broker.SwitchNode(next,0,this.both.Token,0,status.ActiveNodeId,DateTimeOffset.UtcNow.AddSeconds(18).ToUnixTimeMilliseconds());
            if(!await manual.Task.WaitAsync(TimeSpan.FromSeconds(23),this.both.Token))throw new IOException("SWITCH_REJECTED");}
          catch(Exception ex){failure=ex;}
          // If OnStatus already settled this request, manualResult no longer matches and OnStatus owns the
          // transport; otherwise this call clears the registration and disposes the transport
          // itself.
          IProxyTransport? rejected=null;lock(this.gate)if(ReferenceEquals(this.manualResult,manual)){this.manualResult=null;rejected=this.pending?.Transport;this.pending=null;}
          // ExceptionDispatchInfo rethrows after cleanup and keeps the original stack trace.
          if(rejected is not null)await rejected.DisposeAsync();if(failure is not null)ExceptionDispatchInfo.Capture(failure).Throw();}
        public async Task FaultLoop(){await foreach(var report in this.faultReports.Reader.ReadAllAsync(this.both.Token)){
          // only a fresh ping sample or probe-confirmed opaque flow proves liveness; a stale snapshot never closes policy.
          var sequence=this.connection.proxy?.ProxyActivity??0;Node active;
          // Selection proceeds only while no switch is registered and the proxy has seen no
          // activity since this report was dequeued.
          bool CanSelect()=>this.connection.proxy is null||this.pending is null&&this.manualResult is null&&this.connection.proxy.ProxyActivity==sequence;
          if(!CanSelect())continue;
          // The report is dropped if the sample is for another node, or if at least RequestSince
          // successes show the node still answering; those outcomes then go to the broker.
          if(this.connection.proxy is not null&&report.RequestSince!=0){var sample=this.connection.proxy.Outcomes();if(sample.NodeId!=report.ActiveNodeId)continue;
            if(sample.Outcomes.Success>=report.RequestSince){await this.connection.window.broker.ReportOutcomes(sample,this.both.Token);continue;}}
          lock(this.gate){active=this.active;if(this.pending is not null)continue;}using var candidateLease=CancellationTokenSource.CreateLinkedTokenSource(this.both.Token);
          // Publishing the linked source lets OnStatus cancel this selection, which skips only this
          // report; cancelling both ends the loop.
          VerifiedChoice choice;lock(this.gate)this.selecting=candidateLease;
            try{choice=await this.connection.window.SelectVerified(active,CanSelect,candidateLease.Token,(node,token)=>this.connection.proxy is{}?
              this.connection.proxy.ProbeNew(node.Id,token,node.Host):Task.FromResult(true),(node,token)=>this.connection.VerifyCandidate(report,node,token));}catch(OperationCanceledException) when(!this.both.IsCancellationRequested){continue;
          }finally{lock(this.gate)this.selecting=null;}if(choice is null)continue;var selected=choice.Node;var routeDialed=false;IProxyTransport? routeProxy=null;try{
          // The route is sampled before and after the transport is created, and the candidate is
          // dropped if it changed in between.
          if(!CanSelect())continue;var routeProbe=PhysicalPath.OnDemand.ForNewFlow();
          if(this.connection.proxy is not null)routeProxy=TransportFactory.Create(selected,PhysicalPath.OnDemand);
            if(!CanSelect()||!routeProbe.IsSameRoute(PhysicalPath.OnDemand.ForNewFlow()))continue;
            // A manual switch registered meanwhile takes precedence; nulling routeProxy moves
            // ownership to pending so the finally block skips it.
            lock(this.gate){if(this.manualResult is not null)continue;this.pending=(selected,PhysicalPath.OnDemand,routeProxy);routeProxy=null;}
            // Only probe failures are traced and skipped; other exceptions, or any exception after
            // cancellation, propagate out of FaultLoop.
            await this.connection.window.broker.SwitchNode(selected,report.FaultEpoch,this.both.Token,choice.WorkerTicket);routeDialed=true;}
          // A failed switch clears its own registration, as the manual path does, and the finally
          // block disposes its transport.
          catch(Exception ex)when(!this.both.IsCancellationRequested&&TunnelWorker.IsProbeFailure(ex)){this.connection.trace.Record("RECOVERY_SWITCH","FAIL",ex);
            lock(this.gate)if(this.manualResult is null&&ReferenceEquals(this.pending?.Node,selected)){routeProxy=this.pending?.Transport;this.pending=null;}}
          finally{if(!routeDialed)await choice.DisposeAsync();if(routeProxy is not null)await routeProxy.DisposeAsync();}
          // The detached NODE_SWITCHED owns the completed route, activity, and authoritative refresh.
        }}
      }
  }
