/*
 * Plain data classes for a guide: modules that list their screens, processes that hold a
 * collection of steps each tagged with a module code, and relations that link two module codes
 * through a Via text. Colors are hex strings with fixed defaults. Each Has property is computed
 * from another member on every read, so it always matches that member's current value.
 */
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels
{
    public class GuideModule
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Color { get; set; } = "#607D8B";
        public string TextColor { get; set; } = "#FFFFFF";
        public string Summary { get; set; } = "";
        /// <summary>
        /// Starts as an empty collection, so Screens is not null unless a caller assigns null.
        /// </summary>
        public ObservableCollection<GuideScreen> Screens { get; set; } = new();
    }

    public class GuideScreen
    {
        public string Name { get; set; } = "";
        public string Purpose { get; set; } = "";
        /// <summary>
        /// Holds a Type rather than an instance; null means the screen has no target, and HasTarget
        /// then reads false.
        /// </summary>
        public Type? Target { get; set; }
        public bool HasTarget => Target != null;
    }

    public class GuideProcess
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Icon { get; set; } = "";
        public string AccentColor { get; set; } = "#607D8B";
        public string TextColor { get; set; } = "#FFFFFF";
        public string Summary { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array, so it can be enumerated without a null check.
        /// </summary>
        public string[] ModuleCodeList { get; set; } = Array.Empty<string>();
        public string ModuleTags { get; set; } = "";
        public ObservableCollection<GuideStep> Steps { get; set; } = new();
    }

    public class GuideStep
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string ModuleCode { get; set; } = "";
        public string ModuleName { get; set; } = "";
        public string ModuleColor { get; set; } = "#9E9E9E";
        public string ModuleTextColor { get; set; } = "#FFFFFF";
        public string Produces { get; set; } = "";
        public string Requires { get; set; } = "";
        public Type? Target { get; set; }

        public bool HasTarget => Target != null;
        /// <summary>
        /// Both null and an empty string count as absent here and in HasRequires.
        /// </summary>
        public bool HasProduces => !string.IsNullOrEmpty(Produces);
        public bool HasRequires => !string.IsNullOrEmpty(Requires);
    }

    public class GuideRelation
    {
        /// <summary>
        /// The Name, Color and TextColor fields below belong to each end of the relation,
        /// defaulting to a grey background with white text.
        /// </summary>
        public string FromCode { get; set; } = "";
        public string ToCode { get; set; } = "";
        public string Via { get; set; } = "";
        public string Description { get; set; } = "";
        public string FromName { get; set; } = "";
        public string FromColor { get; set; } = "#9E9E9E";
        public string FromTextColor { get; set; } = "#FFFFFF";
        public string ToName { get; set; } = "";
        public string ToColor { get; set; } = "#9E9E9E";
        public string ToTextColor { get; set; } = "#FFFFFF";
    }
}
