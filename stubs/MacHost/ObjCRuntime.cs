// Stands in for the ObjCRuntime namespace of the macOS bindings: a selector names the action a menu item sends
// (cut:, copy:, paste:, selectAll:) to whatever has keyboard focus.
namespace ObjCRuntime;

public sealed record Selector(string Name);
