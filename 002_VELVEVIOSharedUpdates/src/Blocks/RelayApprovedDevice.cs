/*
 * Groups three string identifiers for a store, a node and an existing device.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record RelayApprovedDevice(string StoreId,string NodeId,string ExistingDeviceId);
