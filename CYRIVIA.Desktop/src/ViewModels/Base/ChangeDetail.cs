namespace CYRIVIA.Desktop.ViewModels.Base;

/// <summary>One changed field of a form: its name and its value before and after, as text.</summary>
public record ChangeDetail(string FieldName, string OldValue, string NewValue);
