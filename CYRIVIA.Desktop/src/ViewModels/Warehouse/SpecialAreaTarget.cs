/*
 * Describes the code, name, floor, type and zone a special area should have.
 */
namespace CYRIVIA.Desktop.ViewModels.Warehouse;

internal readonly record struct SpecialAreaTarget(
    string Code, string Name, int Floor, string Type, string Zone);
