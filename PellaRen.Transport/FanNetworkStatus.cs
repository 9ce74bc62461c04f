/*
 * Four states describing network readiness: ready, no DHCP lease, not associated, no answer.
 */
namespace PellaRen.Transport;

public enum FanNetworkStatus { Ready, NoDhcpLease, NotAssociated, NoAnswer }
