/*
 * Holds the main window's route-list host, which swaps between two reused panels and can clear the
 * hidden one, and a per-attempt record whose node and revoked flag stay mutable while its other
 * fields are fixed.
 */
using System.Windows;
using System.Windows.Controls;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
 private sealed record RouteAction(string NodeId,string Operation);

 private sealed class RouteLists:Border
 {
  /// <summary>
  /// Returns the panel it made visible, so it can be passed to InvalidateOther.
  /// </summary>
  public StackPanel Show(bool onlyFavorites)
  {
   var target=onlyFavorites?favorites:all;
   Child=target;
   return target;
  }
  // The retired host must not keep its visual tree alive. Repeated all/favorites
  // switching therefore has one visible route-list presenter.
  public void InvalidateOther(StackPanel active)=>
   (ReferenceEquals(active,all)?favorites:all).Children.Clear();
  /// <summary>
  /// Both panels are created once and reused, so a cleared panel comes back empty.
  /// </summary>
  private readonly StackPanel all=new(),favorites=new();
 }

 private sealed class ActiveAttempt
 {
  public Node Node;
  public readonly CancellationTokenSource Cancellation;
  /// <summary>
  /// Starts false.
  /// </summary>
  public bool Revoked;
  public ActiveAttempt(Node node,CancellationTokenSource cancellation)
  {
   Node=node;
   Cancellation=cancellation;
  }
  /// <summary>
  /// Being required, Owner must be set in an initializer alongside the constructor.
  /// </summary>
  public required string Owner{get;init;}
  public string? SessionIdentity{get;init;}
  public GuardCapture Capture{get;init;}
  public RoutingMode Routing{get;init;}
 }
}
