/*
 * Where a diagnostic report stands: made locally, being sent, received by the service, or sent
 * without a confirmation.
 */
namespace Nortavia.Core;

public enum DiagnosticState { Local, Sending, Received, Unconfirmed }
