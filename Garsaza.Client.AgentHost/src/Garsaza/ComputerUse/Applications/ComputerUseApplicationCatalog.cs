/*
 * Three immutable records with value equality describe an application definition, an executable
 * file's metadata, and a running process.
 */
namespace Garsaza.ComputerUse.Applications;

internal record ApplicationDefinition(
    string Id,
    string Name,
    string Executable,
    string CompanyToken,
    string ProductToken);

internal record ApplicationExecutable(
    string Path,
    long Bytes,
    long LastWriteTicks,
    string Sha256,
    string Company,
    string Product,
    string Description,
    string FileVersion);

/// <summary>
/// Record equality compares both members, so two entries with the same Pid but different StartTicks
/// are unequal.
/// </summary>
internal record ApplicationProcess(
    int Pid,
    long StartTicks);
