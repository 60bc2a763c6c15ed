// EnumDisplayItem<T> and the enum description helpers live in the shared library; the screens
// name them without a using of their own.
global using CYRIVIA.Shared.Extensions;
