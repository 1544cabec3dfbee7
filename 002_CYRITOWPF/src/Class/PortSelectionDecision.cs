/*
 * Decision of SerialPortSelectionPolicy.Decide: the chosen port, which may be null, and the
 * reason.
 */
namespace NORNEZO.Class;

public sealed record PortSelectionDecision(COMPortScanner.PortDescription? Port, PortSelectionReason Reason);
