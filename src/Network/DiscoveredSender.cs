/*
 * Immutable record of one sender found by browsing: display name, host, port and service instance
 * name.
 */
namespace StreamMixDisplay.Network;

public record DiscoveredSender(string Name, string Host, int Port, string InstanceName = "");
