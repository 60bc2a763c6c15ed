/*
 * Collects warnings in a list that callers append to but cannot replace.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class PackagingSyncResult
{
    public List<string> Warnings { get; } = new();
}
