/*
 * Enums shared by the checks, the runner and the probes: check states, fix kinds, server status
 * and HTTPS outcomes.
 */
namespace SfCheck
{
    public enum CheckState { Ok = 0, Problem = 1, Warning = 2, CouldNotCheck = 3 }

    public enum FixKind { None = 0, Firewall = 1, Hosts = 2 }

    public enum ServerStatus { Unknown, Online, Offline }

    public enum HttpsKind { Ok, Refused, TimedOut, TlsFailed, NameNotResolved, Other }
}
