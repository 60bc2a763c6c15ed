/*
 * Holds one setting as a key and a text value, with an optional group, data type and description.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Anahtar–değer sistem ayarı (System.SystemSettings).
/// </summary>
public class SystemSetting : BaseEntity
{
    public string SettingKey { get; set; } = string.Empty;
    /// <summary>
    /// SettingValue is always a string; DataType is a separate text field, and this class does no
    /// conversion.
    /// </summary>
    public string? SettingValue { get; set; }
    public string? SettingGroup { get; set; }
    public string? DataType { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// IsReadOnly is a plain flag, and nothing here blocks changes to SettingValue.
    /// </summary>
    public bool IsReadOnly { get; set; }
}
