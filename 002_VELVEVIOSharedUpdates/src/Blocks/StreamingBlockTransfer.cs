/*
 * Record kinds for streaming transfers and the uses a transfer serves.
 */
namespace VELVEVIO.Shared.Updates.Blocks;
public enum StreamingRecordKind{Block,Complete}
public enum TransferUse{ProgramUpdate,SsdGamePatch,ConsoleFile}
