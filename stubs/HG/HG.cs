// Stand-in for the game's HG helper library: the plug-in imports the namespaces HG and HG.Reflection but calls
// nothing in them, so each holds only a marker type.
namespace HG { public static partial class ArrayUtils { } }
namespace HG.Reflection { [System.AttributeUsage(System.AttributeTargets.All)] public partial class SearchableAttribute : System.Attribute { } }
