/*
 * Turns enum values into display text taken from their DescriptionAttribute, falling back to the
 * member name. The values are wrapped in EnumDisplayItem objects for lists, optionally headed by a
 * null-valued entry. GetEnumFromDescription maps such text back to a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CYRIVIA.Shared.Extensions;

public static class EnumExtensions
{
    public static string GetDescription(this Enum value)
    {
        // The field is looked up by the value's name. A value with no single matching member, such
        // as an undefined number or combined flags, finds no field and falls back to ToString().
        var field = value.GetType().GetField(value.ToString());
        var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .FirstOrDefault() as DescriptionAttribute;
        return attribute?.Description ?? value.ToString();
    }

    public static IEnumerable<EnumDisplayItem<T>> GetDisplayItems<T>() where T : Enum
    {
        return Enum.GetValues(typeof(T))
            .Cast<T>()
            .Select(e => new EnumDisplayItem<T> { Value = e, DisplayName = e.GetDescription() });
    }

    public static IEnumerable<EnumDisplayItem<T?>> GetDisplayItemsWithAll<T>(string allText = "Tümü")
        where T : struct, Enum
    {
        // The leading entry carries a null Value and allText as its label.
        yield return new EnumDisplayItem<T?> { Value = null, DisplayName = allText };
        foreach (var item in Enum.GetValues(typeof(T)).Cast<T>())
        {
            yield return new EnumDisplayItem<T?> { Value = item, DisplayName = item.GetDescription() };
        }
    }

    public static T? GetEnumFromDescription<T>(string description) where T : struct, Enum
    {
        foreach (var item in Enum.GetValues(typeof(T)).Cast<T>())
        {
            // Uses an exact ordinal match on the displayed text, so a member without a description
            // matches by its name. The first match wins, and null is returned when nothing
            // matches.
            if (item.GetDescription() == description)
            {
                return item;
            }
        }
        return null;
    }
}

public class EnumDisplayItem<T>
{
    public T Value { get; set; } = default!;
    public string DisplayName { get; set; } = string.Empty;
    public override string ToString() => DisplayName;

    /// <summary>
    /// Equality and hash use Value only, so items with the same Value but different DisplayName are
    /// equal. A null Value hashes to 0.
    /// </summary>
    public override bool Equals(object? obj) => obj is EnumDisplayItem<T> item && EqualityComparer<T>.Default.Equals(Value, item.Value);
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
}
